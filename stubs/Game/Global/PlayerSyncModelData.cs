// Stand-in for the game's PlayerSyncModelData, written from ForgeCore's callers.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

/// <summary>A player's third-person model: its parts, the item align, and the ghost drawn of it.</summary>
public class PlayerSyncModelData : MonoBehaviour
{
    public PlayerSyncModelData(nint pointer) : base(pointer)
    {
    }

    public PlayerSyncModelData() : base(0)
    {
    }

    public Player.PlayerAgent Owner { get; set; }

    /// <summary>Where the held item sits.</summary>
    public Transform ItemAlign;

    public Il2CppReferenceArray<GameObject> m_gfxHead;
    public Il2CppReferenceArray<GameObject> m_gfxArms;

    /// <summary>The ghost drawn of the player (seen through walls): its renderers, its material, and whether it shows.</summary>
    public Il2CppReferenceArray<Renderer> m_ghostRenderers;
    public Material m_ghostMaterial;
    public bool m_ghostEnabled;

    public void SetAllVisible(bool visible)
    {
    }
}
