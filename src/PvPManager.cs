/*
 * Singleton that runs the PvP flows by sending server requests and reacting in their callbacks.
 * These flows cover syncing the board and leaderboard before opening the PvP menu, matchmaking,
 * fetching history, and loading replays that are checked against a local solve. Registering an
 * attack returns fights that are solved locally and reported back before the arena launches. Each
 * request pushes a loading popup into the shared _loadingPopUp field, which its callback closes.
 * _menuCallback is shared by the opponent and history requests and is only invoked, with null, on
 * failure. _currentFight and _currentFightResult carry state from the callbacks to LaunchFight and
 * InitiateEndOfArenaFight, so those must run after a successful callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

/// <summary>
/// This class is in charge of managing data related to the PvP menus and game mode.
/// </summary>
public class PvPManager
{
	private LoadingPopUp _loadingPopUp;
	private CallbackInvoker.EventCallback _menuCallback;
	private PvPFightModel _currentFight;
	private FightEntity _currentFightResult;

	/// <summary>
	/// Set by OpenPvPHomeMenu, then read and reset by PvPSyncCallback to choose how the PvP menu is
	/// reached.
	/// </summary>
	private bool _popMenuToHome;
	private bool _switchBackFromArena;

	/// <summary>
	/// Starts true; WatchReplay can clear it, which skips comparing the server outcome with the
	/// local solve, and a replay that reaches the arena sets it back to true.
	/// </summary>
	private bool _controlReplays = true;

	public List<PlayerMonster> AttackTeam;
	
	public List<RankedPlayer> LeaderBoard;
	
	public List<PvpFighter> Opponents;
	
	public List<PvpHistoric> PvPHistory;
	
	public PvpFighter SelectedOpponent;
	
	public DateTime LastTimeRewarded;

	public bool PvPSyncFailed;

	public int LeagueIndex;

	/// <summary>
	/// Defaults to -1; both this and LeagueIndex take the server league level on each successful
	/// sync.
	/// </summary>
	public int NewLeagueIndex = -1;

	public int PendingRewardLevel = -1;

	public bool ConfigPrefightMenuForAttack = true;

	#region Singleton
	private static PvPManager _instance = new PvPManager();

	private PvPManager()
		: base()
	{
	}

	public static PvPManager Instance
	{
		get
		{
			return _instance;
		}
	}
	#endregion

	#region PVP HOME SCENE FUNCTIONS
	/// <summary>
	/// This function will open the PvP menu.
	/// </summary>
	public void OpenPvPHomeMenu(bool openFromTeamMenu = false, bool switchBackFromArena = false)
	{
		_popMenuToHome = openFromTeamMenu;

		_switchBackFromArena = switchBackFromArena;

		// When opened neither from the team menu nor from the arena, and the FirstTimePvP tutorial
		// has not been played, the menu opens at once without a server sync.
		if (!_popMenuToHome && !_switchBackFromArena && !TutorialManager.Instance.IsFirstTimeTutoPlayed("FirstTimePvP"))
		{
			MenuManager.Instance.GotoMenu("PvPMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
		}
		else
		{
			_loadingPopUp = (PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp).Configure("pvp_loading");

			// The sync is sent 0.6 seconds after the loading popup is pushed, through a DOTween
			// delayed call.
			DOVirtual.DelayedCall(0.6f, () =>
			{
				GameServerManager.Instance.SyncPvp(PvPSyncCallback);
			});
		}
	}
	private void PvPSyncCallback(object response, RequestResultType status, string error)
	{
		PvpBoard result = (PvpBoard) response;

		// A success status with a null board is handled as a failure, setting PvPSyncFailed, which
		// makes GetOpponents refuse to matchmake.
		if (status == RequestResultType.Success && result != null)
		{
			PvPSyncFailed = false;

			if (ProgressionManager.Instance.PlayerData.PlayerPVPProfile == null)
			{
				ProgressionManager.Instance.PlayerData.PlayerPVPProfile = new RankedPlayer();
			}

			ProgressionManager.Instance.PlayerData.PlayerPVPProfile.Score = result.Score;
			ProgressionManager.Instance.PlayerData.PlayerPVPProfile.Rank = result.GlobalRank;
			ProgressionManager.Instance.PlayerData.DateOfNextReward = result.NextGlobalTimeRewarding;

			LastTimeRewarded = result.LastTimeReward;

			PendingRewardLevel = result.PendingRewardLevel;

			LeagueIndex = NewLeagueIndex = result.LeagueLevel;

			long myId = UpdateManager.GetLocalRegistry().Session.DataBaseId;

			if (LeaderBoard != null)
			{
				LeaderBoard.Clear();
			}
			else
			{
				LeaderBoard = new List<RankedPlayer>();
			}

			// The leaderboard stays empty unless the top board has entries; the surrounding board
			// is merged only after it.
			if (result.TopLeaderBoard != null && result.TopLeaderBoard.Count > 0)
			{
				foreach (RankedPlayer rp in result.TopLeaderBoard)
				{
					LeaderBoard.Add(rp);
				}

				if (result.SurroundingLeaderBoard != null && result.SurroundingLeaderBoard.Count > 0)
				{
					// A null entry marks a gap between the top board and the player's surrounding
					// ranks; for example, a surrounding board starting at rank 12 gets a null
					// before it, while one starting at rank 3 does not.
					if (result.SurroundingLeaderBoard[0].Rank > 4)
					{
						LeaderBoard.Add(null);
					}

					foreach (RankedPlayer rp in result.SurroundingLeaderBoard)
					{
						// Players ranked below 4 are skipped, and a player already present by
						// PlayerId is not added again.
						if (rp.Rank < 4)
						{
							continue;
						}

						if (LeaderBoard.Find(O => O != null && O.PlayerId == rp.PlayerId) == null)
						{
							LeaderBoard.Add(rp);
						}
					}
				}
			}

			ProgressionManager.Instance.SaveProgressionToDisk(false);
		}
		else
		{
			PvPSyncFailed = true;
		}

		if (_loadingPopUp != null)
		{
			_loadingPopUp.Close();
		}

		// Navigation runs whether or not the sync succeeded, and both flags are then cleared for
		// the next call.
		if (_popMenuToHome)
		{
			MenuManager.Instance.PopMenu();
		}
		else if (_switchBackFromArena)
		{
			MenuManager.Instance.ReturnToMenuScene("PvPMenu");
		}
		else
		{
			MenuManager.Instance.GotoMenu("PvPMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
		}

		_popMenuToHome = false;

		_switchBackFromArena = false;
	}

	/// <summary>
	/// This function will watch a PvP replay.
	/// </summary>
	public void WatchReplay(PvpHistoric _pvpReplayData, bool verifyResult = true)
	{
		// Once false, the flag stays false until a replay passes into the arena, so a failed fetch
		// with verifyResult false leaves checking off for the next replay too.
		_controlReplays &= verifyResult;

		_loadingPopUp = (PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp).Configure("pvp_loading");

		GameServerManager.Instance.GetFightData(_pvpReplayData.PvpGameId, FightDataCallback);
	}

	void FightDataCallback(object response, RequestResultType status, string error)
	{
		// Cleared first so a failed request leaves no result from an earlier fight.
		_currentFightResult = null;

		if (_loadingPopUp != null)
		{
			_loadingPopUp.Close();
		}

		FightEntity result = (FightEntity) response;

		if (status == RequestResultType.Success && result != null)
		{
			_currentFightResult = result;

			var data = UpdateManager.GetLocalRegistry();
			long myId = data.Session.DataBaseId;

			// translate fight to model
			PvPFightModel model = new PvPFightModel();
			model.playerTeam = new PlayerMonster[3, 3];
			model.opponentTeam = new PlayerMonster[3, 3];

			model.seedA = (uint) result.FightData.Seeds[0];
			model.seedB = (uint) result.FightData.Seeds[1];

			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					// The server team is a flat list read row by row; index i * 3 + j puts element
					// 5 at [1, 2].
					model.playerTeam[i, j] = result.FightData.Attacker.Team[i * 3 + j];
					model.opponentTeam[i, j] = result.FightData.Defender.Team[i * 3 + j];
				}
			}

			// Reverse is called only when the local player was not the attacker.
			if (result.AttackerId != myId)
			{
				model.Reverse();
			}

			// resolve the fight
			PvPFightSolver solver = new PvPFightSolver(model);
			bool solved = solver.SolveFight();

			// True when the local player won: status 0 means the attacker won and 1 the defender,
			// so a defender with status 1 gets true.
			var outcome = (result.Status == (result.AttackerId == myId ? 0 : 1));

			// check if result is OK
			if (!_controlReplays || (outcome == solved))
			{
				// Reached when WatchReplay turned checking off or the local solve agrees with the
				// server outcome; the flag is reset so the next replay is checked again.
				_controlReplays = true;

				// pass the model
				ArenaScript.Instance.PvPModel = model;
				// Marks the arena run as a replay, whereas LaunchFight sets this to false.
				ArenaScript.IsrunningAReplay = true;

				// set up for transition
				UIComponentManager.Instance.AlphaFading.FadeFromTo(new Color(0.0f, 0.0f, 0.0f, 0.0f), new Color(0.0f, 0.0f, 0.0f, 1.1f), 0.4f, FinishedFadeInBeforeReplay);
			}
			else
			{
				ReplayNotAvailableUX();
			}
		}
		else
		{
			ReplayNotAvailableUX();
		}
	}

	void FinishedFadeInBeforeReplay()
	{
		MazeScript maze = UIComponentManager.Instance.MazeScript;

		if (maze != null)
		{
			maze.AttractModeController.StopAnimation();
			maze.CleanUpMaze();
		}

		// Win is reported as true when Status is 0, meaning the attacker won, whichever side the
		// local player was on.
		AnalyticsManager.Instance.TrackDesign("PlayPvPFight", new string[] {"Win", _currentFightResult.Status != 0 ? "false" : "true"});

		MenuManager.Instance.SwitchToContext("Arena");
	}

	void ReplayNotAvailableUX()
	{
		PopUpManager.Instance.ShowMessage("pvp_replayunavailablepopup_title",
			"pvp_replayunavailablepopup_body",
			"ok_button", -1.0f, PopUpManager.EPopUpAnimation.ScaleUp);
	}
	#endregion

	#region PVP MENU FUNCTIONS
	/// <summary>
	/// This function will fetch the PvP opponents.
	/// </summary>
	public void GetOpponents(CallbackInvoker.EventCallback menuCallback)
	{
		// After a failed sync no matchmaking request is sent, and the caller gets null at once.
		if (PvPSyncFailed)
		{
			PopUpManager.Instance.ShowMessage("pvp_didntfindopponents_title",
				"pvp_didntfindopponents_body",
				"ok_button", -1.0f, PopUpManager.EPopUpAnimation.ScaleUp);

			menuCallback(null);
		}
		else
		{
			_menuCallback = menuCallback;

			_loadingPopUp = (PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp).Configure("pvp_loading");

			DOVirtual.DelayedCall(0.6f, () =>
			{
				GameServerManager.Instance.Matchmake(MatchmakeDataCallback);
			});
		}
	}

	void MatchmakeDataCallback(object response, RequestResultType status, string error)
	{
		if (_loadingPopUp != null)
		{
			_loadingPopUp.Close();
		}

		Opponents = (List<PvpFighter>) response;

		// An error or null list and an empty list show different messages, and both give the menu
		// callback null; only a non-empty list pushes the opponents menu.
		if (status == RequestResultType.Error || Opponents == null)
		{
			PopUpManager.Instance.ShowMessage("redeemcode_notconnected_title",
				"redeemcode_notconnected_body",
				"ok_button", -1.0f, PopUpManager.EPopUpAnimation.ScaleUp);

			if (_menuCallback != null)
			{
				_menuCallback(null);
			}
		}
		else if (Opponents.Count == 0)
		{
			PopUpManager.Instance.ShowMessage("pvp_didntfindopponents_title",
				"pvp_didntfindopponents_body",
				"ok_button", -1.0f, PopUpManager.EPopUpAnimation.ScaleUp);

			if (_menuCallback != null)
			{
				_menuCallback(null);
			}
		}
		else
		{
			MenuManager.Instance.PushMenu("PvPOpponentsMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
		}
	}

	/// <summary>
	/// This function will register an attack against the selected opponent.
	/// </summary>
	public void ConfigFight()
	{
		_loadingPopUp = (PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp).Configure("pvp_loading");

		AttackData data = new AttackData();
		// SelectedOpponent and AttackTeam must be set before this call.
		data.OpponentId = SelectedOpponent.PlayerId;
		data.AttackTeam = new TeamData();
		data.AttackTeam.Composition = AttackTeam;
		data.AttackTeam.ComputeTeamStrength();

		GameServerManager.Instance.RegisterAttack(data, FightRegistrationCallback);
	}

	void FightRegistrationCallback(object response, RequestResultType status, string error)
	{
		// The fade starts before the status is checked; on failure ErrorUXOnCriticalRequest stops
		// and resets it.
		UIComponentManager.Instance.AlphaFading.FadeFromTo(new Color(0.0f, 0.0f, 0.0f, 0.0f), new Color(0.0f, 0.0f, 0.0f, 1.1f), 0.2f, null);

		List<FightToValidate> result = (List<FightToValidate>) response;

		_currentFight = null;

		if (status == RequestResultType.Success && result != null)
		{
			List<FightValidationResult> solved = new List<FightValidationResult>();

			for (int k = 0; k < result.Count; ++k)
			{
				FightToValidate fight = result[k];

				// translate fight to model
				PvPFightModel model = new PvPFightModel();
				model.playerTeam = new PlayerMonster[3, 3];
				model.opponentTeam = new PlayerMonster[3, 3];

				model.seedA = (uint) fight.Data.Seeds[0];
				model.seedB = (uint) fight.Data.Seeds[1];

				for (int i = 0; i < 3; i++)
				{
					for (int j = 0; j < 3; j++)
					{
						model.playerTeam[i, j] = fight.Data.Attacker.Team[i * 3 + j];
						model.opponentTeam[i, j] = fight.Data.Defender.Team[i * 3 + j];
					}
				}

				// Only the first returned fight becomes the model launched in the arena, though
				// every fight is still solved and reported.
				if (k == 0)
				{
					_currentFight = model;
				}

				// resolve the fight
				PvPFightSolver solver = new PvPFightSolver(model);
				bool fightspeak = solver.SolveFight();

				solved.Add(
					new FightValidationResult(
						fight.FightId,
						// 0 = attacker (player) won
						// 1 = defender (opponent) - player lost 
						fightspeak ? 0 : 1,
						fight.Data.Attacker.PlayerId,
						fight.Data.Defender.PlayerId));
			}

			// The locally solved results go back to the server, and FightSolvingCallback handles
			// its FightEntity reply.
			GameServerManager.Instance.ResolveFight(solved, FightSolvingCallback);
		}
		else
		{
			ErrorUXOnCriticalRequest();
		}
	}

	public void InitiateEndOfArenaFight()
	{
		var config = UpdateManager.GetLocalRegistry();
		long myId = config.Session.DataBaseId;

		// Needs _currentFightResult from FightDataCallback or FightSolvingCallback; the earned
		// stars come from the delta of whichever side the local player was on.
		var outcome = (_currentFightResult.Status == (_currentFightResult.AttackerId == myId ? 0 : 1));

		int earnedStars = (_currentFightResult.AttackerId != myId) ? _currentFightResult.DeltaDefenderPoints : _currentFightResult.DeltaAttackerPoints;

		ArenaScript.Instance.AnimateEndOfArena(outcome, earnedStars);
	}

	void FightSolvingCallback(object response, RequestResultType status, string error)
	{
		_currentFightResult = null;
		FightEntity result = (FightEntity) response;

		if (status == RequestResultType.Success && result != null)
		{
			_currentFightResult = result;

			LaunchFight();
		}
		else
		{
			ErrorUXOnCriticalRequest();
		}
	}

	public void LaunchFight()
	{
		// Relies on the loading popup pushed by ConfigFight still being held in _loadingPopUp.
		_loadingPopUp.Close();

		MazeScript maze = UIComponentManager.Instance.MazeScript;

		if (maze != null)
		{
			maze.AttractModeController.StopAnimation();
			maze.CleanUpMaze();
		}

		// The fight cost is removed only here, after the server has resolved the fight.
		ProgressionManager.Instance.PlayerProgression.RemoveFightToken(GlobalGameConfigManager.Instance.GameConfig.PvPFightCost);

		// Report to GA out of fight tokens
		if (ProgressionManager.Instance.PlayerProgression.CurrentFightTokens == 0)
		{
			AnalyticsManager.Instance.TrackDesign("OutOfFightTokens", new string[0]);
		}

		AnalyticsManager.Instance.TrackDesign("PlayPvPFight", new string[] {"Win", _currentFightResult.Status != 0 ? "false" : "true"});

		ProgressionManager.Instance.SaveProgressionToDisk(false);
		ProgressionManager.Instance.SyncCommunications();

		// pass the model
		ArenaScript.Instance.PvPModel = _currentFight;
		ArenaScript.IsrunningAReplay = false;

		MenuManager.Instance.SwitchToContext("Arena");
	}
	#endregion

	#region HISTORY SCENE FUNCTIONS
	/// <summary>
	/// This function will open the history menu
	/// </summary>
	public void GetPvPHistory(CallbackInvoker.EventCallback menuCallback)
	{
		_menuCallback = menuCallback;

		_loadingPopUp = (PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp).Configure("pvp_loading");

		GameServerManager.Instance.GetPvpHistoric(PvpHistoryCallback);
	}

	void PvpHistoryCallback(object response, RequestResultType status, string error)
	{
		if (_loadingPopUp != null)
		{
			_loadingPopUp.Close();
		}

		// Stored before the status check, so PvPHistoryMenu reads it from the Instance when it
		// starts.
		PvPHistory = (List<PvpHistoric>) response;

		if (status == RequestResultType.Success && PvPHistory != null)
		{
			MenuManager.Instance.PushMenu("PvPHistoryMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
		}
		else
		{
			PopUpManager.Instance.ShowMessage("redeemcode_notconnected_title",
				"redeemcode_notconnected_body",
				"ok_button", -1.0f, PopUpManager.EPopUpAnimation.ScaleUp);

			if (_menuCallback != null)
			{
				_menuCallback(null);
			}
		}
	}
	#endregion

	private void ErrorUXOnCriticalRequest()
	{
		if (_loadingPopUp != null)
		{
			_loadingPopUp.Close();
			_loadingPopUp = null;
		}

		// Stops any fade already begun, such as the one FightRegistrationCallback starts before
		// checking the status.
		UIComponentManager.Instance.AlphaFading.StopAndReset();

		var messageBox = PopUpManager.Instance.ShowMessage("redeemcode_notconnected_title",
			"redeemcode_notconnected_body",
			"ok_button", -1.0f, PopUpManager.EPopUpAnimation.ScaleUp);

		// The return to the PvP menu waits until the player closes this message.
		messageBox.PopUpClosed += new PopUpGeneric.CallbackHandler(EndErrorUX);
	}

	private void EndErrorUX(object sender)
	{
		// Marking the sync as failed makes GetOpponents refuse to matchmake until a later
		// successful PvPSyncCallback clears it.
		Instance.PvPSyncFailed = true;

		MenuManager.Instance.GotoMenu("PvPMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
	}
}
