namespace ForgeUI;

using System;
using BepInEx;

internal static class Plugin
{
	internal const string Id = "EvtaNix.ForgeCore";

	// The log under this plugin's id.
	internal static readonly ForgeCore.ModLog Logger = ForgeCore.Log.For(Id);
	// Where a notice for the player goes; does nothing until set.
	internal static Action<string> Notice { get; set; } = _ => { };

	// The lobby buttons' shift, right/up in menu units.
	internal static float OffsetX { get; private set; }
	internal static float OffsetY { get; private set; }

	// The in-level HUD's shift, right/up in HUD units.
	internal static float HudOffsetX { get; private set; }
	internal static float HudOffsetY { get; private set; }

	// Binds a setting and hands its value to set, now and on each change; Offset turns a value that isn't finite
	// into 0, Strength into its default, clamped to 0..max.
	private static void Watch<T>(string section, string key, T value, string description, Action<T> set)
		=> set(ForgeCore.Settings.Bind(Id, section, key, value, description, set).Value);

	private static void Offset(string section, string key, float value, string description, Action<float> set)
		=> Watch(section, key, value, description, v =>
		{
			// All offset keys share one code, so only the first bad one is logged.
			if (!float.IsFinite(v)) { Error("ui-must-be-finite-using-0-instead",
				section + " / " + key + " must be finite; using 0 instead."); v = 0f; }
			set(v);
		});

	private static void Strength(string key, float value, string description, Action<float> set, float max)
		=> Watch("Screen", key, value, description,
			v => set(Math.Clamp(float.IsFinite(v) ? v : value, 0f, max)));

	// Logs an error once per code.
	internal static void Error(string code, string detail) => Logger.ErrorOnce(code, detail);

	internal static void Load()
	{
		Offset("Lobby", "ButtonOffsetX", 0f,
			"Moves every lobby button added by mods right (positive) or left, in menu units (about pixels at 1080p). Use it when another mod draws over them.", v => OffsetX = v);
		Offset("Lobby", "ButtonOffsetY", 0f,
			"Moves every lobby button added by mods up (positive) or down, in menu units (about pixels at 1080p).", v => OffsetY = v);
		Offset("Hud", "OffsetX", 0f,
			"Moves every in-level HUD element added by mods right (positive) or left, in HUD units (about pixels at 1080p).", v => HudOffsetX = v);
		Offset("Hud", "OffsetY", 0f,
			"Moves every in-level HUD element added by mods up (positive) or down, in HUD units (about pixels at 1080p).", v => HudOffsetY = v);
		Offset("Hud", "SafeMargin", 48f,
			"How far HUD elements that sit on a screen corner or edge stay from the screen edge, in HUD units (about pixels at 1080p). Raise it on a TV that crops the picture.", v => HudSafeMargin = Math.Max(0f, v));
		Language.Bind();
		ForgeCore.GameEvents.LevelEnded += GameHud.LevelEnded;
		ForgeCore.GameEvents.LevelEnded += LocalHits.LevelEnded;
		ForgeCore.GameEvents.LevelEnded += ScreenStack.LevelEnded;
		// Reloading a checkpoint clears the enemy health bars.
		ForgeCore.GameEvents.CheckpointReloaded += EnemyHealthBars.Clear;
		KeyBinds.Load(Paths.ConfigPath);
		Watch("Screen", "Visor", true, "Draws the helmet visor overlay some mods show (its frame, shade, cracks and heat glow). Turn it off for a clear screen.", v => VisorEnabled = v);
		Strength("VisorFrame", 0.13f, "Opacity of the visor's frame lines, 0 to 1.", v => VisorFrame = v, 1f);
		Strength("CracksMax", 0.30f, "Highest opacity of visor cracks, 0 to 1 (they keep clear of the middle of the screen).", v => CrackMax = v, 1f);
		Strength("HitFlashPeak", 0.35f, "Peak opacity of the hit-direction flash on the screen edge, 0 to 1.", v => HitFlashPeak = v, 1f);
		Strength("Glow", 1f, "Multiplies the soft glow round HUD pieces mods draw, 0 to 2; 0 turns it off.", v => Glow = v, 2f);
		Watch("Screen", "Fringe", true, "Draws a faint 1 px red and blue colour fringe on HUD pieces mods draw, like a display seen through a visor. Turn it off for clean edges.", v => Fringe = v);
		// The clamp to 0..2 and then the floor of 0.1 give 0.1..2 seconds. A stored 0 becomes 0.1.
		Strength("HitFlashSeconds", 0.30f, "How long a full hit-direction flash lasts, 0.1 to 2 seconds.", v => HitFlashSeconds = Math.Max(0.1f, v), 2f);
		// Installs the gear icon patches.
		PatchGroups.Ensure(PatchGroup.GearIcons);
		ConfirmDialogs.RegisterKeys();
	}

	// The screen settings, as last read from the config.
	internal static bool VisorEnabled { get; private set; } = true;
	internal static float VisorFrame { get; private set; } = 0.13f;
	internal static float CrackMax { get; private set; } = 0.30f;
	internal static float HitFlashPeak { get; private set; } = 0.35f;
	internal static float HitFlashSeconds { get; private set; } = 0.3f;
	// Glow scales the soft glow behind HUD pieces (0 off, up to 2); Fringe draws a faint colour fringe on their edges.
	internal static float Glow { get; private set; } = 1f;
	internal static bool Fringe { get; private set; } = true;
	// How far HUD elements on a screen corner or edge stay from it, in HUD units.
	internal static float HudSafeMargin { get; private set; } = 48f;
}
