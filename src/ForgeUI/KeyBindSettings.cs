using System;
using System.Collections.Generic;
using System.Globalization;
using CellMenu;
using TMPro;
using UnityEngine;

namespace ForgeUI;

/// The game's Options -> Controls -> Key Mapping page, with the mods' actions added
/// down the end: one group per mod, one editable input line per action. Choosing a
/// line's name opens the choice of the mode and its windows under it together.
internal static class KeyBindSettings
{
    /// What the page is built from: its builder in the settings table, its page id, and
    /// the names to blame when it is not on the page (SettingsPages reads these).
    internal static readonly PageRows Group = new KeyRows();

    /// <summary>
    /// The editor's plates follow this order; modes an action does not allow are left out.
    /// </summary>
    static readonly KeyMode[] Modes = { KeyMode.Press, KeyMode.Release, KeyMode.Tap, KeyMode.Hold, KeyMode.Double };
    /// (int, string, string): items, mod, group; below zero is a header.
    static readonly List<Row> Rows = [];

    /// Every action the game binds, the name the game prints for it, for the list of
    /// what a change would clash with.
    static readonly List<(string Group, string Key, bool Button)> Game = [];

    /// The game's own page, in the order it shows its lines, with the name it prints for
    /// each and its key field.
    static readonly List<(CM_SettingsItem Item, CM_SettingKeyBindingField Control)> GameRows = [];
    static readonly Dictionary<(InputAction Action, bool Negative), string> GameNames = [];
    /// <summary>
    /// -1 until the page is built.
    /// </summary>
    static int _builtCount = -1;
    static CM_ScrollWindow? _window;
    static CM_PageBase? _page;
    /// <summary>
    /// -1 forces a Refresh on the next update.
    /// </summary>
    static int _shownVersion = -1;

    /// When the game is next asked for her names, once a second while the page is open.
    static float _nextGameRead;
    static Row? _capturing;

    /// The frame a capture stopped in, so the same button press is not opened the
    /// capture again.
    static int _doneFrame = -1;
    /// <summary>
    /// A language change makes every text be written again.
    /// </summary>
    static string _shownLanguage = "";
    static bool _lateReported;

    /// The line whose editor is open, the canvas it is drawn on, the boxes a press can
    /// land on and where the line was when it opened.
    static Row? _editing;
    static MenuCanvas? _editCanvas;
    static readonly List<(Rect, Action)> EditHits = [];
    static float _editY;

    static void Update()
    {
        if (_window == null || _window.WasCollected) return;
        try
        {
            // A count that differs from the one the page was built with means actions came in
            // late. This is reported once per build; Reset clears the flag.
            if (_builtCount >= 0 && _builtCount != KeyBinds.Book.Count && !_lateReported)
            {
                _lateReported = true;
                Plugin.Error("ui-key-action-s-were-added",
                    $"Key action(s) were added after the game built its settings page and are not listed there ({KeyBinds.Book.Count - _builtCount} of {KeyBinds.Book.Count}); register key actions in the package's Load. They keep their saved keys (EvtaNix.ForgeCore.keys.cfg).");
            }

            /// Every read below needs a line, and until the page is built there are none.
            if (Rows.Count == 0) return;

            if (_capturing != null) Capture();

            /// The editor closes when the page is hidden, its line is gone or the line
            /// has scrolled away from where it was opened.
            bool open = _window.gameObject.activeInHierarchy;
            // A move of more than half a unit counts as a scroll and closes the editor.
            if (_editing != null && (!open || _editing.Item == null || _editing.Item.WasCollected
                                                 || Math.Abs(RowY(_editing) - _editY) > 0.5f))
                CloseEditor();

            /// Another mod binding a key while this page is shown raises the book's
            /// version, and is met here; the game's own keys are read once a second.
            float now = ForgeCore.Frame.UnscaledTime;
            // Unscaled time, so the once-a-second read keeps going while the game is paused.
            bool readGame = open && now >= _nextGameRead;
            if (readGame) _nextGameRead = now + 1f;
            if (readGame || _shownVersion != KeyBinds.Book.Version || _shownLanguage != UITexts.Language)
                Refresh(readGame);

            if (open) Tooltips();
        }
        catch (Exception e)
        {
            Plugin.Error("ui-key-settings-rows-failed-update",
                $"The key settings rows failed to update: {e}");
        }
    }

