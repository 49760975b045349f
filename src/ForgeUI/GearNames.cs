/*
 * Replaces gear names shown in the lobby and inventory UI with names registered in a GearNameBook.
 * Register adds either a UITexts key or a callback name and makes sure the GearNames patch group
 * is on. Harmony postfixes on the lobby slot's LoadData and UpdateText and on the lobby bar's
 * weapon window rewrite texts after the game sets them. ListRowsNamed and ListSlotNamed do the
 * same for the inventory list, and LanguageChanged rewrites every live slot, bar and inventory
 * item at once. Each site writes only when Book.Display returns a different string instance from
 * the one it was given.
 */
using BepInEx.Unity.IL2CPP.Utils;
using CellMenu;
using ForgeCore;
using GTFO.API;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Overrides gear packet names locally at the display sites.
/// </summary>
internal static partial class GearNames
{
    /// <summary>
    /// Adds a name found by the find text and looked up by key in texts, and byPacket is passed to
    /// the book as given. Only a null texts throws; an entry the book refuses is reported as an
    /// error.
    /// </summary>
    internal static void Register(UITexts texts, string find, string key, bool byPacket)
    {
        if (texts == null)
            throw new ArgumentNullException(nameof(texts));
        PatchGroups.Ensure(PatchGroup.GearNames);
        var problem = Book.Add(texts, find, texts, key, byPacket);
        if (problem != null)
            Plugin.Error("ui-gear-name-not-added", $"Gear name not added: {problem}.");
    }

    /// <summary>
    /// The callback's assembly and the packet name go to the book, and names registered this way
    /// are always marked as by packet.
    /// </summary>
    internal static void Register(string packetName, Func<string> name)
    {
        if (name == null)
            throw new ArgumentNullException(nameof(name));
        PatchGroups.Ensure(PatchGroup.GearNames);
        var problem = Book.Add(name.Method.Module.Assembly, packetName, name, true);
        if (problem != null)
            Plugin.Error("ui-gear-name-not-added", $"Gear name not added: {problem}.");
    }

