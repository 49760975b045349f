using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

/// <summary>How a zone is drawn: its style, colour channels, opacity and glow.</summary>
public readonly record struct ZoneLook(ZoneStyle Style, float Red, float Green, float Blue, float Opacity, float Glow);