    /// Runs when the game has built the lines it will show.
    static void AddRows(CM_ScrollWindow window, Il2CppSystem.Collections.Generic.List<iScrollWindowContent> content)
    {
        // A rebuild first drops the old lines' routes, any capture and the open editor, so nothing
        // points at the old page.
        Reset();
        _window = window;
        _page = window.GetComponentInParent<CM_PageBase>();
        _builtCount = KeyBinds.Book.Count;

        /// The game's key lines are collected for what a combination would clash with;
        /// the first of them is the template the mods' lines are copied from.
        CM_SettingsItem? template = null;
        for (int i = 0; i < content.Count; i++)
        {
            CM_SettingsItem? item = content[i]?.TryCast<CM_SettingsItem>();
            CM_SettingKeyBindingField? input = item == null ? null : item.GetComponentInChildren<CM_SettingKeyBindingField>(true);
            if (item == null || input == null) continue;
            template ??= item;
            GameRows.Add((item, input));
        }

        // The game lines are still collected when no mod action exists, but no line is added.
        if (_builtCount == 0) return;
        if (template == null)
        {
            /// Without a line to copy the mods' lines cannot be shown at all.
            Plugin.Error("ui-games-keyboard-key-page",
                $"The game's keyboard key page has no key row to copy; the mods' key actions are not listed and keep their saved keys (EvtaNix.ForgeCore.keys.cfg).");
            return;
        }

        List<int> order = [];
        for (int i = 0; i < KeyBinds.Book.Count; i++) order.Add(i);
        // One mod at a time, then one group at a time, keeping the order they were added in.
        order.Sort((a, b) =>
        {
            KeyBindBook.Entry x = KeyBinds.Book[a], y = KeyBinds.Book[b];
            int byMod = string.CompareOrdinal(x.Mod, y.Mod);
            if (byMod == 0) byMod = string.CompareOrdinal(x.GroupKey, y.GroupKey);
            // List.Sort is not stable, so ties fall back to the registration index: two actions of
            // one mod and group, added as 7 then 3, stay 3 after 7 in page order.
            return byMod == 0 ? a.CompareTo(b) : byMod;
        });

        /// Rows are copies of the game's own line, handed to the settings pages to place.
        SettingsPages.CopyRows(Group, template, "ForgeUI.KeyRows", content, holder =>
        {
            // The first header has no mod or group. Refresh writes the UI kit's own heading and
            // the edit hint on it.
            Rows.Add(Copy(template, holder, -1, "", ""));
            string? mod = null, group = null;
            foreach (int action in order)
            {
                KeyBindBook.Entry entry = KeyBinds.Book[action];
                // A header goes in whenever the mod or the group changes. This relies on the sort
                // above keeping each mod's group together; otherwise one group could get two
                // headers.
                if (entry.Mod != mod || entry.GroupKey != group)
                {
                    mod = entry.Mod;
                    group = entry.GroupKey;
                    Rows.Add(Copy(template, holder, -1, mod, group));
                }
                Rows.Add(Copy(template, holder, action, entry.Mod, entry.GroupKey));
            }
            return Rows.ConvertAll(row => row.Item);
        });
        // Forces a full Refresh on the next update.
        _shownVersion = -1;
    }

