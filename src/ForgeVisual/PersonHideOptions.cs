/*
 * Plain settings holder with four on/off switches, two on by default, and an optional Keep
 * callback per renderer.
 */
using System;
using UnityEngine;

namespace ForgeVisual;

public sealed class PersonHideOptions
{
    public bool Held { get; set; } = true;
    public bool ThirdPerson { get; set; } = true;
    public Func<Renderer, bool> Keep { get; set; }
    public bool FirstPerson { get; set; }
    public bool Look { get; set; }
}