    /// <summary>
    /// Does nothing while the book is empty. Otherwise it rewrites every found slot item, lobby bar
    /// and inventory item, then names the local player's gear slots.
    /// </summary>
    internal static void LanguageChanged()
    {
        if (Book.IsEmpty)
            return;
        foreach (var item in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CM_InventorySlotItem>()))
            Retext(item.Cast<CM_InventorySlotItem>());
        foreach (var bar in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CM_PlayerLobbyBar>()))
            RetextChildren(bar.Cast<CM_PlayerLobbyBar>());
        foreach (var inventory in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<PUI_InventoryItem>()))
            RetextChildren(inventory.Cast<PUI_InventoryItem>());
        NameSlots();
    }

    /// <summary>
    /// A text that the book does not match is left unassigned.
    /// </summary>
    private static void Retext(TextMeshPro text)
    {
        if (text == null || text.WasCollected)
            return;
        var shown = text.text;
        var replaced = Book.Display(shown);
        if (!ReferenceEquals(replaced, shown))
            text.text = replaced;
    }

    /// <summary>
    /// Rewrites the stored public name, archetype and description as well as the three visible
    /// texts, each only when the book changes it.
    /// </summary>
    private static void Retext(CM_InventorySlotItem item)
    {
        if (item == null || item.WasCollected)
            return;
        var name = item.GearPublicName;
        var shown = Book.Display(name);
        if (!ReferenceEquals(shown, name))
            item.GearPublicName = shown;
        var archetype = item.GearArchetypeName;
        shown = Book.Display(archetype);
        if (!ReferenceEquals(shown, archetype))
            item.GearArchetypeName = shown;
        var description = item.GearDescription;
        shown = Book.Display(description);
        if (!ReferenceEquals(shown, description))
            item.GearDescription = shown;
        Retext(item.m_nameText);
        Retext(item.m_subTitleText);
        Retext(item.m_descText);
    }

    private static void RetextChildren(Component root)
    {
        if (root == null || root.WasCollected)
            return;
        foreach (var text in root.GetComponentsInChildren<TextMeshPro>(true))
            Retext(text);
    }

    /// <summary>
    /// Names only the four gear slots, and only when the book has packet entries and the local
    /// player, inventory and backpack exist. A null rule from RuleOf leaves that slot's texts as
    /// the game set them.
    /// </summary>
    private static void NameSlots()
    {
        if (!Book.HasPackets)
            return;
        var slots = GuiManager.PlayerLayer?.Inventory?.m_inventorySlots;
        if (slots == null || Players.Local == null)
            return;
        var backpack = PlayerBackpackManager.LocalBackpack;
        if (backpack == null)
            return;
        for (var slot = 0; slot < GearSlots.Length; slot++)
        {
            var use = GearSlots[slot];
            if (!slots.ContainsKey(use))
                continue;
            var shown = slots[use];
            if (shown == null || shown.WasCollected)
                continue;
            var rule = RuleOf(slot, backpack, use);
            if (rule == null)
                continue;
            Draw(shown.m_slim_archetypeName, rule.Shown);
            Draw(shown.m_selected_archetypeName, rule.Shown);
            Draw(shown.m_selected_detailedName, rule.Shown);
        }
    }

    /// <summary>
    /// Equal text is skipped so the TextMeshPro is not reassigned on every call.
    /// </summary>
    private static void Draw(TextMeshPro line, string name)
    {
        if (line == null || line.WasCollected || line.text == name)
            return;
        line.text = name;
    }

    /// <summary>
    /// Runs the book over the three name texts of every row the list holds, across all
    /// InventorySlot values. An error is reported rather than thrown.
    /// </summary>
    internal static void ListRowsNamed(PUI_Inventory list)
    {
        if (Book.IsEmpty)
            return;
        try
        {
            var rows = list.m_inventorySlots;
            if (rows == null)
                return;
            foreach (var use in AllSlots)
            {
                if (!rows.ContainsKey(use))
                    continue;
                var row = rows[use];
                if (row == null || row.WasCollected)
                    continue;
                Retext(row.m_slim_archetypeName);
                Retext(row.m_selected_archetypeName);
                Retext(row.m_selected_detailedName);
            }
        }
        catch (Exception e)
        {
            Plugin.Error("ui-gear-name-weapon-list", "A gear name in the weapon list could not be translated: " + e);
        }
    }

    /// <summary>
    /// Wraps NameSlots so an exception is reported instead of reaching the caller.
    /// </summary>
    internal static void ListSlotNamed()
    {
        try
        {
            NameSlots();
        }
        catch (Exception e)
        {
            Plugin.Error("ui-gear-names-gear-name-weapon-list", "A gear name in the weapon list could not be set: " + e);
        }
    }

    [PatchGroup(PatchGroup.GearNames)]
    [HarmonyPatch]
    private static class LobbySlotText
    {
        /// <summary>
        /// Both methods refill a slot item's texts, so one postfix covers both.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CM_InventorySlotItem), nameof(CM_InventorySlotItem.LoadData));
            yield return AccessTools.Method(typeof(CM_InventorySlotItem), nameof(CM_InventorySlotItem.UpdateText));
        }

        [HarmonyPostfix]
        private static void Postfix(CM_InventorySlotItem __instance)
        {
            // An empty book means no names are registered, so the text walk is skipped.
            if (Book.IsEmpty)
                return;
            try
            {
                Retext(__instance);
            }
            catch (Exception e)
            {
                Plugin.Error("ui-gear-name-gear-slot", "A gear name in a gear slot could not be translated: " + e);
            }
        }
    }

    [PatchGroup(PatchGroup.GearNames)]
    [HarmonyPatch(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.UpdateWeaponWindowInfo))]
    private static class LobbyWeaponWindow
    {
        [HarmonyPostfix]
        private static void Postfix(CM_PlayerLobbyBar __instance)
        {
            if (Book.IsEmpty)
                return;
            try
            {
                // Rewrites every TextMeshPro under the bar, including inactive ones.
                RetextChildren(__instance);
            }
            catch (Exception e)
            {
                Plugin.Error("ui-gear-name-lobby-weapon-window", "A gear name in the lobby weapon window could not be translated: " + e);
            }
        }
    }

    private static readonly GearNameBook Book = new();
    /// <summary>
    /// Positions here are the slot index that NameSlots passes to RuleOf.
    /// </summary>
    private static readonly InventorySlot[] GearSlots = { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearMelee, InventorySlot.GearClass };
    private static readonly InventorySlot[] AllSlots = Enum.GetValues<InventorySlot>();
    private static readonly nint[] SlotItem = new nint[4];
    private static readonly nint[] SlotRange = new nint[4];
    private static readonly GearNameRule[] SlotRule = new GearNameRule[4];
}