    /// A copy of a game line under the given holder. The copy's key field is put away;
    /// its text and background are kept for this line alone.
    static Row Copy(CM_SettingsItem template, Transform holder, int action, string mod, string group)
    {
        GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, holder);
        copy.name = action < 0 ? "ForgeUI.KeyGroup." + mod + "." + group
                               : "ForgeUI.Key." + KeyBinds.Book[action].FullId;
        // Without this the game's localization would write its own text over the copy.
        NativeUi.StripLocalization(copy);

        CM_SettingsItem item = copy.GetComponent<CM_SettingsItem>();
        MenuScreen.NoTooltip(item);

        Row row = new() { Item = item, Action = action, Mod = mod, Group = group };
        CM_SettingKeyBindingField? input = copy.GetComponentInChildren<CM_SettingKeyBindingField>(true);
        GameObject? field = input == null ? null : input.gameObject;
        if (input != null)
        {
            row.Box = new() { Text = input.m_valueText, Background = input.m_background,
                              Active = input.m_bgActive, Idle = input.m_bgNotActive };
            // The colliders and then the field are destroyed at once, not at the end of the frame,
            // so the game's key field never acts on the copy.
            foreach (Collider2D collider in input.GetComponents<Collider2D>())
                UnityEngine.Object.DestroyImmediate(collider);
            UnityEngine.Object.DestroyImmediate(input);
        }

        /// A group header carries no key: its own text is the name, and its key field
        /// is hidden.
        if (action < 0)
        {
            // The align holder is hidden when there is one; otherwise only the field is hidden.
            if (item.m_inputAlign != null) item.m_inputAlign.gameObject.SetActive(false);
            else if (field != null) field.SetActive(false);
            // An empty box gives Chip a zero-width rect and gives Show nothing to draw.
            row.Box = default;
        }

