using System.Collections.Generic;
using GameData;
using Gear;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// The first-person settings and sight data an item wears as copies, and the originals that are put back
/// when the item is restored.
/// </summary>
public static partial class HeldSettings
{
    sealed class Worn
    {
        internal ItemEquippable Item = null!;
        internal ItemFPSSettingsDataBlock? Settings;       // the item's own set, or null when it had none
        internal ItemFPSSettingsDataBlock SettingsCopy = null!;
        internal GearPartHolder? Holder;
        internal GearSightPartDataBlock? Sight;            // the holder's original sight data
        internal GearSightPartDataBlock SightCopy = null!;
        internal string Key = "";
        internal string Change = "";
    }

    // Worn per item pointer; Restore takes the entry out.
    static readonly Dictionary<nint, Worn> ByItem = new();

    // The copies made, by item and key.
    static readonly Dictionary<(nint, string), ItemFPSSettingsDataBlock> SettingsCopies = new();
    static readonly Dictionary<(nint, int, int), GearSightPartDataBlock> SightCopies = new();

    // Every copy made, so Restore only replaces what is one of them.
    static readonly HashSet<nint> Copies = new();

    static bool Live(Worn worn) => worn.Item != null && !worn.Item.WasCollected;

    /// <summary>The item's current settings: its gear set, or its item set when it has none.</summary>
    public static ItemFPSSettingsDataBlock? Settings(ItemEquippable item)
        => item.m_itemFPSSettingsForGear ?? item.m_itemFPSSettingsForItem;

    /// <summary>Whether the item already carries this key's own copy, so a pose refresh can leave it be.</summary>
    public static bool Wears(ItemEquippable item, string key)
        => ByItem.TryGetValue(item.Pointer, out Worn worn) && worn.Key == key && Live(worn)
            && Settings(item) is { } current && current.Pointer == worn.SettingsCopy?.Pointer;

    /// <summary>Puts the item's own settings and sight data back once the copies are done with.</summary>
    public static void Restore(ItemEquippable item)
    {
        // The entry is taken out first, so it goes even when the item has been collected, and a
        // second call does nothing.
        if (item == null || !ByItem.Remove(item.Pointer, out Worn? worn)) return;
        if (item.WasCollected) return;
        // Only a current set that is one of the copies is replaced, so settings something else put
        // there in between stay. An item that had no set of its own keeps its copy.
        if (worn.Settings != null && Settings(item) is { } current && Copies.Contains(current.Pointer))
        {
            item.SetItemFPSSettingsForGear(worn.Settings);
            Resettle(item);
        }
        // Sight data follows the same rule, and only while the holder is still alive.
        if (worn.Holder != null && !worn.Holder.WasCollected && worn.Holder.SightData is { } holder && Copies.Contains(holder.Pointer))
            worn.Holder.SightData = worn.Sight;
    }
}
