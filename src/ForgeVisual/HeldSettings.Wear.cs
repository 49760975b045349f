using System;
using System.Reflection;
using GameData;
using Gear;

namespace ForgeVisual;

public static partial class HeldSettings
{
    /// <summary>
    /// Puts a copy of the item's first-person settings on it, changed by <paramref name="change"/>
    /// (original, copy), and, when a sight zoom or look FOV is asked (not 0), a copy of its holder's
    /// sight data with them. One copy is made per item and key and reused; a different key first
    /// restores what the last one put on.
    /// </summary>
    public static void Wear(ItemEquippable item, string key,
        Action<ItemFPSSettingsDataBlock, ItemFPSSettingsDataBlock> change, int sightZoom, int sightLookFov)
    {
        if (ByItem.TryGetValue(item.Pointer, out Worn? worn) && (worn.Key != key || !Live(worn)))
        {
            Restore(item);
            worn = null;
        }
        // The item's own set: kept from the first wear, since the item may already carry the copy.
        var original = worn != null ? worn.Settings : Settings(item);
        if (original != null && Copies.Contains(original.Pointer)) original = null;
        if (!SettingsCopies.TryGetValue((item.Pointer, key), out var copy) || copy.WasCollected)
        {
            var from = original ?? new ItemFPSSettingsDataBlock();
            copy = CopyOf(from);
            change(from, copy);
            SettingsCopies[(item.Pointer, key)] = copy;
            Copies.Add(copy.Pointer);
        }
        worn ??= new Worn { Item = item, Settings = original, Key = key };
        worn.SettingsCopy = copy;
        worn.Change = "settings " + key + (sightZoom != 0 || sightLookFov != 0
            ? ", sight zoom " + sightZoom + " look FOV " + sightLookFov : "");
        ByItem[item.Pointer] = worn;
        if (Settings(item)?.Pointer != copy.Pointer)
        {
            item.SetItemFPSSettingsForGear(copy);
            Resettle(item);
        }

        var holder = item.GearPartHolder;
        if ((sightZoom == 0 && sightLookFov == 0) || holder == null || holder.WasCollected) return;
        // The holder's own sight data, never one of the copies.
        var sight = worn.Holder == holder ? worn.Sight : holder.SightData;
        if (sight == null || Copies.Contains(sight.Pointer)) return;
        if (!SightCopies.TryGetValue((sight.Pointer, sightZoom, sightLookFov), out var sightCopy) || sightCopy.WasCollected)
        {
            sightCopy = CopyOf(sight);
            if (sightZoom != 0) sightCopy.SightZoom = sightZoom;
            if (sightLookFov != 0) sightCopy.SightLookFov = sightLookFov;
            SightCopies[(sight.Pointer, sightZoom, sightLookFov)] = sightCopy;
            Copies.Add(sightCopy.Pointer);
        }
        worn.Holder = holder;
        worn.Sight = sight;
        worn.SightCopy = sightCopy;
        holder.SightData = sightCopy;
    }

    /// <summary>Lets the item settle into its settings again: the first-person holder that holds
    /// it takes them up at once.</summary>
    public static void Resettle(ItemEquippable item)
    {
        var owner = item.Owner;
        var holder = owner != null ? owner.FPItemHolder : null;
        if (holder == null || holder.WieldedItem != item) return;
        holder.ItemFPSSettings = Settings(item);
    }

    // A new block with every public field and settable property of the original.
    static T CopyOf<T>(T original) where T : Il2CppSystem.Object, new()
    {
        var copy = new T();
        foreach (var field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
            if (!field.IsInitOnly) field.SetValue(copy, field.GetValue(original));
        foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0
                && property.SetMethod!.IsPublic)
                property.SetValue(copy, property.GetValue(original));
        return copy;
    }
}