        /// One handle per line, routing presses on it to Press.
        row.Route = Input.Route(item, () => Press(row));
        return row;
    }

    static void Reset()
    {
        if (_capturing != null)
        {
            KeyBinds.Capture.Stop();
            _capturing = null;
        }
        CloseEditor();
        foreach (Row row in Rows) Input.Unroute(row.Route);
        Rows.Clear();
        GameRows.Clear();
        GameNames.Clear();
        Game.Clear();
        _window = null;
        _page = null;
        _builtCount = -1;
        _lateReported = false;
    }

    /// A press on a line: on the chip (or anywhere when the cursor is unknown) it reads a
    /// new key; on the name it opens the editor, and with the editor open it goes to
    /// whatever part of it it is on.
    static void Press(Row row)
    {
        // Headers take no presses. The frame check drops the same press that just ended a capture,
        // which would otherwise open a new one at once.
        if (row.Action < 0 || Time.frameCount == _doneFrame) return;
        Vector2? at = Cursor(row.Item.transform);
        Rect chip = Chip(row);
        // The name only counts when the cursor is known and the chip has width. A margin of a
        // quarter of the chip's height left of it still counts as the chip: with the chip starting
        // at x 10 and 4 high, the name ends at x 9.
        bool onName = at != null && chip.Width() > 0 && at.Value.x < chip.XMin() - chip.Height() * 0.25f;

        // With no known cursor, onName is false, so the press reads a key.
        if (!onName)
        {
            if (_editing != null && _editing != row) CloseEditor();
            Read(row);
            return;
        }

        // Opening the editor ends any key being read.
        if (_capturing != null) Stop(_capturing);
        if (_editing != row)
        {
            OpenEditor(row);
            return;
        }

        /// A press with the editor open goes to whatever part of it it is on.
        foreach ((Rect box, Action act) in EditHits)
            if (at!.Value.x >= box.XMin() && at.Value.x <= box.XMax() && at.Value.y >= box.YMin() && at.Value.y <= box.YMax())
            { act(); DrawEditor(); return; }
        // A press on the name that hits no box closes the editor.
        CloseEditor();
    }

    /// The page's own cursor, in the frame of the given transform.
    static Vector2? Cursor(Transform space)
    {
        CM_Cursor? cursor = _page == null || _page.WasCollected ? null : _page.m_cursor;
        if (cursor == null) return null;
        UnityEngine.Vector3 p = space.InverseTransformPoint(cursor.transform.position);
        return new Vector2(p.x, p.y);
    }

    /// Where the chip is, in the row's own frame; min and max are reordered so a flipped
    /// basis still gives a proper box.
    static Rect Chip(Row row)
    {
        SpriteRenderer? back = row.Box.Background;
        // A zero rect; callers treat zero width as no chip.
        if (back == null || back.WasCollected) return default;
        Bounds bound = back.bounds;
        Transform basis = row.Item.transform;
        UnityEngine.Vector3 min = basis.InverseTransformPoint(bound.min), max = basis.InverseTransformPoint(bound.max);
        return Rect.MinMaxRect(Math.Min(min.x, max.x), Math.Min(min.y, max.y), Math.Max(min.x, max.x), Math.Max(min.y, max.y));
    }

    static void Read(Row row)
    {
        // Only one line reads at a time; the previous one goes back to idle.
        if (_capturing != null && _capturing != row) Show(_capturing, false);
        _capturing = row;
        KeyBinds.BeginCapture();
        Show(row, true);
    }

    /// Steps the key capture for the line being read, and binds, clears or cancels.
    static void Capture()
    {
        Row row = _capturing!;
        // A hidden page or a lost line ends the capture unbound.
        if (row.Item == null || row.Item.WasCollected || !row.Item.gameObject.activeInHierarchy)
        {
            Stop(row);
            return;
        }
        switch (KeyBinds.StepCapture())
        {
            case KeyCapture.Result.Bound:
                // The chord is taken before Stop ends the capture.
                KeyBinds.Set(row.Action, KeyBinds.Capture.Chord);
                Stop(row);
                break;
            case KeyCapture.Result.Cleared:
                KeyBinds.Set(row.Action, KeyChord.None);
                Stop(row);
                break;
            case KeyCapture.Result.Cancelled:
                Stop(row);
                break;
        }
    }

    static void Stop(Row row)
    {
        KeyBinds.Capture.Stop();
        _capturing = null;
        // Marks this frame for Press to ignore.
        _doneFrame = Time.frameCount;
        if (row.Item != null && !row.Item.WasCollected) Show(row, false);
    }

    /// The line's key text and background, ours rather than the game's, with clashes marked.
    static void Show(Row row, bool reading)
    {
        KeyBox box = row.Box;
        if (box.Background != null && !box.Background.WasCollected)
            box.Background.color = reading ? box.Active : box.Idle;
        if (box.Text == null || box.Text.WasCollected) return;
        box.Text.richText = true;
        box.Text.color = reading ? MenuLook.Amber : MenuLook.Text;
        string key = KeyBinds.Display(KeyBinds.Book[row.Action].Effective);
        // A clash puts a warning mark before the key; while reading, the line shows the press
        // prompt instead.
        NativeUi.SetText(box.Text, reading ? UIKit.Mod("EvtaNix.ForgeCore").Text("keys.press")
            : Clashes(row.Action, null) > 0 ? $"<color=#{MenuLook.Hex(UIKitColors.Alert)}>!</color> {key}" : key);
    }

    static void OpenEditor(Row row)
    {
        // Only one editor is open at a time.
        CloseEditor();
        TextMeshPro? name = row.Item.m_title;
        SpriteRenderer? chip = row.Box.Background;
        // Without a title or a chip the editor stays closed and _editing stays null.
        if (name == null || chip == null) return;
        _editing = row;
        _editY = RowY(row);
        // Drawn one order above the line's top renderer so it covers the line.
        _editCanvas = new MenuCanvas(row.Item.transform, "ForgeUI.KeyOptions", chip, name,
            MenuCanvas.TopOrder(row.Item) + 1);
        // The title is emptied because the canvas draws the name. CloseEditor resets the shown
        // version, so the next Refresh writes it back.
        NativeUi.SetText(name, "");
        DrawEditor();
    }

    /// Where the line is, in the scroll window's own frame; a change away from this
    /// value is the page scrolling out from under the editor.
    static float RowY(Row row)
        => _window == null || _window.WasCollected ? 0
            : _window.transform.InverseTransformPoint(row.Item.transform.position).y;

    static void CloseEditor()
    {
        if (_editing == null) return;
        _editCanvas?.Destroy();
        _editCanvas = null;
        _editing = null;
        EditHits.Clear();
        /// The name and the other lines are written again on the next refresh.
        _shownVersion = -1;
    }

    /// The line's name, a choice per mode the action can run under, the mode's own
    /// amount (hold's, double's) cycled from its plate, and, when the action shares a
    /// button with the game, a toggle for pressing both.
    static void DrawEditor()
    {
        Row? row = _editing;
        MenuCanvas? canvas = _editCanvas;
        if (row == null || canvas == null || !canvas.Alive) return;
        int action = row.Action;
        KeyBindBook.Entry entry = KeyBinds.Book[action];
        UIKitMod ui = UIKit.Mod("EvtaNix.ForgeCore");

        /// The line's own collider, which is what the rows are laid out over.
        Rect box = MenuCanvas.BoxIn(row.Item.transform, row.Item.GetComponent<BoxCollider2D>()
            ?? row.Item.GetComponentInChildren<BoxCollider2D>(true), Rect.MinMaxRect(0, 0, 0, 0));
        Rect chip = Chip(row);
        // Sizes follow the line's height: at 50 high, the text size is 17 and the insets are 20.
        float height = box.Height(), mid = box.CenterY(), size = height * 0.34f;
        // A line with no height gets no editor content.
        if (height <= 0) return;
        float left = box.XMin() + height * 0.4f;
        // Stops short of the chip so the editor never covers the key.
        float right = (chip.Width() > 0 ? chip.XMin() : box.XMax()) - height * 0.4f;
        EditHits.Clear();
        canvas.Begin();
        /// The editing plate's own amber edge, so the line being edited reads as held.
        canvas.Rect(Rect.MinMaxRect(box.XMin() + 2f, box.YMin() + height * 0.16f,
                                    box.XMin() + 6f, box.YMax() - height * 0.16f), MenuLook.Amber, 0f);
        // The name takes 30% of the space between the insets.
        float nameWidth = (right - left) * 0.30f;
        canvas.Text(RichText.Plain(UIKit.Mod(row.Mod).Texts.Text(entry.NameKey)),
            left, mid, size, MenuLook.Line, HudAlign.Left, nameWidth, false, true);

        /// Written into boxes side by side, each its even share of what the chip leaves.
        List<KeyMode> modes = [];
        foreach (KeyMode mode in Modes)
            if (KeyModeSet.Allows(entry.Allowed, mode))
                modes.Add(mode);
        bool amount = KeyModeSet.Defers(entry.Mode) || entry.Mode == KeyMode.Double;
        bool shared = SharesGameButton(action);
        float gap = height * 0.4f;
        float start = left + nameWidth + gap;
        float boxH = height * 0.56f, boxY = mid - boxH / 2;
        float total = modes.Count + (amount ? 1 : 0) + (shared ? 2 : 0);
        // Each mode takes one share, the amount one and the shared toggle two, with one gap per
        // extra group. With 3 modes, an amount, no toggle, 400 wide and a gap of 20, that is (400
        // - 20) / 4 = 95 per share.
        float boxW = Math.Max(0, right - start - gap * ((amount ? 1 : 0) + (shared ? 1 : 0))) / Math.Max(1, total);
        if (modes.Count > 1)
        {
            List<string> labels = modes.ConvertAll(m => ModeWord(m));
            /// The same plate-and-edge control Choose writes its button options in;
            /// the clicks here go to the boxes themselves.
            UIChoice choice = new("", labels, () => modes.IndexOf(KeyBinds.Book[action].Mode),
                i => KeyBinds.SetMode(action, modes[i]));
            Rect whole = new(start, boxY, boxW * modes.Count, boxH);
            MenuControlLook.Plates(canvas, whole, choice, true, size * 0.9f);
            /// The plates stand a sixth of their height apart.
            float slot = whole.Width(), cell = (slot - boxH / 6f * (modes.Count - 1)) / modes.Count;
            for (int i = 0; i < modes.Count; i++)
            {
                // Each hit box keeps its own index.
                int pick = i;
                EditHits.Add((new Rect(start + i * (cell + boxH / 6f), boxY, cell, boxH), () => choice.SetValue(pick)));
            }
        }
        // With a single mode no choice is drawn, but its share is still passed over.
        start += boxW * modes.Count + gap;

        if (amount)
        {
            // Double shows its window; a deferred mode shows its hold time.
            float held = entry.Mode == KeyMode.Double ? KeyBinds.Book.WindowOf(action) : KeyBinds.Book.HoldOf(action);
            Rect amountBox = new(start, boxY, boxW, boxH);
            // Invariant format with up to two decimals: 0.25 shows "0.25", 1.5 shows "1.5".
            Plate(canvas, amountBox, ui.Text("keys.seconds", held.ToString("0.##", CultureInfo.InvariantCulture)), false, size * 0.9f);
            EditHits.Add((amountBox, () => {
                // The mode is read again at press time, not taken from when the editor was drawn.
                if (KeyBinds.Book[action].Mode == KeyMode.Double) KeyBinds.CycleWindow(action);
                else KeyBinds.CycleHold(action);
            }));
            start += boxW + gap;
        }
        if (shared)
        {
            Rect sharedBox = new(start, boxY, boxW * 2, boxH);
            Plate(canvas, sharedBox, ui.Text("keys.game.chip"), entry.WithGame, size * 0.9f);
            EditHits.Add((sharedBox, () => KeyBinds.ToggleWithGame(action)));
        }
        canvas.End();
    }

    /// A plate, either way it reads: the highlighted plate is lit in place.
    static void Plate(MenuCanvas canvas, Rect box, string text, bool on, float size)
    {
        // The corner radius is a fifth of the plate's height.
        float radius = box.Height() * 0.2f;
        canvas.Plate(box, radius, on ? MenuLook.Faded(MenuLook.Amber, 0.9f) : MenuLook.Bay);
        canvas.Frame(box, radius, on ? MenuLook.Amber : MenuLook.LineMid);
        canvas.Text(text, box.CenterX(), box.CenterY(), size, on ? MenuLook.Ink : MenuLook.Text,
            HudAlign.Centre, box.Width() - 6f, false, true);
    }

    /// <summary>
    /// The mode's name in lower case forms the text key.
    /// </summary>
    static string ModeWord(KeyMode mode) => UIKit.Mod("EvtaNix.ForgeCore").Text($"keys.mode.{mode.ToString().ToLowerInvariant()}");

    /// Whether one of the game's button actions uses the key this action uses, when the
    /// action can hand a lone press back to the game.
    static bool SharesGameButton(int action)
    {
        if (!KeyBinds.Book.CanHandBack(action)) return false;
        string key = KeyBinds.Book[action].Effective.Key;
        foreach ((string _, string button, bool isButton) in Game)
            if (isButton && string.Equals(button, key, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Buffers for the book's conflict calls, reused by every Clashes call.
    /// </summary>
    static readonly List<int> Others = [];
    static readonly List<string> GameHits = [];

    /// How many things this action's combination is already bound to, and the names of
    /// them when a list is asked for (the hint's count still needs no names).
    static int Clashes(int action, List<string>? names)
    {
        int count = KeyBinds.Book.Conflicts(action, Others) + KeyBinds.Book.GameConflicts(action, Game, GameHits);
        if (names == null) return count;
        foreach (int other in Others)
            names.Add(RichText.Plain(UIKit.Mod(KeyBinds.Book[other].Mod).Texts.Text(KeyBinds.Book[other].NameKey)));
        foreach (string game in GameHits) names.Add(RichText.Plain(game));
        return count;
    }

    /// A name the game prints: the one read off its own page when there is one, else its
    /// settings title for the action, else the identifier's own words.
    static string GameName(InputAction action, bool negative)
    {
        if (GameNames.TryGetValue((action, negative), out string? name)) return name;
        string identifier = action.ToString();
        try
        {
            string title = CellSettingGlobals.GetKeyBindingTitle(action, negative);
            // A title that only repeats the identifier counts as none.
            if (!string.IsNullOrWhiteSpace(title) && !string.Equals(title, identifier, StringComparison.OrdinalIgnoreCase)) return title;
        }
        catch (Exception e) { Plugin.Logger.ErrorOnce("ui-key-action-title-unread", $"The game has no settings title for its action {identifier}; its name is shown as words: {e.Message}"); }
        return KeyNames.Words(identifier);
    }

    /// What the line's tooltip reads: what the action clashes with, its tip, its mode's
    /// timing and how it shares a button with the game.
    static string Tooltip(UIKitMod ui, int action, Row row)
    {
        KeyBindBook.Entry entry = KeyBinds.Book[action];
        List<string> lines = [];
        List<string> clashes = [];
        if (Clashes(action, clashes) > 0) lines.Add(ui.Text("keys.conflict", string.Join(", ", clashes)));
        if (UIKit.Mod(row.Mod).Texts.TryText(entry.NameKey + ".tip", out string? tip)) lines.Add(RichText.Plain(tip));
        if (KeyModeSet.Defers(entry.Mode) || entry.Mode == KeyMode.Double)
        {
            float held = entry.Mode == KeyMode.Double ? KeyBinds.Book.WindowOf(action) : KeyBinds.Book.HoldOf(action);
            lines.Add(ui.Text("keys.detail", ModeWord(entry.Mode), ui.Text("keys.seconds", held.ToString("0.##", CultureInfo.InvariantCulture))));
        }
        if (SharesGameButton(action)) lines.Add(ui.Text(entry.WithGame ? "keys.game.hint.both"
            : entry.Mode == KeyMode.Hold ? "keys.game.hint.hold" : entry.Mode == KeyMode.Double ? "keys.game.hint.double"
            : "keys.game.hint.tap"));
        return string.Join(" ", lines);
    }

    /// Reads the game's bindings when asked (or when none are known yet) and writes every
    /// line's name, tooltip text and key again.
    static void Refresh(bool readGame)
    {
        // Versions are recorded first so the next update sees this as current.
        _shownVersion = KeyBinds.Book.Version;
        _shownLanguage = UITexts.Language;
        /// The names the game prints on its own page, cached per key until the next read.
        if (readGame || Game.Count == 0)
        {
            GameNames.Clear();
            foreach ((CM_SettingsItem item, CM_SettingKeyBindingField control) in GameRows)
            {
                // Lines the game has dropped or left unfilled are skipped.
                if (item.WasCollected || control.WasCollected || control.m_data == null || item.m_title == null) continue;
                // Keyed by action and direction, since a two-way axis has a line for each.
                GameNames[(control.m_data.action, control.m_isNegCompOfTwoAxisValue)] = item.m_title.text;
            }
            Game.Clear();
            foreach (GameKeys.Binding line in GameKeys.All())
                Game.Add((GameName(line.Action, line.Negative), line.Key.ToString(), line.Button));
        }

        UIKitMod ui = UIKit.Mod("EvtaNix.ForgeCore");
        // Opens the dim, smaller suffix; every use closes it with "</size></color>".
        string suffixAt = $"<color=#{MenuLook.Hex(MenuLook.Dim)}><size=75%>";
        foreach (Row row in Rows)
        {
            if (row.Item == null || row.Item.WasCollected || row.Item.m_title == null) continue;
            if (row.Action < 0)
            {
                /// A group header is its group's or mod's name in capitals; the first one
                /// is the UI kit's own, with the hint to edit beside it.
                string header = row.Mod.Length == 0
                    ? $"{ui.Text("keys.forge").ToUpperInvariant()}    {suffixAt}{ui.Text("keys.edit")}</size></color>"
                    : (row.Group.Length > 0 ? UIKit.Mod(row.Mod).Texts.Text(row.Group) : row.Mod).ToUpperInvariant();
                NativeUi.SetText(row.Item.m_title, header);
                continue;
            }
            KeyBindBook.Entry entry = KeyBinds.Book[row.Action];
            row.Tip = Tooltip(ui, row.Action, row);
            /// While it is being edited the parts of its line sit on their own boxes.
            if (row == _editing) DrawEditor();
            else
            {
                string name = RichText.Plain(UIKit.Mod(row.Mod).Texts.Text(entry.NameKey));
                // Press is the default and adds no suffix.
                if (entry.Mode != KeyMode.Press) name += $"   {suffixAt}{ModeWord(entry.Mode)}</size></color>";
                NativeUi.SetText(row.Item.m_title, name);
            }
            // A line being read keeps its press prompt.
            if (row != _capturing) Show(row, false);
        }
    }

    /// Each of the mods' lines has its own tooltip, made the first time it is hovered
    /// and shown while it is hovered and neither capturing nor being edited.
    static void Tooltips()
    {
        foreach (Row row in Rows)
        {
            if (row.Action < 0 || row.Item == null || row.Item.WasCollected) continue;
            // Capture and the editor both hide the tooltip.
            bool here = row.Item.m_isHovering && row != _capturing && row != _editing;
            if (row.Tooltip == null)
            {
                // One attempt per line; a failed one is not tried again.
                if (!here || row.TooltipTried || row.Tip.Length == 0) continue;
                row.TooltipTried = true;
                // The tooltip box starts three line heights below the line and is seven high, so
                // it spans three heights on each side of it.
                row.Tooltip = MenuItemTooltip.On(row.Item, box => new(box.XMin(), box.YMin() - box.Height() * 3f, box.Width(), box.Height() * 7f));
                if (row.Tooltip == null) continue;
            }
            // Called every frame, with the hover state deciding whether it shows.
            row.Tooltip.Show(row.Tip, here);
        }
    }

    sealed class Row
    {
        public CM_SettingsItem Item = null!;
        /// The chip's own drawing layers, the right-hand key field's, once copied; the
        /// field and its game behaviour are destroyed.
        public KeyBox Box;
        public RouteKey Route;
        /// This line's tooltip and the text it shows.
        public MenuItemTooltip? Tooltip;
        public bool TooltipTried;
        /// The action this line rebinds; below zero, a group header that shows no key.
        public int Action = -1;
        public string Group = "";
        public string Mod = "";
        public string Tip = "";
    }

    /// The pieces of the game's key field this mod's copy keeps: its text and its two
    /// background colours; the rest of the field is thrown away.
    struct KeyBox { internal TextMeshPro? Text; internal SpriteRenderer? Background; internal Color Active, Idle; }

    /// The page's lines, their builder and their page id.
    sealed class KeyRows : PageRows
    {
        internal override PageBuilder Builder => PageBuilder.KeyMapping;
        internal override eSettingsSubMenuId Page => eSettingsSubMenuId.KeyMapping;
        internal override string Owner => "the mods' key actions";
        internal override void Append(CM_ScrollWindow window, Il2CppSystem.Collections.Generic.List<iScrollWindowContent> content) => AddRows(window, content);
        /// <summary>
        /// Resetting the page resets every mod key.
        /// </summary>
        internal override void PageReset() => KeyBinds.ResetAll();
        internal override void Update() => KeyBindSettings.Update();
    }
}
