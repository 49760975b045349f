// Stand-in for the game's PUI_LocalPlayerStatus (the local player's status bar), written from ForgeCore's callers.
using UnityEngine;

public class PUI_LocalPlayerStatus : MonoBehaviour
{
    public PUI_LocalPlayerStatus(nint pointer) : base(pointer) { }
    public PUI_LocalPlayerStatus() : base(0) { }

    public SpriteRenderer m_health1;
    public SpriteRenderer m_health2;

    public float m_currentBPM;
    public float m_randomizedBPM;
    public float m_BPMpulseWaveRadians;
    public float m_BPMMin = 60f;
    public float m_BPMMax = 180f;
    public bool m_staminaWarningLooping;

    public Color m_healthGood = Color.white;
    public Color m_healthBad = new Color(1f, 0f, 0f, 1f);
    public Color m_infectionHigh = new Color(0f, 1f, 0f, 1f);
}
