using System;
using LevelAPI = GTFO.API.LevelAPI;
using SNet = SNetwork.SNet;
using SNet_Player = SNetwork.SNet_Player;
using SNet_PlayerSlotManager = SNetwork.SNet_PlayerSlotManager;

namespace ForgeCore;

/// <summary>
/// Drops into a single-player expedition from the main menu. It presses through the game's own
/// pages and opens a lobby as its host. It then selects the level, can fix its seeds and fill
/// other slots with bots, and asks the game to start.
/// </summary>
public static class SoloDrop
{
	/// <summary>A running drop's state.</summary>
	public static SoloDropState State { get; private set; }

	/// <summary>Why the last drop failed; empty otherwise.</summary>
	public static string Failure { get; private set; } = "";

	/// <summary>Starts a drop.</summary>
	/// <exception cref="InvalidOperationException">A drop is already running.</exception>
	/// <exception cref="ArgumentException">The level names no expedition.</exception>
	/// <exception cref="ArgumentOutOfRangeException">The bot count is outside 0 to 3.</exception>
	public static void Start(LevelId level, LevelSeeds? seeds = null, int bots = 0)
	{
		// Idle, InLevel and Failed are the only finished states; any other means a drop is under
		// way.
		if (State is not (SoloDropState.Idle or SoloDropState.InLevel or SoloDropState.Failed))
		{
			throw new InvalidOperationException("A solo drop is already running (" + State + ").");
		}

		if (!level.IsValid)
		{
			throw new ArgumentException("The level is not a valid expedition.", nameof(level));
		}

		if (bots is < 0 or > 3)
		{
			throw new ArgumentOutOfRangeException(nameof(bots), bots, "Bots fill 0 to 3 of the other slots.");
		}

		_level = level;
		_seeds = seeds;
		_bots = bots;
		Failure = "";
		// Each press flag guards a button pressed once per drop, so they are reset for a new one.
		_generationEntered = _readyPressed = _startPressed = _injectPressed = false;
		_botsWaitFrom = -1f;
		State = SoloDropState.Menu;
		// Removed before adding so that repeated starts never subscribe the handlers twice.
		LevelAPI.OnBuildStart -= VerifyBuilder;
		LevelAPI.OnBuildStart += VerifyBuilder;
		GTFO.API.EventAPI.OnGameStateChanged -= GameState;
		GTFO.API.EventAPI.OnGameStateChanged += GameState;
	}

	/// <summary>Cancels a running drop.</summary>
	public static void Cancel()
	{
		if (State is SoloDropState.Idle or SoloDropState.InLevel or SoloDropState.Failed)
		{
			return;
		}

		Unhook();
		State = SoloDropState.Idle;
	}

	/// <summary>Whether a level can be started, with the given number of bots.</summary>
	public static SoloDropRefusal Check(LevelId level, int bots = 0)
	{
		GameData.RundownDataBlock rundown = GameData.GameDataBlockBase<GameData.RundownDataBlock>.GetBlock(
			level.RundownId);
		if (rundown is null)
		{
			return SoloDropRefusal.RundownMissing;
		}

		if (!level.IsValid)
		{
			return SoloDropRefusal.LevelMissing;
		}

		var tier = level.Tier switch
			{
				1 => rundown.TierA, 2 => rundown.TierB, 3 => rundown.TierC, 4 => rundown.TierD, 5 => rundown.TierE,
				_ => null,
			};
		var expedition = tier is not null && level.Index < tier.Count ? tier[level.Index] : null;
		if (expedition is null || !expedition.Enabled || expedition.LevelLayoutData == 0)
		{
			return SoloDropRefusal.LevelMissing;
		}

		if (bots > 0 && expedition.IsSinglePlayer)
		{
			return SoloDropRefusal.NoBots;
		}

		return SoloDropRefusal.None;
	}

	static LevelId _level;
	static LevelSeeds? _seeds;
	static int _bots;
	static bool _injectPressed, _startPressed, _readyPressed, _generationEntered;
	const float BotsLimit = 30f, RequestLimit = 5f;

