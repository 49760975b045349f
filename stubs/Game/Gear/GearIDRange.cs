// Stand-in for the game's GearIDRange, written from ForgeCore's callers.

namespace Gear;

/// <summary>A gear definition: its component ids, read from the gear's JSON.</summary>
public class GearIDRange : Il2CppSystem.Object
{
    public GearIDRange(nint pointer) : base(pointer)
    {
    }

    public GearIDRange() : base(0)
    {
    }

    public GearIDRange(string json) : base(0)
    {
        Json = json;
    }

    public string Json { get; }

    public string PublicGearName { get; set; }

    /// <summary>Component ids by component; a test fills them.</summary>
    public readonly Dictionary<eGearComponent, uint> Comps = new();

    public uint GetCompID(eGearComponent comp) => Comps.TryGetValue(comp, out var id) ? id : 0u;

    /// <summary>The gear's checksum: an FNV-1a hash of its packet (its JSON, else its public name).</summary>
    public uint GetChecksum()
    {
        var text = Json ?? PublicGearName ?? "";
        uint hash = 2166136261;
        foreach (var c in text)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return hash;
    }
}
