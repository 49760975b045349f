using System;
using CellMenu;
using GameData;
using Player;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Palette and tints. The constants are the screenshot from the real game and
/// are ground truth; <see cref="Refresh"/> rereads the load-bearing colours from
/// the game's own prefab and menu items so the native HUD keeps serving users
/// whose game was repainted.
/// </summary>
public static class UIKitColors
{
    // The game's life-bar ramp: full green -> yellow at half -> red at none.
    private static readonly Color LevelFull = Hex(0x4FE36B);
    private static readonly Color LevelMid = Hex(0xFFD23C);
    private static readonly Color LevelEmpty = Hex(0xFF4D4D);

    /// <summary>A 0..1 share on the life bar's green, yellow, red ramp.</summary>
    public static Color Level(float share)
    {
        // Out-of-range shares are clamped, so a negative share gives the empty red and anything
        // over 1 gives the full green.
        share = Mathf.Clamp01(share);
        // Exactly half is the pure mid yellow, and 0.75 lands halfway between yellow and green.
        return share >= 0.5f
            ? Color.Lerp(LevelMid, LevelFull, (share - 0.5f) * 2f)
            : Color.Lerp(LevelEmpty, LevelMid, share * 2f);
    }

    /// <summary>Recolours text, exactly like the game's challenge line and health readout.</summary>
    public static string Tint(string text, Color colour) => "<color=#" + ColorUtility.ToHtmlStringRGBA(colour) + ">" + text + "</color>";

    // Which of the game's sources have already been read.
    private static bool _log, _status, _mate, _players, _prompt, _menu;

    /// <summary>The chat log's game event colour, until the game's own is read.</summary>
    public static Color GameText { get; private set; } = Hex(0xB8E2FA);
    /// <summary>The interaction prompt's button colour, until the game's own is read.</summary>
    public static Color Highlight { get; private set; } = Hex(0xE8A33C);
    public static Color Downed { get; private set; } = Hex(0xE24851);
    public static Color Grabbed { get; private set; } = new Color(0.98f, 0.78f, 0.25f, 1f);
    public static Color HealthGood { get; private set; } = Hex(0xB8E2FA);
    public static Color HealthBad { get; private set; } = Hex(0xE24851);
    public static Color Infection { get; private set; } = new Color(0.62f, 0.42f, 0.95f, 1f);
    /// <summary>Settings line at rest, until the game's own is read.</summary>
    public static Color MenuText { get; private set; } = Hex(0xB8E2FA);
    /// <summary>Settings line on hover, until the game's own is read.</summary>
    public static Color MenuOver { get; private set; } = Hex(0xFFFFFF);
    /// <summary>
    /// PlayerManager.GetStaticPlayerColor, indexed by slot: red, green, blue,
    /// yellow. Staying with the game's own player colours keeps the players
    /// apart even with a repainted palette in play.
    /// </summary>
    private static readonly Color[] Players = { Hex(0xC23B3B), Hex(0x3BA35B), Hex(0x3B6BC2), Hex(0xC2A23B) };

    // The screenshot's palette.
    public static readonly Color Text = new(0.871f, 0.886f, 0.875f, 0.92f);
    public static readonly Color Bright = new(0.957f, 0.965f, 0.957f, 1f);
    public static readonly Color Dim = new(0.871f, 0.886f, 0.875f, 0.38f);

    public static readonly Color Accent = new(1f, 0.561f, 0.169f, 1f);   // orange
    public static readonly Color OnAccent = new(0.086f, 0.086f, 0.086f, 1f);
    public static Color Warn { get; private set; } = new(0.98f, 0.78f, 0.25f, 1f);
    public static Color Alert { get; private set; } = Hex(0xE24851);
    // Repainted to the chat log's positive colour; this value is the screenshot's green.
    public static Color Good { get; private set; } = new(0.5f, 0.86f, 0.5f, 1f);

    public static readonly Color Slab = new(0.588f, 0.604f, 0.596f, 0.2f);
    public static readonly Color Line = new(0.871f, 0.886f, 0.875f, 0.45f);
    public static readonly Color Shade = new(0.039f, 0.047f, 0.051f, 0.72f);

