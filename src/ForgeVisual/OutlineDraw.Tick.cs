using System;
using Enemies;
using UnityEngine;

namespace ForgeVisual;

internal static partial class OutlineDraw
{
    /// <summary>
    /// Once a frame, after everything has moved: ends expired claims, finds the game's camera,
    /// takes the outline off while nothing asks for it or the setting is off, recollects bodies a
    /// limb loss changed once they have settled, rescans waking claims, follows culling, and feeds
    /// the nearby enemies to the tracker for the style's selection.
    /// </summary>
    internal static void Tick()
    {
        // Nothing has used outlines yet.
        if (!_patched) return;
        WarmUp();
        ExpireClaims();
        if (Off())
        {
            if (_shown) Stop();
            return;
        }
        if (!EnsureCamera()) return;
        float now = Time.time;
        if (_settleFrames > 0 && --_settleFrames == 0)
        {
            SettleEnded();
            _dirty = true;
        }
        RescanClaims(now);
        WatchCulling();

        EnemyOutlineStyle style = Scopes.Current?.Style;
        if (style == null)
        {
            if (Tracker.SelectedCount > 0) Stop();
            return;
        }
        Track(now);
        Vector3 eye = _cameraTransform.position;
        Vector3 forward = _cameraTransform.forward;
        if (Tracker.Select(style, eye.x, eye.y, eye.z, forward.x, forward.y, forward.z))
            _dirty = true;
    }

    // Feeds up to RefreshPerFrame enemies, round robin over the live table, to the tracker, and
    // drops the tracked bodies whose enemy has left its slot.
    private static void Track(float now)
    {
        ReadOnlySpan<EnemyAgent> live = ForgeCore.Enemies.Live;
        if (ForgeCore.Enemies.Version != _version)
        {
            _version = ForgeCore.Enemies.Version;
            for (int slot = 0; slot < Tracker.Capacity; slot++)
            {
                if (Tracker.Used(slot) && (slot >= live.Length || live[slot] == null
                    || Tracker.Generation(slot) != ForgeCore.Enemies.Generation(slot)))
                    Drop(slot);
            }
        }
        if (_tracked.Length < live.Length)
            Array.Resize(ref _tracked, Math.Max(live.Length, _tracked.Length * 2));

        int looks = Math.Min(OutlineRules.RefreshPerFrame, live.Length);
        for (int i = 0; i < looks; i++)
        {
            int slot = Tracker.NextSlot(live.Length);
            EnemyAgent enemy = live[slot];
            if (ForgeCore.NativeObjects.Gone(enemy))
            {
                if (Tracker.Used(slot)) Drop(slot);
                continue;
            }
            ref Body body = ref _tracked[slot];
            if (!body.Known || body.Pointer != enemy.Pointer)
            {
                body = new Body
                {
                    Pointer = enemy.Pointer, Root = enemy.gameObject, Agent = enemy, Transform = enemy.transform,
                    AI = enemy.AI, Locomotion = enemy.Locomotion, Known = true, Seen = ForgeCore.EnemyAlert.Off,
                };
            }
            ForgeCore.EnemyAlert state = ForgeCore.Enemies.Alert(enemy.Alive, body.AI, body.Locomotion);
            // An enemy waking up climbs out of hiding: its renderers are looked at again for a while.
            if (body.Seen == ForgeCore.EnemyAlert.Sleeping && state != ForgeCore.EnemyAlert.Sleeping)
            {
                body.WakeUntil = now + OutlineRules.WakeSeconds;
                body.NextScan = now;
            }
            if (state != body.Seen)
            {
                body.Seen = state;
                _dirty = true;
            }
            if (body.Renderers != null && OutlineRules.WakeScanDue(now, body.WakeUntil, body.NextScan))
            {
                body.NextScan = now + OutlineRules.WakeScanSeconds;
                if (Rescan(ref body)) _dirty = true;
            }
            Vector3 at = BodyPosition(ref body);
            Tracker.Set(slot, ForgeCore.Enemies.Generation(slot), at.x, at.y, at.z, state);
        }
    }

    /// <summary>A limb of this enemy was destroyed: its outlined bodies are collected again once
    /// the game's cut has settled.</summary>
    internal static void LimbDestroyed(EnemyAgent owner)
    {
        if (owner == null) return;
        IntPtr pointer = owner.Pointer;
        bool hit = false;
        for (int slot = 0; slot < Tracker.Capacity && slot < _tracked.Length; slot++)
        {
            if (Tracker.Used(slot) && _tracked[slot].Pointer == pointer)
            {
                _tracked[slot].LimbHit = true;
                hit = true;
            }
        }
        for (int slot = 0; slot < Claims.Capacity; slot++)
        {
            if (Claims.Live(slot) && _claimed[slot].Pointer == pointer)
            {
                _claimed[slot].LimbHit = true;
                hit = true;
            }
        }
        // A later loss restarts the wait.
        if (hit) _settleFrames = OutlineRules.LimbSettleFrames;
    }

    /// <summary>Lays the line over the game's frame, beneath the HUD, through the mask drawn before
    /// this camera rendered.</summary>
    private static void LayOver(IntPtr hud, RenderTexture frame)
    {
        if (!_shown || hud != _hud || frame == null || Off() || _material == null
            || ForgeCore.NativeObjects.Gone(_mask))
            return;
        _material.SetVector(ParamsId, new Vector4(_lineWidth, OutlineRules.Unlimited, 0.001f, 0));
        Graphics.Blit(_mask, frame, _material, PassComposite);
    }
}
