/*
 * Declares the enums, flag sets, small structs and the one delegate type shared across the UI
 * layer, covering HUD layout, key bindings, objectives, the picker panel and boot message drawing.
 * Plain enums number from 0 in declaration order, so a default value is always the first member.
 * Flag enums combine by bitwise OR.
 */
using System;
using UnityEngine;

namespace ForgeUI;

public enum ArcSide : byte { Left, Right }
public enum ArrowDirection { Up, Down, Left, Right }
internal enum BannerOutcome : byte { Shown, Preempted, Queued, Dropped }

/// <summary>
/// One drawable entry of a boot message. Kind picks among the five item kinds, and a default item
/// is a Rect of zero size with null Text.
/// </summary>
internal struct BootMessageItem
{
    public BootMessageItemKind Kind;
    public bool Bold;
    public byte Align;
    public float X, Y, W, H, T, Px;
    public HudColour Colour;
    public string Text;
}

internal enum BootMessageItemKind : byte { Rect, Cell, Line, Plate, Text }
public enum CommandListMode : byte { Idle, Entering, Holding }

public enum CompassPointKind : byte
{
    Here, Enemy, Ammo, Health, Tool, Supply, Item, Container, Terminal, Door, Generator, Caution, Sign, Hsu,
    Locator, TerminalPing, Teammate
}

public enum ConfirmAnswer : byte { Confirm, Cancel, Dismissed }

[Flags]
public enum GameHudPart
{
    /// <summary>
    /// None is the empty set, so (parts &amp; None) != 0 is always false. Test a part against its
    /// own bit instead.
    /// </summary>
    None = 0,
    Vitals = 1,
    WeaponList = 2,
    Objectives = 4,
    Crosshair = 8,
    Interaction = 16,
    NavMarkers = 32,
    Chat = 64,
    Subtitles = 128,
    Teammates = 256,
    Compass = 512,
    CrosshairFeedback = 1024,
    ScreenFlash = 2048,
    GlassShatter = 4096,
    GlassReflection = 8192,
    Stamina = 16384,
    Watermark = 32768,
    GlassCurve = 65536,
    /// <summary>
    /// All = 131071 = 2^17 - 1, the OR of the seventeen flags from 1 to 65536. Adding a part means
    /// adding its bit here too, or All will leave it out.
    /// </summary>
    All = 131071
}

public enum GameHudRelease { LevelEnded, LeftLevel, PlayerDied, Disconnected }
/// <summary>
/// Resolves a gear range to its model. The out failure text must be assigned on every return path,
/// as C# requires for out parameters.
/// </summary>
public delegate GameObject GearIconModel(Gear.GearIDRange gear, out string failure);
public enum HitKind : byte { Hit, Critical, Kill }
public enum HudAlign : byte { Left, Centre, Right }
/// <summary>
/// The nine anchors run row by row over a 3 by 3 grid, so value / 3 gives the row and value % 3 the
/// column. For example, BottomRight = 8 gives row 2, column 2.
/// </summary>
public enum HudAnchor : byte { TopLeft, Top, TopRight, Left, Middle, Right, BottomLeft, Bottom, BottomRight }
public enum HudBarStyle : byte { Cells, Hairline, Hatched, Classic }
public enum HudKeyStyle : byte { Outline, Dark, Rounded }
public enum HudPanelStyle : byte { Plate, Bare, Classic }
internal enum HudPart : byte { Inventory, Statusbar, Objective, Intel, Subtitles }
public enum HudPlacedKind : byte { Text, Bar, Segments, Time }

public enum HudRegion : byte
{
    WeaponList, Vitals, CenterBanner, TopCenter, Notices, RightColumn, BottomLeft, BottomRight, World, TopRight, TopLeft
}

/// <summary>
/// WeaponList and Vitals are nullable, so a scene can lack either box. A default HudScene has both
/// boxes null and both Free flags false.
/// </summary>
internal struct HudScene
{
    public HudBox Screen;
    public float Margin, OffsetX, OffsetY;
    public HudBox? WeaponList, Vitals;
    public float BarCentre;
    public bool WeaponListFree, VitalsFree;
}

/// <summary>
/// Colour is held as separate R, G, B and A floats next to the geometry. A default shape is a
/// zero-sized Rect with alpha 0.
/// </summary>
public struct HudShape
{
    public HudShapeKind Kind;
    public float X, Y, W, H, T, R, G, B, A;
}

public enum HudShapeKind : byte { Rect, Cell, Line }
public enum HudVitalsPlace : byte { BottomLeft, BottomCentre }
public enum InteractionProgress : byte { Bar, Underline }
public enum InteractionStyle : byte { Usable, Message, Scan, Warning, ScanAlarm }
/// <summary>
/// KeyMode counts from 0 to 4 and does not match the bit values of KeyModes. Press is 0 here but 1
/// in KeyModes, so a cast between the two gives the wrong mode.
/// </summary>
public enum KeyMode { Press, Release, Tap, Hold, Double }
/// <summary>
/// All = 31 = 1 + 2 + 4 + 8 + 16, the OR of the five modes. A new mode needs the next power of two,
/// and All must be raised to match.
/// </summary>
[Flags]
public enum KeyModes { None = 0, Press = 1, Release = 2, Tap = 4, Hold = 8, Double = 16, All = 31 }
/// <summary>
/// Modifiers combine by OR, so Ctrl | Shift = 3. None = 0 means no modifier is held.
/// </summary>
[Flags]
public enum KeyMods { None = 0, Ctrl = 1, Shift = 2, Alt = 4 }
public enum LayoutState : byte { Hidden, Placed, Collapsed, Unavailable, Free }
public enum LobbyArea { Below, Right, Top }
public enum LobbyWidth { Full, Half, Third }
public enum MenuTone : byte { Bright, Dim, Alert, Warn, Mark }
public enum MeterPulse : byte { Pulse, FlashThenSteady, None, FlashOnLoss, Critical }
public enum MeterTone : byte { Normal, Warn, Critical }
public enum NoticeTone : byte { Info, Good, Warn, Alert }
/// <summary>
/// All = 7 = List | Timer | Intel. The byte backing leaves five bits free.
/// </summary>
[Flags]
public enum ObjectiveParts : byte { List = 1, Timer = 2, Intel = 4, All = 7 }

public enum ObjectiveStatus : byte
{
    /// <summary>
    /// Each status is followed directly by its Help variant, so a Help value is always its base
    /// value plus one.
    /// </summary>
    FindLocationInfo, FindLocationInfoHelp, GoToZone, GoToZoneHelp, InZoneFindItem, InZoneFindItemHelp,
    SolveItem, SolveItemHelp, GoToWinCondition, GoToWinConditionHelp
}

public enum ObjectiveTier : byte { Main, Secondary, Overload }
internal enum PageBuilder { KeyMapping, Submenu }

internal enum PatchGroup : byte
{
    Clicks, MenuBar, MenuScreen, Picker, Settings, GearNames, GearIcons, HudHides, ListCalls, LocalHits, Vitals,
    Inventory, Objectives, Interaction, Subtitles, Intel, Boosters, Pickups, Resupplies, Markers
}

public enum PickerClick { Slot, Entry }
internal enum PickerHitKind { Scheme, SchemePage, Control, ControlPage }
public enum PickerLayout { Rows, Grid }

/// <summary>
/// A default view starts on page 0 of both lists, with Focus and Drag at 0. Being a struct, it is
/// copied on assignment, so edits to a copy do not reach the original.
/// </summary>
internal struct PickerPanelView
{
    internal int SchemePage, ControlPage, Focus, Drag;
}