    // The cockpit: ICE cyan over a near-black grey plate, amber warnings, red objectives.
    public static readonly Color Cockpit = new(0.851f, 0.949f, 0.980f, 1f);
    public static readonly Color Cyan = new(0.361f, 0.839f, 1f, 1f);
    public static readonly Color Orange = new(1f, 0.478f, 0.180f, 1f);
    public static readonly Color Amber = new(1f, 0.710f, 0.278f, 1f);
    public static readonly Color Red = new(1f, 0.231f, 0.231f, 1f);
    public static readonly Color Teal = new(0.310f, 0.541f, 0.580f, 1f);
    public static readonly Color Plate = new(0.031f, 0.075f, 0.102f, 1f);

    /// <summary>Rereads every colour source that has not been read yet.</summary>
    public static void Refresh()
    {
        // A source whose object is not there yet returns false and is retried on the next Refresh.
        // Once read, or once it has thrown, it is never read again.
        if (!_log)
        {
            _log = Read("the chat log line", () =>
            {
                var item = GuiManager.PlayerLayer?.m_gameEventLog?.m_logItemPrefab?.GetComponent<PUI_GameEventLog_Item>();
                if (item == null) return false;
                // The game's alpha is dropped, and callers fade with Faded instead.
                GameText = Opaque(item.m_colorGameEvent);
                Alert = Opaque(item.m_colorAlert);
                Good = Opaque(item.m_colorPositivePop);
                return true;
            });
        }
        if (!_status)
        {
            _status = Read("the player status", () =>
            {
                var status = GuiManager.PlayerLayer?.m_playerStatus;
                if (status == null) return false;
                HealthGood = Opaque(status.m_healthGood);
                HealthBad = Opaque(status.m_healthBad);
                Infection = Opaque(status.m_infectionHigh);
                return true;
            });
        }
        if (!_mate)
        {
            _mate = Read("a teammate status item", () =>
            {
                // Any teammate item under the player layer, inactive ones included;
                // the layer's own kept template when there is none.
                var root = GuiManager.PlayerLayer?.Root;
                // Passing true includes inactive items, so hidden teammate items still count.
                var items = root == null ? null : root.GetComponentsInChildren<PUI_TeammateStatusItem>(true);
                // When no item is found, this falls back to the layer's kept template.
                var mate = items != null && items.Length > 0 ? items[0] : PlayerGuiLayer.s_teammate;
                if (mate == null) return false;
                Downed = Opaque(mate.m_noticeDowned);
                Grabbed = Opaque(mate.m_noticeGrabbed);
                Warn = Opaque(mate.m_noticeAmmoLow);
                return true;
            });
        }
        // This is also called lazily from Player, so the slot colours can arrive before or after a
        // Refresh.
        ReadPlayers();
        if (!_prompt)
        {
            _prompt = Read("the interaction prompt", () =>
            {
                var prompt = GuiManager.InteractionLayer?.m_interactPrompt;
                if (prompt == null) return false;
                Highlight = Opaque(prompt.m_colorButtonPrompt);
                return true;
            });
        }
        if (!_menu)
        {
            _menu = Read("the settings page", () =>
            {
                var page = GuiManager.MainMenuLayer?.GetPage(eCM_MenuPage.CMP_SETTINGS);
                if (page == null) return false;
                // The first of the game's own items (not ours) that carries both colour sets.
                CM_Item found = null;
                foreach (var item in page.GetComponentsInChildren<CM_Item>(true))
                {
                    // Items whose names start with "ForgeUI." are skipped, so the palette is never
                    // read back from this code's own entries.
                    if (!item.gameObject.name.StartsWith("ForgeUI.", StringComparison.Ordinal)
                        && item.m_textColorOrg != null && item.m_textColorOrg.Length > 0
                        && item.m_textColorOver != null && item.m_textColorOver.Length > 0)
                    {
                        found = item;
                        break;
                    }
                }
                if (found == null) return false;
                // Only the first entry of each colour array is taken.
                MenuText = Opaque(found.m_textColorOrg[0]);
                MenuOver = Opaque(found.m_textColorOver[0]);
                return true;
            });
        }
    }

    private static void ReadPlayers()
    {
        if (_players) return;
        _players = Read("the player colours", () =>
        {
            // Without a current PlayerManager the read is not attempted and is retried later.
            if (PlayerManager.Current == null) return false;
            // Only slots 0 to 3 are read, and Player masks any slot into that range.
            for (int i = 0; i < 4; i++) Players[i] = Opaque(PlayerManager.GetStaticPlayerColor(i));
            return true;
        });
    }

