// Stand-in for the game's EffectLight (global namespace), written from ForgeCore's callers: its intensity, range
// and colour are plain values.
using UnityEngine;

public class EffectLight : MonoBehaviour
{
    public EffectLight(nint pointer) : base(pointer)
    {
    }

    public float Intensity { get; set; }

    public float Range { get; set; }

    public Color Color { get; set; }
}
