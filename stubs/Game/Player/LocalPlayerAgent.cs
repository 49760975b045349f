// Stand-in for the game's LocalPlayerAgent, written from ForgeCore's callers: the local player's own body, with its
// ambient light and the colour the player's light takes.
using UnityEngine;

namespace Player;

public class LocalPlayerAgent : PlayerAgent
{
    public LocalPlayerAgent(nint pointer) : base(pointer)
    {
    }

    public LocalPlayerAgent() : base(0)
    {
    }

    public EffectLight m_ambientLight;

    public Color m_ambientLightColor;
}