    /// <summary>A board colour by slot, the one that slot plays its own game in.</summary>
    internal static Color Player(int slot) { ReadPlayers(); return Players[slot & 3]; }

    // A failed read is logged once and counts as done, so the screenshot values stay.
    private static bool Read(string what, Func<bool> read)
    {
        try
        {
            return read();
        }
        catch (Exception e)
        {
            Plugin.Error("ui-reading-games-colours-from-failed-screenshot", "Reading the game's colours from " + what + " failed; the screenshot values stay: " + e.Message);
            // Returning true marks the source as done, so a throwing source is logged once and the
            // defaults stay.
            return true;
        }
    }

    private static Color Opaque(Color c) => new(c.r, c.g, c.b, 1f);

    /// <summary>
    /// This takes 0xRRGGBB. For example, 0x336699 gives 0.2, 0.4 and 0.6, always opaque.
    /// </summary>
    private static Color Hex(int rgb) => new(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

    // Notice tones map onto the game's chat colours.
    public static Color Of(NoticeTone tone) => tone switch
    {
        NoticeTone.Good => Good,
        NoticeTone.Warn => Warn,
        NoticeTone.Alert => Alert,
        _ => Accent
    };

    /// <summary>
    /// This uses the repainted Warn and Alert, while Tone below keeps the fixed Amber and Red.
    /// </summary>
    public static Color Of(MeterTone tone, Color normal) => tone switch
    {
        MeterTone.Warn => Warn,
        MeterTone.Critical => Alert,
        _ => normal
    };
    public static Color Tone(MeterTone tone, Color normal) => tone switch
    {
        MeterTone.Warn => Amber,
        MeterTone.Critical => Red,
        _ => normal
    };
    /// <summary>
    /// This multiplies the alpha rather than replacing it. Text at 0.92 faded by 0.5 ends at 0.46.
    /// </summary>
    public static Color Faded(Color colour, float alpha) => new(colour.r, colour.g, colour.b, colour.a * alpha);

    /// <summary>
    /// Lifts a colour to at least the given luminance: first by brightening it
    /// toward its own full strength, then by mixing it toward white.
    /// </summary>
    public static Color Readable(Color colour, float luminance = 0.35f)
    {
        // Colours already at the target come back untouched.
        if (Luminance(colour) >= luminance) return colour;
        // A black colour has no peak to scale, so it goes straight to mixing with white.
        float peak = Math.Max(colour.r, Math.Max(colour.g, colour.b));
        if (peak > 0f)
        {
            // Dividing by the largest channel brings that channel to 1 and keeps the channel
            // ratios. This is the brightest the hue gets without mixing.
            var full = Scale(colour, 1f / peak);
            if (Luminance(full) >= luminance)
            {
                float low = 1f, high = 1f / peak;
                // Twelve halvings narrow the factor to 1/4096 of the starting span. high is the
                // side known to meet the target, so the result never falls short.
                for (int i = 0; i < 12; i++)
                {
                    float mid = (low + high) / 2f;
                    if (Luminance(Scale(colour, mid)) >= luminance) high = mid;
                    else low = mid;
                }
                return Scale(colour, high);
            }
            // Even at full strength the colour is too dark, so the white mix starts from the
            // brightened colour.
            colour = full;
        }
        // A mix of 1 is white, with luminance 1, so any target up to 1 is reached.
        float none = 0f, all = 1f;
        for (int i = 0; i < 12; i++)
        {
            float mid = (none + all) / 2f;
            if (Luminance(Mix(colour, mid)) >= luminance) all = mid;
            else none = mid;
        }
        return Mix(colour, all);
    }

    private static Color Scale(Color colour, float by) =>
        new(Math.Min(1f, colour.r * by), Math.Min(1f, colour.g * by), Math.Min(1f, colour.b * by), colour.a);

    private static Color Mix(Color colour, float toWhite) =>
        new(colour.r + (1f - colour.r) * toWhite, colour.g + (1f - colour.g) * toWhite, colour.b + (1f - colour.b) * toWhite, colour.a);

    /// <summary>Relative luminance of an sRGB colour.</summary>
    public static float Luminance(Color colour) =>
        0.2126f * Linear(colour.r) + 0.7152f * Linear(colour.g) + 0.0722f * Linear(colour.b);

    /// <summary>
    /// This is the sRGB decoding curve. 0.5 maps to about 0.214, and values at or below 0.04045 are
    /// scaled linearly.
    /// </summary>
    private static float Linear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
}
