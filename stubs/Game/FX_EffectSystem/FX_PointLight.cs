// Stand-in for the game's pooled point light record (FX_EffectSystem.FX_PointLight), written from ForgeCore's
// callers: its pool state, intensity and position are held; nothing is lit.
using UnityEngine;

namespace FX_EffectSystem;

public class FX_PointLight : Il2CppSystem.Object
{
    public FX_PointLight(nint pointer) : base(pointer)
    {
    }

    public FX_PointLight()
    {
    }

    /// <summary>Whether the engine's pool has handed it out and not taken it back.</summary>
    public bool m_isInUse;

    public float m_intensity;

    public Vector3 m_position;

    public void SetColor(Color color)
    {
    }

    public void SetRange(float range)
    {
    }

    public void UpdateData()
    {
    }

    public void UpdateTransform()
    {
    }
}
