/*
 * Turns on groups of game hooks when first needed. Ensure asks the lazy group set to put a group's
 * hooks on, and only when that returns true does Subscribe run the group's extra setup. Any
 * exception from that setup is logged, not thrown. Hook types are sorted into groups by their
 * PatchGroup attribute.
 */
using System;
using ForgeCore;

namespace ForgeUI;

internal static class PatchGroups
{
    internal static bool Has(PatchGroup group) => Groups.Has(group);

    // Puts a group's hooks on at its first use, then does what the group needs besides.
    internal static void Ensure(PatchGroup group)
    {
        if (!Groups.Ensure(group))
            return;

        try
        {
            Subscribe(group);
        }
        catch (Exception ex)
        {
            Plugin.Error("ui-hooks-could-not-be-set-up", "Hooks of " + group + " could not be set up; the feature stays unhooked: " + ex);
        }
    }

    private static void Subscribe(PatchGroup group)
    {
        switch (group)
        {
            case PatchGroup.Objectives:
                GameObjectives.Subscribe();
                UIKit.ObjectivesReading.ReadInFull();
                break;
            case PatchGroup.Inventory:
                UIKit.InventoryReading.ReadInFull();
                // Inventory and gear names also need the list-call hooks, so Ensure is called
                // again for those, with its own error handling.
                Ensure(PatchGroup.ListCalls);
                break;
            case PatchGroup.GearNames:
                Ensure(PatchGroup.ListCalls);
                break;
            case PatchGroup.Intel:
                GameWardenIntel.Subscribe();
                break;
            case PatchGroup.GearIcons:
                GearIcons.FollowBuilds();
                break;
            // Interaction and subtitles need nothing beyond their hooks.
            case PatchGroup.Interaction:
                break;
            case PatchGroup.Subtitles:
                break;
        }
    }

    private static readonly LazyGroups<PatchGroup> Groups = Patches.Groups<PatchGroup>(
        "EvtaNix.ForgeCore",
        type =>
        {
            var attributes = type.GetCustomAttributes(typeof(PatchGroupAttribute), false);
            // A type without the attribute maps to null rather than a group; when there are
            // several, only the first is used.
            return attributes == null || attributes.Length == 0 ? (PatchGroup?)null : ((PatchGroupAttribute)attributes[0]).Group;
        },
        (group, type, error) => Plugin.Error(
            "ui-hooks-could-not-be-put-feature",
            "Hooks of " + group + " (" + type.Name + ") could not be put on; the feature stays unhooked: " + error));
}
