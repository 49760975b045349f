using System;

namespace ForgeUI;

/// <summary>
/// The world things the player is about to pick up, read from the game rather
/// than rebuilt, and refreshed on a short interval.
/// </summary>
public sealed class GamePickups
{
    // At most this many items are kept.
    private const int Max = 8;
    /// <summary>
    /// The refresh interval in seconds: at most ten reads a second.
    /// </summary>
    private const float Every = 0.1f;

    private float _next;
    private readonly nint[] _items = new nint[Max];
    private readonly string[] _texts = new string[Max];

    internal GamePickups()
    {
        // Starting every slot at "" means a shown text is never null.
        for (var i = 0; i < Max; i++)
            _texts[i] = "";
    }

    /// <summary>Raised when what can be picked up changes.</summary>
    public event Action? Changed;

    /// <summary>Bumps every time the shown set changes.</summary>
    public int Version { get; private set; }

    /// <summary>How many items are shown, 0 to 8.</summary>
    public int Count { get; private set; }

    /// <summary>
    /// Reads the game's pickup list, at most every <see cref="Every"/> seconds: the lines it has on
    /// show, in its order, up to <see cref="Max"/>. A changed set moves the version and raises Changed.
    /// </summary>
    internal void Tick()
    {
        var now = ForgeCore.Frame.UnscaledTime;
        if (now < _next) return;
        _next = now + Every;
        var changed = false;
        var n = 0;
        try
        {
            var log = GuiManager.PlayerLayer?.m_pickupLog;
            var lines = log != null && !log.WasCollected ? log.m_items : null;
            if (lines != null)
            {
                for (var i = 0; i < lines.Count && n < Max; i++)
                {
                    var line = lines[i];
                    if (line == null || line.WasCollected || !line.gameObject.activeInHierarchy) continue;
                    var text = line.m_text != null && !line.m_text.WasCollected ? line.m_text.text ?? "" : "";
                    if (_items[n] != line.Pointer || !string.Equals(_texts[n], text, StringComparison.Ordinal)) changed = true;
                    _items[n] = line.Pointer;
                    _texts[n] = text;
                    n++;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Error("ui-reading-pickups-failed", "Reading the pickups failed: " + e);
        }
        if (n != Count) changed = true;
        for (var i = n; i < Max; i++) { _items[i] = 0; _texts[i] = ""; }
        Count = n;
        if (!changed) return;
        Version++;
        try { Changed?.Invoke(); }
        catch (Exception e) { Plugin.Error("ui-pickups-listener-failed", "A pickups listener failed: " + e); }
    }

    /// <summary>The game wrote a new line: the next tick reads at once.</summary>
    [PatchGroup(PatchGroup.Pickups)]
    [HarmonyLib.HarmonyPatch(typeof(PUI_PickupLog), nameof(PUI_PickupLog.AddItem))]
    private static class Added
    {
        private static void Postfix() => UIKit.PickupsReading._next = 0f;
    }

    /// <summary>What item <paramref name="index"/> reads as, as the game wrote it.</summary>
    public string Text(int index)
    {
        if ((uint)index >= (uint)Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        return _texts[index];
    }
}
