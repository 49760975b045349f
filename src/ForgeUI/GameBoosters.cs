using System;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The boosters the game shows as active, icon for icon. It reads the game's own
/// HUD after the game has worked out which boosters are active, so nothing is
/// recomputed here.
///
/// One Harmony hook, Postfix only, on the game's own update of the active icons.
/// Changed fires only when the set actually differs.
///
/// The name is the booster template's public name, or the name already known
/// when it cannot be read.
/// </summary>
public sealed class GameBoosters
{
    // At most this many boosters are kept.
    private const int Max = 8;

    private readonly Sprite[] _icons = new Sprite[Max];
    private readonly string[] _names = new string[Max];

    internal GameBoosters()
    {
        for (var i = 0; i < Max; i++)
            _names[i] = "";
    }

    /// <summary>How many of them are showing, 0 to 8.</summary>
    public int Count { get; private set; }

    /// <summary>The icon of booster <paramref name="index"/>.</summary>
    public Sprite Icon(int index)
    {
        // Casting to uint turns a negative index into a very large value, so one comparison
        // rejects both below 0 and at or above Count.
        if ((uint)index >= (uint)Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        return _icons[index];
    }

    /// <summary>The public name of booster <paramref name="index"/>, or "" if the game has none.</summary>
    public string Name(int index)
    {
        if ((uint)index >= (uint)Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        return _names[index];
    }

    /// <summary>Bumps every time the set of shown boosters changes.</summary>
    public int Version { get; private set; }

    /// <summary>Runs when the set of shown boosters changes.</summary>
    public event Action? Changed;

    private void Read(PUI_BoosterIconActiveDisplay display)
    {
        // The game keeps both: CM_BoosterIcon carries the icon image itself, the
        // booster instance carries which booster it is. They list the same ones
        // in the same order; counting by the instances keeps Count consistent if
        // they ever differ in length.
        var icons = display.m_boosterIcons;
        var instances = display.m_boosterImplantInstances;
        var n = 0;
        var changed = false;
        if (icons is not null && instances is not null)
            for (var i = 0; i < icons.Length && i < instances.Length && n < Max; i++)
            {
                var booster = instances[i];
                // A null instance is skipped without advancing n, so the kept list closes up. The
                // icon still comes from the same position i as its instance.
                if (booster is null)
                    continue;
                var icon = icons[i];
                var sprite = icon?.m_iconForegroundRenderer?.Sprite?.sprite;
                // The fallback is whatever name slot n held after the last read. If the list
                // shifted, that name may belong to another booster.
                var name = NameOf(booster.BoosterImplantID, _names[n]);
                if (_icons[n] != sprite || _names[n] != name)
                    changed = true;
                _icons[n] = sprite;
                _names[n] = name;
                n++;
            }
        // A shorter list is a change even when every remaining slot matched.
        if (n != Count)
            changed = true;
        // Slots past the new count are emptied, so a later, longer read compares against "" and
        // reports the change.
        for (var i = n; i < Count; i++)
        {
            _icons[i] = null;
            _names[i] = "";
        }
        Count = n;
        if (!changed)
            return;
        // Version moves before the listeners run, so a listener reading it sees the new value.
        Version++;
        try { Changed?.Invoke(); }
        catch (Exception e) { Plugin.Error("ui-boosters-listener-failed", "A boosters listener failed: " + e); }
    }

    // The game's public name for a booster template; "" when it has none, and the
    // name already known when reading it throws.
    private static string NameOf(uint id, string known)
    {
        try { return GameData.BoosterImplantTemplateDataBlock.GetPublicName(id) ?? ""; }
        catch (Exception e)
        {
            Plugin.Error("ui-booster-name-could-not-be-read",
                "A booster name could not be read, so the name already known is kept: " + e);
            return known;
        }
    }

    [PatchGroup(PatchGroup.Boosters)]
    [HarmonyPatch(typeof(PUI_BoosterIconActiveDisplay), nameof(PUI_BoosterIconActiveDisplay.UpdateBoosterIconsActiveState))]
    private static class Updated
    {
        // Runs after the game has updated which booster icons are active.
        private static void Postfix(PUI_BoosterIconActiveDisplay __instance)
        {
            // Any failure is logged here rather than thrown into the game's own update.
            try { UIKit.Boosters.Read(__instance); }
            catch (Exception e) { Plugin.Error("ui-reading-boosters-failed", "Reading the boosters failed: " + e); }
        }
    }
}