	/// <summary>Advances a running drop by one step.</summary>
	internal static void Tick()
	{
		// A requested drop waits only on game states and the request timeout, so the lobby checks
		// below no longer apply.
		if (State == SoloDropState.Requested)
		{
			CheckRequest();
			return;
		}

		if (State is SoloDropState.Idle or SoloDropState.InLevel or SoloDropState.Failed)
		{
			return;
		}

		try
		{
			if (SNetwork.SNet.IsInLobby)
			{
				// In the Lobby state the hub may not yet have made this player master; from Select
				// on, host authority is required.
				if (State != SoloDropState.Lobby && !SNetwork.SNet.IsMaster)
				{
					throw new InvalidOperationException("Solo host authority was lost.");
				}

				var others = SNetwork.SNet.LobbyPlayers;
				if (others is not null)
				{
					for (int i = 0; i < others.Count; i++)
					{
						if (others[i] != null && !others[i].IsLocal && !others[i].IsBot)
						{
							throw new InvalidOperationException("Another human entered the lobby.");
						}
					}
				}
			}

			switch (State)
			{
				case SoloDropState.Menu:
					Menu();
					break;

				case SoloDropState.Lobby:
					if (GameStateManager.CurrentStateName == global::eGameStateName.Lobby && SNetwork.SNet.IsInLobby)
					{
						if (SNetwork.SNet.IsMaster)
						{
							// Slots are arranged only once the local player holds a slot.
							if (SNetwork.SNet.LocalPlayer?.IsInSlot != true)
							{
								break;
							}

							if (!ArrangeSlots(false))
							{
								break;
							}

							// The expedition is selected as master before the loadout page opens,
							// so the page shows the requested level.
							global::RundownManager.MasterSelectActiveExpedition(
								global::eRundownKey.Progression, (global::eRundownTier)_level.Tier, _level.Index,
								global::RundownManager.GetLocalRundownKey(_level.RundownId), _level.RundownId);
							GuiManager.MainMenuLayer.ChangePage(global::eCM_MenuPage.Squad_select, false);
							State = SoloDropState.Select;
						}
					}

					break;

				case SoloDropState.Select:
					if (ArrangeSlots(false) && ActiveMatches())
					{
						CellMenu.CM_PageLoadout loadout = CellMenu.CM_PageLoadout.Current;
						if (loadout != null && GuiManager.MainMenuLayer.m_currentPageEnum == global::eCM_MenuPage.Squad_select)
						{
							ApplySeeds();
							State = SoloDropState.Ready;
						}
					}

					break;

				case SoloDropState.Ready:
					if (!ActiveMatches())
					{
						throw new InvalidOperationException("The selected expedition changed before the drop.");
					}

					if (GameStateManager.CurrentStateName != global::eGameStateName.Lobby)
					{
						throw new InvalidOperationException("The game left the lobby before the drop request.");
					}

					if (!ArrangeSlots(true))
					{
						break;
					}

					CellMenu.CM_PageLoadout page = CellMenu.CM_PageLoadout.Current;
					// Once ready, the drop waits until everyone, bots included, is ready too.
					if (page == null || GameStateManager.IsReady && !GameStateManager.IsEveryoneReady(false))
					{
						break;
					}

					if (!GameStateManager.IsReady)
					{
						// Ready is pressed once; a press the game ignores is not repeated.
						if (!_readyPressed && page.m_readyButton?.m_collider?.enabled == true)
						{
							_readyPressed = true;
							page.OnReadyButtonClicked();
						}
					}
					else if (page.m_dropButton is not null && page.m_dropButton.m_collider?.enabled == true)
					{
						// Seeds are checked again right before the press, since the game may have
						// replaced them since selection.
						VerifySeeds();
						if (BotsSettled())
						{
							// The press asks the game; only a transition it then makes counts.
							State = SoloDropState.Requested;
							_requestedAt = UnityEngine.Time.realtimeSinceStartup;
							page.EXT_StartExpedition();
						}
					}

					break;
			}
		}
		catch (Exception e)
		{
			Fail(e.Message, e.ToString());
		}
	}

