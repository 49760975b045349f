// Stand-in for the game's GearManager, written from ForgeCore's callers.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Gear;

/// <summary>The gear on offer, by slot; a test fills Offers.</summary>
public class GearManager : UnityEngine.MonoBehaviour
{
    public GearManager(nint pointer) : base(pointer) { }
    public GearManager() : base(0) { }

    public static GearManager Current { get; set; }

    /// <summary>The checksums of the gear whose icon jobs were posted.</summary>
    public static List<uint> m_allGearWithPostedIconJobs = new();

    /// <summary>The icon textures drawn, one layer per instance key, by checksum.</summary>
    public Dictionary<uint, UnityEngine.Texture2D>[] m_allGearIconTexturesPerInstanceKey = { new() };

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void PostIconJobs(GearIDRange gear) => m_allGearWithPostedIconJobs.Add(gear.GetChecksum());

    public static readonly Dictionary<Player.InventorySlot, GearIDRange[]> Offers = new();

    /// <summary>The gear offered for a slot (patched by the gear-offer hooks).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static Il2CppReferenceArray<GearIDRange> GetAllGearForSlot(Player.InventorySlot slot)
        => new(Offers.TryGetValue(slot, out var offered) ? offered : System.Array.Empty<GearIDRange>());
}
