using System;
using System.Collections.Generic;
using BepInEx;
using GameData;
using HarmonyLib;
using SNetwork;
using UnityEngine;
using UnityEngine.UI;
using ForgeCore;

namespace ForgeUI;

/// <summary>
/// One decoration of a teammate's marker, supplied per read by whoever registered its source:
/// any combination of an icon, one line of text, and a charge bar. An empty tag draws nothing
/// for that source.
/// </summary>
public struct TeammateTag
{
    /// The empty tag.
    public static TeammateTag None => default;

    public Sprite Icon;
    public string Text;
    public Color? Colour;
    /// The charge bar; null draws no bar.
    public float? Bar;

    /// <summary>
    /// A colour alone does not count, so a tag with only Colour set is empty.
    /// </summary>
    internal readonly bool IsEmpty => Icon == null && string.IsNullOrEmpty(Text) && Bar == null;
}

/// <summary>
/// A registered source of teammate tags, read for each teammate; a reader that throws is
/// turned off.
/// </summary>
public sealed class TeammateTagSource
{
    private readonly Func<SNet_Player, TeammateTag> _read;

    public bool Enabled { get; set; } = true;
    public Color Colour { get; set; } = UIKitColors.Faded(UIKitColors.Cyan, 0.85f);

    internal TeammateTagSource(string id, Func<SNet_Player, TeammateTag> read, TeammateTagPlace place)
    {
        Id = id;
        _read = read;
        Place = place;
    }

    public TeammateTagPlace Place { get; }
    public string Id { get; }

    /// <summary>
    /// Unregister this source.
    /// </summary>
    public void Remove() => TeammateTags.Remove(this);

    internal bool Read(SNet_Player player, out TeammateTag tag)
    {
        tag = default;
        if (!Enabled)
        {
            return false;
        }
        // The reader runs on every read for every teammate, so a failure is caught here.
        try { tag = _read(player); }
        catch (Exception ex)
        {
            // Turned off so a failing reader is not called and logged each tick. Setting Enabled
            // back to true re-arms it.
            Enabled = false;
            Plugin.Error("ui-teammate-tag-failed-turned-off", "Teammate tag '" + Id + "' failed and is turned off: " + ex);
            return false;
        }
        // An empty tag reports false, so the caller draws nothing for this source.
        return !tag.IsEmpty;
    }
}

/// <summary>
/// The registry of teammate tag sources.
/// </summary>
internal static class TeammateTags
{
    internal static readonly List<TeammateTagSource> All = [];

    /// Registered sources placed overhead; at zero the overhead patch does nothing.
    internal static int OverheadCount { get; private set; }

    internal static TeammateTagSource Add(TeammateTagSource source)
    {
        for (int i = 0; i < All.Count; i++)
        {
            // Ids are compared ordinally; ids that differ only in case are both accepted.
            if (string.Equals(All[i].Id, source.Id, StringComparison.Ordinal))
            {
                Plugin.Error("ui-teammate-tag-not-added-name-already", source.Id + ": teammate tag not added: the name is already taken.");
                return null; // null, not the existing one: the id contract (HudReadout) and a never-removing caller
            }
        }
        All.Add(source);
        if (source.Place == TeammateTagPlace.Overhead)
        {
            OverheadCount++;
            // Ensured on every overhead registration, so the marker patches are in place before
            // the first refresh.
            PatchGroups.Ensure(PatchGroup.Markers);
        }
        return source;
    }

    internal static void Remove(TeammateTagSource source)
    {
        // A source that was never added, or was already removed, leaves the count alone. Removing
        // twice cannot drive it below zero.
        if (!All.Remove(source) || source.Place != TeammateTagPlace.Overhead)
        {
            return;
        }
        if (--OverheadCount == 0)
        {
            // No reason to keep lines once nothing reads them; the next overhead registration
            // starts the count over and lines come back at the next refresh.
            TeammateOverheads.Clear();
        }
    }
}
