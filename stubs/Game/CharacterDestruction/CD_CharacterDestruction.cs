// Stand-in for the game's CD_CharacterDestruction, written from ForgeCore's callers.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace CharacterDestruction;

/// <summary>Cuts an enemy's body where limbs are lost: the renderers it cuts and the property block holding the cut shapes.</summary>
public class CD_CharacterDestruction : MonoBehaviour
{
    public CD_CharacterDestruction(nint pointer) : base(pointer)
    {
    }

    public CD_CharacterDestruction() : base(0)
    {
    }

    public MaterialPropertyBlock m_propertyBlock;
    public Il2CppReferenceArray<Renderer> m_renderers;
}
