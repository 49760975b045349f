// Stand-in for the game's ResourcePackFirstPerson, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Gear;

/// <summary>A resource pack, held in first person.</summary>
public class ResourcePackFirstPerson : ItemEquippable
{
    public ResourcePackFirstPerson(nint pointer) : base(pointer) { }
    public ResourcePackFirstPerson() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPack()
    {
    }

    public eResourceContainerSpawnType m_packType;
}
