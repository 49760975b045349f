using System;
using System.Collections.Generic;
using System.Text;
using GameData;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;
using SNetwork;

namespace ForgeUI;

/// <summary>
/// The mod's own line above each teammate marker's text, for tags placed overhead. It is a
/// second TextMeshPro on a child of the marker's text with the same font, size and colour as
/// the game's, and it is destroyed whenever the marker is (OnDestroy patch below).
/// </summary>
internal static partial class TeammateOverheads
{
    /// <summary>
    /// Keyed by the marker's pointer. DestroyPatch removes an entry when its marker goes, so a
    /// reused pointer never finds an old line.
    /// </summary>
    private static readonly Dictionary<nint, Line> Lines = [];

    private static readonly StringBuilder Join = new();

    internal static void Clear()
    {
        foreach (var line in Lines.Values)
        {
            Release(line);
        }
        Lines.Clear();
    }

    private static void Drop(nint key, Line line)
    {
        // A missing line is a no-op, so callers may pass a failed lookup straight in.
        if (line == null)
        {
            return;
        }
        Release(line);
        Lines.Remove(key);
    }

    private static void Release(Line line)
    {
        if (line.Text != null)
        {
            UnityEngine.Object.Destroy(line.Text.gameObject);
        }
        line.Text = null;
        // Cleared so a released Line cannot be taken as still attached to a marker.
        line.Anchor = System.IntPtr.Zero;
    }

    private static TextMeshPro Create(TextMeshPro source)
    {
        var go = new GameObject("ForgeUI.TeammateOverhead");
        try
        {
            go.layer = source.gameObject.layer;
            // Parented to the game's text, so the line moves and scales with it. With
            // worldPositionStays false, the local values set below are used as given.
            go.transform.SetParent(source.transform, false);
            var text = go.AddComponent<TextMeshPro>();
            text.font = source.font;
            text.fontSharedMaterial = source.fontSharedMaterial;
            text.fontSize = source.fontSize;
            text.rectTransform.sizeDelta = source.rectTransform.sizeDelta;
            text.color = source.color;
            text.transform.localRotation = Quaternion.identity;
            text.transform.localScale = Vector3.one;
            text.margin = Vector4.zero;
            text.enableAutoSizing = false;
            text.richText = true;
            // Colour tags in a tag's text keep their own colour instead of being forced to the
            // base colour.
            text.overrideColorTags = false;
            text.enableVertexGradient = false;
            text.alignment = TextAlignmentOptions.Top;
            text.overflowMode = TextOverflowModes.Overflow;
            text.SetText("", true);
            // Anchored to the game's own pivot point and grown upward from it (pivot 0.5/0).
            var rt = text.rectTransform;
            rt.anchorMin = rt.anchorMax = source.rectTransform.pivot;
            rt.pivot = new Vector2(0.5f, 0f);
            return text;
        }
        catch
        {
            // A failed setup destroys the half-built object before rethrowing, so no orphan child
            // is left on the marker.
            UnityEngine.Object.Destroy(go);
            throw;
        }
    }

    private sealed class Line
    {
        internal TextMeshPro Text;
        internal nint Anchor;
        internal string Shown = "";
        internal Color Colour;
    }

    /// <summary>
    /// Redraws a marker's overhead line after the game refreshes the marker's text, last of all
    /// postfixes, and only while an overhead source is registered.
    /// </summary>
    [PatchGroup(PatchGroup.Markers)]
    [HarmonyPatch(typeof(PlaceNavMarkerOnGO), nameof(PlaceNavMarkerOnGO.UpdateExtraInfo))]
    private static class RefreshPatch
    {
        /// <summary>
        /// Last priority, so the line is drawn after every other postfix has changed the marker.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(PlaceNavMarkerOnGO __instance)
        {
            // With no overhead source registered the patch returns at once, even while the Markers
            // group stays patched.
            if (TeammateTags.OverheadCount == 0 || __instance == null)
            {
                return;
            }
            try { Refresh(__instance); }
            catch (Exception ex) { Plugin.Error("ui-drawing-teammate-overhead-line-failed", "Drawing a teammate overhead line failed: " + ex); }
        }
    }

    /// <summary>
    /// Frees a marker's line when the marker is destroyed: lines are keyed by the marker's
    /// pointer, so a freed pointer would otherwise carry an old teammate's line to a new marker.
    /// </summary>
    [PatchGroup(PatchGroup.Markers)]
    [HarmonyPatch(typeof(PlaceNavMarkerOnGO), nameof(PlaceNavMarkerOnGO.OnDestroy))]
    private static class DestroyPatch
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(PlaceNavMarkerOnGO __instance)
        {
            // An empty dictionary skips the lookup on every marker destroyed while no lines exist.
            if (__instance == null || Lines.Count == 0)
            {
                return;
            }
            try
            {
                if (Lines.Remove(__instance.Pointer, out var line))
                {
                    Release(line);
                }
            }
            catch (Exception ex) { Plugin.Error("ui-freeing-teammate-overhead-line-failed", "Freeing a teammate overhead line failed: " + ex); }
        }
    }
}
