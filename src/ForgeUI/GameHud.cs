using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The game's own HUD as the mods' claims would have it. While a claim hides a part, the part's
/// pieces are switched off (ForgeUI's own pieces under it, marked with <see cref="Own"/>, stay on)
/// and put back when no claim hides it any more. Claims hold only in a level; its end releases them.
/// </summary>
internal static class GameHud
{
    internal static readonly GameHudClaims Claims = new();

    /// <summary>ForgeUI's own objects, by native pointer, which a hidden part leaves alone.</summary>
    private static readonly HashSet<nint> Owned = new();

    /// <summary>The owners of the claims by id: a GameHudHide or a GameChatMove.</summary>
    private static readonly Dictionary<string, object> Owners = new(StringComparer.Ordinal);

    /// <summary>What was switched off for each hidden part, to be switched back on.</summary>
    private static readonly Dictionary<GameHudPart, List<GameObject>> Switched = new();

    private static GameHudPart _hidden;
    private static int _version = -1;

    /// <summary>Marks an object as ForgeUI's, so hiding the game part it stands under leaves it up.</summary>
    internal static void Own(GameObject go)
    {
        if (go != null) Owned.Add(go.Pointer);
    }

    /// <summary>Files a claim's owner under its id; the error when the id is taken, else null.</summary>
    internal static string Register(string id, object owner)
    {
        if (Owners.ContainsKey(id)) return id + " is already taken";
        Owners[id] = owner;
        return null;
    }

    /// <summary>Forgets the owner, only when this very owner holds the id.</summary>
    internal static void Unregister(string id, object owner)
    {
        if (Owners.TryGetValue(id, out var held) && ReferenceEquals(held, owner)) Owners.Remove(id);
    }

    /// <summary>Whether a claim can be taken now, and why not.</summary>
    internal static bool CanHold(out string why)
    {
        if (!GameEventSources.InLevel)
        {
            why = "the game's HUD can only be claimed in a level";
            return false;
        }
        why = null;
        return true;
    }

    /// <summary>The level ended: every claim is released and its owner told.</summary>
    internal static void LevelEnded() => Release(GameHudRelease.LevelEnded);

    private static void Release(GameHudRelease why)
    {
        foreach (var claim in Claims.ReleaseAll())
        {
            if (!Owners.TryGetValue(claim.Id, out var owner)) continue;
            try
            {
                if (owner is GameHudHide hide) hide.OnReleased(why);
                else if (owner is GameChatMove move) move.OnReleased(why);
            }
            catch (Exception error)
            {
                Plugin.Error("ui-game-hud-release-listener-failed", "A game HUD claim's release listener failed: " + error);
            }
        }
        Apply();
    }

    /// <summary>Late in the frame: outside a level the claims go; inside, the hidden parts are brought in step.</summary>
    internal static void LateUpdate()
    {
        if (Claims.AnyActive && !GameEventSources.InLevel) Release(GameHudRelease.LeftLevel);
        ChatDock.Update(ActiveChatMove());
        // Rewritten only when the claims changed, or now and then, since the game rebuilds parts.
        if (_version == Claims.Version && Frame.Count % 30 != 0) return;
        _version = Claims.Version;
        Apply();
    }

    private static void Apply()
    {
        var hidden = Claims.Hidden;
        for (var bit = 1; bit <= (int)GameHudPart.GlassCurve; bit <<= 1)
        {
            var part = (GameHudPart)bit;
            if ((hidden & part) != 0) Hide(part);
            else if ((_hidden & part) != 0) Show(part);
        }
        _hidden = hidden;
    }

    /// <summary>The chat move that is on, if any: the first registered one.</summary>
    private static GameChatMove ActiveChatMove()
    {
        foreach (var owner in Owners.Values)
            if (owner is GameChatMove move && move.Claim.Active) return move;
        return null;
    }

    /// <summary>Switches off the part's pieces that are not ForgeUI's own.</summary>
    private static void Hide(GameHudPart part)
    {
        var root = RootOf(part);
        if (root == null) return;
        if (!Switched.TryGetValue(part, out var off)) Switched[part] = off = new List<GameObject>();
        for (var i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i).gameObject;
            if (child == null || Owned.Contains(child.Pointer) || !child.activeSelf) continue;
            child.SetActive(false);
            off.Add(child);
        }
    }

    /// <summary>Puts back what hiding the part switched off.</summary>
    private static void Show(GameHudPart part)
    {
        if (!Switched.TryGetValue(part, out var off)) return;
        foreach (var go in off)
            if (go != null && !go.WasCollected) go.SetActive(true);
        off.Clear();
    }

    /// <summary>Where the game keeps a part of its HUD, or null for one it has no object for here.</summary>
    private static Transform RootOf(GameHudPart part)
    {
        var layer = GuiManager.PlayerLayer;
        Component owner = part switch
        {
            GameHudPart.Vitals => layer?.m_playerStatus,
            GameHudPart.WeaponList => layer?.Inventory,
            GameHudPart.Chat => layer?.m_gameEventLog,
            GameHudPart.Objectives => layer?.m_wardenObjective,
            GameHudPart.Interaction => GuiManager.InteractionLayer?.m_interactPrompt,
            GameHudPart.Subtitles => layer?.m_subtitles,
            GameHudPart.Crosshair => GuiManager.CrosshairLayer,
            GameHudPart.NavMarkers => GuiManager.NavMarkerLayer,
            _ => null,
        };
        return owner != null && !owner.WasCollected ? owner.transform : null;
    }
}