	/// <summary>When the wait for the lobby's bots to get their agents began; -1 before.</summary>
	static float _botsWaitFrom;

	static bool BotsSettled()
	{
		float now = UnityEngine.Time.realtimeSinceStartup;

		var manager = Player.PlayerManager.Current;
		bool settled = manager != null;
		var players = SNetwork.SNet.LobbyPlayers;
		if (settled && players is not null)
		{
			for (int i = 0; i < players.Count; i++)
			{
				if (players[i] != null && players[i].IsBot && !players[i].HasPlayerAgent)
				{
					settled = false;
				}
			}
		}

		if (settled)
		{
			// Clears the manager's missing-player timer once bots hold agents, apparently so the
			// drop is not refused for a player counted missing.
			manager.m_playerMissingTime = -1f;
			return true;
		}

		// The wait starts at the first unsettled check and fails after BotsLimit seconds, 30.
		if (_botsWaitFrom < 0f)
		{
			_botsWaitFrom = now;
		}
		else if (now - _botsWaitFrom > BotsLimit)
		{
			throw new InvalidOperationException("The lobby's bots did not settle in " + BotsLimit +
				" s, the game would refuse the drop: " + Lobby() + ".");
		}

		return false;
	}

	/// <summary>When the game was asked for the drop.</summary>
	static float _requestedAt;

	/// <summary>Fails a drop the game was asked for but did not start. This applies when it is
	/// still in the lobby, without generating, after the request limit.</summary>
	static void CheckRequest()
	{
		// Only a drop that never left the lobby states fails here; once generation began, the
		// state handler decides.
		if (!_generationEntered && GameStateManager.CurrentStateName == global::eGameStateName.Lobby &&
			UnityEngine.Time.realtimeSinceStartup - _requestedAt > RequestLimit)
		{
			Fail("The game was asked for the drop and stayed in the lobby for " + RequestLimit + " s: " +
				Lobby() + ".");
		}
	}

	static string Lobby()
	{
		string text = "host " + SNetwork.SNet.IsMaster + ", in lobby";
		var players = SNetwork.SNet.LobbyPlayers;
		if (players is not null)
		{
			for (int i = 0; i < players.Count; i++)
			{
				if (players[i] != null)
				{
					text += " " + players[i].NickName +
						(players[i].IsBot ? " (bot, agent " + players[i].HasPlayerAgent + ")" : "");
				}
			}
		}

		return text;
	}

	/// <summary>Presses through the intro and the start page to the rundown page. From there,
	/// outside any lobby, it names the rundown and opens the session hub.</summary>
	static void Menu ()
	{
		if (SNetwork.SNet.IsInLobby || SNetwork.SNet.LocalPlayer?.IsInSessionHub == true)
		{
			throw new InvalidOperationException("A lobby or session already exists; the drop cannot take it over.");
		}

		var menu = GuiManager.MainMenuLayer;
		CellMenu.CM_PageIntro intro = menu?.PageIntro;
		// Inject is pressed once, only after the intro's startup, shared and enemy content and the
		// rundown progression have loaded.
		if (!_injectPressed && intro != null &&
			menu.m_currentPageEnum == global::eCM_MenuPage.Startup_Intro && intro.m_step == CellMenu.CM_IntroStep.Startup &&
			intro.m_startupLoaded && intro.m_sharedLoaded && intro.m_enemiesLoaded &&
			global::RundownManager.RundownProgressionReady)
		{
			_injectPressed = true;
			intro.EXT_PressInject(0);
		}

		if (menu is not null && menu.m_currentPageEnum == global::eCM_MenuPage.Startup_Title && menu.PageStart.m_ready &&
			!_startPressed)
		{
			_startPressed = true;
			menu.PageStart.EXT_PressStart();
		}

		// Waits until the menu has passed the intro and title and no lobby exists before choosing
		// a page.
		if (menu is null || global::RundownManager.Current == null || !global::RundownManager.RundownProgressionReady ||
			menu.m_currentPageEnum is global::eCM_MenuPage.None or global::eCM_MenuPage.Startup_Intro or global::eCM_MenuPage.Startup_Title ||
			GameStateManager.CurrentStateName != global::eGameStateName.NoLobby)
		{
			return;
		}

		if (menu.m_currentPageEnum is not (global::eCM_MenuPage.Rundown or global::eCM_MenuPage.Rundown_New))
		{
			menu.ChangePage(global::eCM_MenuPage.Rundown_New, false);
			return;
		}

		// With the local override on, the rundown set below would not be the one the game loads.
		if (Globals.Global.UseLocalRundownOverride)
		{
			throw new InvalidOperationException("The local rundown override is on; the active rundown cannot be selected.");
		}

		RequireExpedition();
		Globals.Global.RundownIdToLoad = _level.RundownId;
		// The state changes before the hub is created, so the next tick treats the new lobby as
		// this drop's own.
		State = SoloDropState.Lobby;
		SNetwork.SNet.SessionHub.CreateHub(SNetwork.LobbyType.PublicLobby, true, SNetwork.SNet_SessionHub.eSessionType.Player);
	}

