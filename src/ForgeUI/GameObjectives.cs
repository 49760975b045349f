using System;
using System.Collections.Generic;
using ForgeCore;
using TMPro;

namespace ForgeUI;

/// <summary>
/// The mission's objectives as the game's objectives HUD shows them: its heading, its layers
/// (main, secondary, overload) with their tag, main and sub text, status and whether each shows,
/// the timer, who is looking at the map, and the progression lines the game sets. Read twice a
/// second by <see cref="Tick"/>; <see cref="Version"/> moves whenever anything reads differently.
/// </summary>
public sealed class GameObjectives
{
    private const float Every = 0.5f;
    private const int Tiers = 3;

    private readonly ObjectiveLayer[] _layers = new ObjectiveLayer[Tiers];
    private int _layerCount;
    private readonly List<ObjectiveLine> _progression = new();
    private readonly List<ObjectiveLine> _read = new();
    private float _next;
    private bool _full = true;

    /// <summary>The progression lines the game set, by their index, with the functions that word them.</summary>
    private static readonly SortedDictionary<int, (Il2CppSystem.Func<string> Header, Il2CppSystem.Func<string> Body)> Lines = new();
    private static bool _subscribed;

    internal GameObjectives() { }

    public int Version { get; private set; }
    public string Header { get; private set; } = "";
    public int Count => _layerCount;
    public ObjectiveLayer Layer(int index)
    {
        if ((uint)index >= (uint)_layerCount) throw new ArgumentOutOfRangeException(nameof(index));
        return _layers[index];
    }
    public int ProgressionCount => _progression.Count;
    public ObjectiveLine Progression(int index) => _progression[index];
    public bool TimerActive { get; private set; }
    public string TimerTitle { get; private set; } = "";
    public string TimerText { get; private set; } = "";
    /// <summary>How many players are looking at the map.</summary>
    public int MapViewers { get; private set; }
    /// <summary>The game's prompt while the map is looked at; "" otherwise.</summary>
    public string MapPrompt { get; private set; } = "";

    /// <summary>Hears the game set, remove and clear its progression lines.</summary>
    internal static void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;
        GameHooks.ProgressionObjectiveSet.After((call, ran) =>
        {
            if (!ran) return;
            Lines[call.id] = (call.headlineFunc, call.subObjectiveGetter);
            UIKit.ObjectivesReading.ReadInFull();
        });
        GameHooks.ProgressionObjectiveRemoved.After((call, ran) =>
        {
            if (ran && Lines.Remove(call.id)) UIKit.ObjectivesReading.ReadInFull();
        });
        GameHooks.ObjectivesCleaned.After((_, ran) =>
        {
            if (!ran) return;
            Lines.Clear();
            UIKit.ObjectivesReading.ReadInFull();
        });
    }

    /// <summary>Reads everything on the next tick, not at the next beat.</summary>
    internal void ReadInFull() => _full = true;

    internal void Tick()
    {
        var now = Frame.UnscaledTime;
        if (!_full && now < _next) return;
        _full = false;
        _next = now + Every;
        try
        {
            if (Read()) Version++;
        }
        catch (Exception e)
        {
            Plugin.Error("ui-reading-objectives-failed", "Reading the objectives failed: " + e);
        }
    }

    private bool Read()
    {
        var changed = false;
        var hud = GuiManager.PlayerLayer?.m_wardenObjective;
        if (hud == null || hud.WasCollected)
        {
            changed = _layerCount != 0 || Header.Length != 0 || TimerActive || MapViewers != 0;
            _layerCount = 0;
            Header = TimerTitle = TimerText = MapPrompt = "";
            TimerActive = false;
            MapViewers = 0;
        }
        else
        {
            changed |= Set(Header, TextOf(hud.m_header), v => Header = v);
            var n = 0;
            for (var tier = 0; tier < Tiers; tier++)
            {
                var main = At(hud.m_layerMain, tier);
                if (main == null) continue;
                var layer = new ObjectiveLayer((ObjectiveTier)tier, TextOf(At(hud.m_layerTag, tier)), TextOf(main),
                    TextOf(At(hud.m_layerSub, tier)),
                    hud.m_layerStatus != null && tier < hud.m_layerStatus.Length ? (ObjectiveStatus)hud.m_layerStatus[tier] : ObjectiveStatus.GoToWinCondition,
                    main.gameObject.activeInHierarchy);
                var old = _layers[n];
                if (n >= _layerCount || old.Tier != layer.Tier || old.Tag != layer.Tag || old.Main != layer.Main
                    || old.Sub != layer.Sub || old.Status != layer.Status || old.Visible != layer.Visible)
                    changed = true;
                _layers[n++] = layer;
            }
            if (n != _layerCount) changed = true;
            _layerCount = n;

            var timer = hud.m_timerText != null && !hud.m_timerText.WasCollected && hud.m_timerText.gameObject.activeInHierarchy;
            if (timer != TimerActive) { TimerActive = timer; changed = true; }
            changed |= Set(TimerTitle, timer ? TextOf(hud.m_timerTitle) : "", v => TimerTitle = v);
            changed |= Set(TimerText, timer ? TextOf(hud.m_timerText) : "", v => TimerText = v);
            if (hud.m_mapViewers != MapViewers) { MapViewers = Math.Max(0, hud.m_mapViewers); changed = true; }
            changed |= Set(MapPrompt, MapViewers > 0 ? hud.m_mapPrompt ?? "" : "", v => MapPrompt = v);
        }

        // The progression lines are worded afresh each read: their functions read the level.
        _read.Clear();
        foreach (var line in Lines.Values)
            _read.Add(new ObjectiveLine(Call(line.Header), Call(line.Body)));
        if (_read.Count != _progression.Count) changed = true;
        else
            for (var i = 0; i < _read.Count; i++)
                if (_read[i].Header != _progression[i].Header || _read[i].Text != _progression[i].Text) { changed = true; break; }
        if (changed)
        {
            _progression.Clear();
            _progression.AddRange(_read);
        }
        return changed;
    }

    private static T At<T>(T[] array, int index) where T : class =>
        array != null && index < array.Length ? array[index] : null;

    private static string TextOf(TextMeshPro text) =>
        text != null && !text.WasCollected ? text.text ?? "" : "";

    private static string Call(Il2CppSystem.Func<string> words)
    {
        try { return words?.Invoke() ?? ""; }
        catch (Exception e)
        {
            Plugin.Error("ui-objective-line-unreadable", "A progression objective's text could not be read: " + e);
            return "";
        }
    }

    private static bool Set(string old, string now, Action<string> set)
    {
        if (string.Equals(old, now, StringComparison.Ordinal)) return false;
        set(now);
        return true;
    }
}
