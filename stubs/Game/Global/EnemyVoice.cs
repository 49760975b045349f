// Stand-in for the game's EnemyVoice (global namespace), written from ForgeCore's callers: an enemy's voice, posted
// on its owner's sound player.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyVoice : MonoBehaviour
{
    public EnemyVoice(nint pointer) : base(pointer)
    {
    }

    public EnemyVoice() : base(0)
    {
    }

    public bool m_enabled = true;

    public Enemies.EnemyAgent m_owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayVoiceEvent(uint eventID)
    {
        if (m_enabled && m_owner != null && m_owner.Sound != null) m_owner.Sound.Post(eventID, m_owner.transform.position);
    }
}