	static void VerifyBuilder()
	{
		if (State != SoloDropState.Requested || _seeds is not { } seeds)
		{
			return;
		}

		// Runs at build start, when the builder holds the seeds it will generate with; a mismatch
		// fails the drop but does not stop the build.
		if ((int)LevelGeneration.Builder.BuildSeed != seeds.BuildSeed ||
			LevelGeneration.Builder.HostIDSeedRandom?.Seed != seeds.HostIdSeed ||
			LevelGeneration.Builder.SessionSeedRandom?.Seed != seeds.SessionSeed)
		{
			Fail("The builder generates with other seeds than requested: build " + LevelGeneration.Builder.BuildSeed +
				", host " + LevelGeneration.Builder.HostIDSeedRandom?.Seed + ", session " +
				LevelGeneration.Builder.SessionSeedRandom?.Seed + ".");
		}
	}

	/// <summary>A requested drop counts as generating once the game leaves its lobby states. A
	/// return to them afterwards fails the drop. Reaching the level ends the drop.</summary>
	static void GameState(global::eGameStateName previous, global::eGameStateName next)
	{
		if (State != SoloDropState.Requested)
		{
			return;
		}

		// Any state other than NoLobby and Lobby counts as generation; coming back to either
		// afterwards fails the drop.
		if (next is not (global::eGameStateName.NoLobby or global::eGameStateName.Lobby))
		{
			_generationEntered = true;
		}
		else if (_generationEntered)
		{
			Fail("The drop returned to " + next + "; it is not retried.");
		}

		if (next == global::eGameStateName.InLevel)
		{
			State = SoloDropState.InLevel;
			Unhook();
		}
	}

	/// <summary>Sets the permission of every other slot. The first <c>_bots</c> of them become
	/// Mimic and the rest become Client.</summary>
	/// <returns>Whether the lobby holds only the local player, and, once bots should have joined,
	/// whether every bot has joined with an agent and a backpack.</returns>
	static bool ArrangeSlots(bool botsJoined)
	{
		int others = 0;
		bool localSeen = false, agents = true;
		int joined = 0;
		bool strayBot = false;
		for (int i = 0; i < SNet.Slots.PlayerSlots.Length; i++)
		{
			SNet_Player occupant = SNet.Slots.GetPlayerInSlot(i);
			if (occupant?.IsLocal == true)
			{
				localSeen = true;
				continue;
			}

			if (occupant != null && !occupant.IsBot)
			{
				throw new InvalidOperationException("Another human occupies a player slot.");
			}

			// The first _bots non-local slots, in slot order, become bot slots whether or not they
			// are occupied; the count rises only for non-local slots.
			bool forBot = others++ < _bots;
			var permission = forBot ? SNet_PlayerSlotManager.SlotPermission.Mimic : SNet_PlayerSlotManager.SlotPermission.Client;
			if (SNet.Slots.GetSlotPermission(i) != permission)
			{
				SNet.Slots.SetSlotPermission(i, permission);
				// Read back because the setter may refuse the change without saying so.
				if (SNet.Slots.GetSlotPermission(i) != permission)
				{
					throw new InvalidOperationException("Slot " + i + " did not become " + permission + ".");
				}
			}

			if (occupant == null)
			{
				continue;
			}

			if (!forBot)
			{
				strayBot = true;
				continue;
			}

			joined++;
			agents &= occupant.IsInSlot && occupant.HasPlayerAgent &&
				Player.PlayerBackpackManager.GetBackpack(occupant) is not null;
		}

		var players = SNet.LobbyPlayers;

		// The lobby list must hold only the local player; bots sit in slots but not in that list.
		return !strayBot && players is not null && players.Count == 1 && players[0]?.IsLocal == true &&
			localSeen && (!botsJoined || (joined == _bots && agents));
	}

