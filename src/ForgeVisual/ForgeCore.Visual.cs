/*
 * Keeps one hand-held copy of the wielded item in step with a copied body. Refresh reads the item
 * from the agent's inventory, or from under the socket when there is no agent, then picks or
 * builds a HeldCopy for it and records the transform the copy follows. Copies are cached per item
 * instance id, up to four, and the oldest is dropped first. Place then runs every frame to
 * position and show the current copy. Hide, ShadowOnly and TryMuzzle act only on the current copy.
 * Refresh must run before Place, because Place does nothing until a copy is current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Gear;
using GTFO.API;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Player;
using SemanticVersioning;
using UnityEngine;
using SVersion = SemanticVersioning.Version;

namespace ForgeVisual;

/// <summary>Mirrors the wielded item onto a copied body's hand.</summary>
public sealed class HeldMirror
{
    /// <summary>
    /// Cache size. When it is full, the copy at index 0, which is the oldest added, is destroyed
    /// before the new one is appended.
    /// </summary>
    const int Keep = 4;

    readonly PlayerAgent _agent;
    readonly Transform _socket;
    readonly bool _local;
    readonly int _layer;
    readonly string _label;
    readonly List<HeldCopy> _copies = new List<HeldCopy>();
    HeldCopy _current;
    Transform _source;
    float _scale = 1f;
    bool _shadowOnly;

    internal HeldMirror(PlayerAgent agent, Transform socket, int layer, string label)
    {
        _agent = agent;
        _socket = socket;
        // Only the local player's mirror follows the third-person ItemAlign, and its copies are
        // built with the opposite flag from remote players'.
        _local = agent != null && BodyConvert.IsLocal(agent);
        _layer = layer;
        _label = label;
    }

    /// <summary>True while a copy holds itself in the hand.</summary>
    public bool Shown => _current != null && _current.Shown;

    /// <summary>Pick the item to mirror. Call it when the equipment changes.</summary>
    public void Refresh()
    {
        // With no agent, the socket's first active ItemEquippable child is mirrored and also
        // serves as the source.
        if (_agent == null)
        {
            // No agent: the item under the socket.
            ItemEquippable item = _socket != null && !_socket.WasCollected
                ? _socket.GetComponentInChildren<ItemEquippable>(false)
                : null;
            Select(item);
            _source = item != null ? item.transform : null;
            return;
        }

        PlayerInventoryBase inventory = _agent.WasCollected ? null : _agent.Inventory;
        InventorySlot wielded = inventory != null
            ? inventory.WieldedSlot
            : InventorySlot.None;
        ItemEquippable equipped;
        // An empty hand and a carried level item both count as nothing held, so any existing copy
        // is hidden.
        switch (wielded)
        {
            case InventorySlot.None:
            case InventorySlot.InLevelCarry:
                equipped = null;
                break;
            default:
                equipped = inventory != null ? inventory.WieldedItem : null;
                break;
        }
        if (equipped != null && equipped.WasCollected) { equipped = null; }
        Select(equipped);
        if (equipped == null)
        {
            _source = null;
            return;
        }

        // A local player's copy follows the sync model's ItemAlign, while a remote player's copy
        // follows the item's own transform.
        PlayerSyncModelData model = _local ? _agent.PlayerSyncModel : null;
        Transform content = _local ? (model != null ? model.ItemAlign : null) : equipped.transform;
        // The error is logged once per key. _source stays null, so Place hides the copy.
        if (content == null)
        {
            Plugin.Logger.ErrorOnce("visual-held-copy-players-third-person-body",
                "ForgeVisual held copy " + _label + ": the player's third-person body has no " +
                "item align; the hand holds nothing.");
        }
        _source = content;
    }

    void Select(ItemEquippable item)
    {
        // The current copy is hidden and released when the hand empties or the item instance id
        // changes.
        if (_current != null &&
            (item == null || _current.SourceId != item.GetInstanceID()))
        {
            _current.Show(false);
            _current = null;
        }
        if (item == null) { return; }

        GunMount mount = GunMount.Of(item.GearPartHolder);

        // A copy built under another mount is rebuilt.
        for (int i = _copies.Count - 1; i >= 0; i--)
        {
            if (_copies[i].SourceId == item.GetInstanceID() && !ReferenceEquals(_copies[i].Mount, mount))
            {
                if (ReferenceEquals(_current, _copies[i])) { _current = null; }
                _copies[i].Destroy();
                _copies.RemoveAt(i);
            }
        }
        // Reaching here with _current set means it already mirrors this item under the same mount.
        if (_current != null) { return; }
        for (int i = 0; i < _copies.Count; i++)
        {
            if (_copies[i].SourceId == item.GetInstanceID())
            {
                Use(_copies[i]);
                return;
            }
        }

        HeldCopy copy = HeldCopy.Build(item, mount, _layer, !_local, _label);
        if (copy == null) { return; }
        if (_copies.Count >= Keep)
        {
            _copies[0].Destroy();
            _copies.RemoveAt(0);
        }
        _copies.Add(copy);
        Use(copy);
    }

    void Use(HeldCopy copy)
    {
        // A failed copy stays cached but never becomes current, so Place does nothing for it.
        if (copy.Failed) { return; }
        _current = copy;
        // Reapplies the remembered shadow-only and scale state, since a reused copy may predate
        // later changes.
        copy.ShadowOnly(_shadowOnly);
        copy.Resize(_scale);
    }

    /// <summary>Put the gun on the copied hand <paramref name="bodyHand"/>.</summary>
    public void Place(PoseCopy copy,
        Transform bodyHand, Transform modelHand)
    {
        if (_current == null) { return; }
        // A lost source hides the copy but keeps it current, so a later Refresh can restore it.
        if (_source == null || _source.WasCollected)
        {
            _current.Show(false);
            return;
        }

        float scale = copy.Scale;
        // Resize runs only when the body copy's scale actually changes.
        if (scale != _scale)
        {
            _scale = scale;
            _current.Resize(scale);
        }
        _current.Place(copy.CarriesHeld, copy.Turn, _source, bodyHand, modelHand, _scale);
        _current.Show(true);
    }

    /// <summary>Stop drawing the gun.</summary>
    public void Hide()
    {
        _current?.Show(false);
    }

    /// <summary>Draw the gun only as a shadow caster.</summary>
    public void ShadowOnly(bool on)
    {
        _shadowOnly = on;
        _current?.ShadowOnly(on);
    }

    /// <summary>The muzzle position of the copy shown.</summary>
    public bool TryMuzzle(out Vector3 muzzle)
    {
        muzzle = default;
        // Returns false when no copy is current or the current copy is hidden.
        if (_current == null || !_current.Shown) { return false; }
        muzzle = _current.Muzzle;
        return true;
    }

    public void Destroy()
    {
        for (int i = 0; i < _copies.Count; i++) { _copies[i].Destroy(); }
        _copies.Clear();
        _current = null;
        _source = null;
    }
}