	static void RequireExpedition ()
	{
		var refusal = Check(_level, _bots);
		if (refusal != SoloDropRefusal.None)
		{
			throw new InvalidOperationException("Expedition " + _level.Coordinate + " cannot start: " + refusal + ".");
		}
	}

	static bool ActiveMatches()
	{
		var active = global::RundownManager.GetActiveExpeditionData();

		// Each part must match: the rundown to load, the progression key, the tier, the index, and
		// a loaded expedition.
		return Globals.Global.RundownIdToLoad == _level.RundownId &&
			active.rundownType == global::eRundownKey.Progression &&
			global::RundownManager.ActiveRundownKey == global::RundownManager.GetLocalRundownKey(_level.RundownId) &&
			(int)active.tier == _level.Tier && active.expeditionIndex == _level.Index &&
			global::RundownManager.ActiveExpedition is not null;
	}

	/// <summary>Replaces the active expedition's seeds, only when the drop names them, through
	/// the game's own expedition setter. It then sets the build seed and checks what the game
	/// reads back.</summary>
	static void ApplySeeds()
	{
		if (_seeds is not { } seeds)
		{
			return;
		}

		var active = global::RundownManager.GetActiveExpeditionData();
		// The fetched data is a copy to change, so the seeds take effect only through the setter
		// below.
		active.hostIDSeed = seeds.HostIdSeed;
		active.sessionSeed = seeds.SessionSeed;
		if (!global::RundownManager.Current.TrySetActiveExpedition(active))
		{
			throw new InvalidOperationException("The game's expedition setter rejected the seeds.");
		}

		// The build seed is set on the active expedition directly, after the setter, which does
		// not carry it.
		global::RundownManager.ActiveExpedition.Seeds.BuildSeed = seeds.BuildSeed;
		VerifySeeds();
	}

	/// <summary>Asserts the requested expedition and, where seeds were requested, its
	/// seeds.</summary>
	static void VerifySeeds()
	{
		if (!ActiveMatches())
		{
			throw new InvalidOperationException("The active expedition is not the requested one.");
		}

		if (_seeds is not { } seeds)
		{
			return;
		}

		var active = global::RundownManager.GetActiveExpeditionData();
		var expedition = global::RundownManager.ActiveExpedition;
		expedition.GetSeeds(out int host, out int session);
		if (active.hostIDSeed != seeds.HostIdSeed || active.sessionSeed != seeds.SessionSeed ||
			host != seeds.HostIdSeed || session != seeds.SessionSeed ||
			expedition.Seeds.BuildSeed != seeds.BuildSeed)
		{
			throw new InvalidOperationException("The game read the seeds back differently: build " + expedition.Seeds.BuildSeed +
				", host " + host + ", session " + session + ".");
		}
	}

	static void Fail(string reason, string detail = null)
	{
		// Only the first failure is kept and logged; later ones during the same drop are dropped.
		if (State == SoloDropState.Failed)
		{
			return;
		}

		Failure = reason;
		State = SoloDropState.Failed;
		Unhook();
		Plugin.Logger.Error("core-solo-drop-failed", "Solo drop of " + _level.Coordinate + " failed: " + (detail ?? reason));
	}

	static void Unhook()
	{
		LevelAPI.OnBuildStart -= VerifyBuilder;
		GTFO.API.EventAPI.OnGameStateChanged -= GameState;
	}
}
