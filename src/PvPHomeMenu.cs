/*
 * Drives the PvP home screen: it shows the player's division, a leaderboard grid, the fight-token
 * gauge and the season timer, and it routes the screen's six buttons to other menus and popups.
 * OnDisplayed runs either a first-time tutorial dialog or the reward and division-change flow,
 * then wires the buttons. Start and ReInit call ConfigMenu, which rebuilds the grid from
 * PvPManager's leaderboard. Every button tap first unwires all buttons; they are wired again only
 * when the player stays on this screen. Update redraws the token gauge when the count changes and
 * refreshes the countdown text about once per second.
 */
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PvPHomeMenu : MenuMonoBehaviour
{
	/// <summary>
	/// Starts at 1 so that the first Update already passes the greater-than-1 check and fills the
	/// countdown text at once, instead of after a second.
	/// </summary>
	private float _lastTimerUpdate = 1f;

	/// <summary>
	/// Last token count drawn on the gauge; Update compares against it to redraw only on change.
	/// </summary>
	private long _remainingEnergy;

	private int _playerIndexInLeaderboard;

	/// <summary>
	/// Leaderboard rows instantiated by ConfigMenu; ClearGrid destroys them, and ScrollTo uses the
	/// count and the first row's height.
	/// </summary>
	public System.Collections.Generic.List<GameObject> _gridItems = new System.Collections.Generic.List<GameObject>();

	public GameObject RankedPlayerItem;

	public GameObject RankedPlayerEmptyItem;

	public GameObject RankingScroll;

	public GameObject RewardTimerGO;

	public RectTransform maskOfScroll;

	[SerializeField]
	private Text _victoryMedalsCount;

	[SerializeField]
	public LocalizedTextField RankingUnavailable;

	[SerializeField]
	private TimerText _endSeasonTimer;

	[SerializeField]
	private ProgressBar _energyProgress;

	[SerializeField]
	private Text _energyTimer;

	[SerializeField]
	private Text _energyText;

	[SerializeField]
	private Text _divisionName;

	[SerializeField]
	private ContentImage _divisionLogo;

	[SerializeField]
	private GridLayoutGroup _grid;

	[SerializeField]
	private ScrollRect _scroll;

	[SerializeField]
	private Button _returnButton;

	[SerializeField]
	private Button _launchFightButton;

	[SerializeField]
	private Button _openPvPHistoricButton;

	[SerializeField]
	private Button _viewPvPPrizesButton;

	[SerializeField]
	private Button _setPvPDefTeam;

	[SerializeField]
	private Button _openPvPGachaButton;

	public override void OnDisplayed()
	{
		base.OnDisplayed();
		// The tutorial steps run in order: the first-visit dialog, then the first-fight dialog,
		// then the normal flow. In both tutorial branches the buttons are wired only in the
		// dialog's finish callback.
		if (!TutorialManager.Instance.IsFirstTimeTutoPlayed("FirstTimePvP"))
		{
			PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("firsttime_openPvp1"), FirstPvPDialogueFinished);
		}
		else if (!TutorialManager.Instance.IsFirstTimeTutoPlayed("FirstTimePvPFight"))
		{
			PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("firsttime_pvpStartFight"), PvpStartFighDialogueFinished);
		}
		else
		{
			if (!PvPManager.Instance.PvPSyncFailed && ProgressionManager.Instance.PlayerData.PlayerPVPProfile != null)
			{
				// PendingRewardLevel of -1 means no pending reward. Requiring the server's
				// LastTimeRewarded to be newer than the saved one, and then copying it into
				// PlayerData, keeps the same season reward from being granted twice.
				if (PvPManager.Instance.PendingRewardLevel != -1 && PvPManager.Instance.LastTimeRewarded > ProgressionManager.Instance.PlayerData.LastTimeRewarded)
				{
					ProgressionManager.Instance.PlayerData.LastTimeRewarded = PvPManager.Instance.LastTimeRewarded;
					// The medal count granted is the amount of the first item in that league's
					// gift in the game config.
					ProgressionManager.Instance.PlayerData.AddSpecialItem("VictoryMedal", GlobalGameConfigManager.Instance.GameConfig.PvPLeagues[PvPManager.Instance.PendingRewardLevel].LeagueGift.Items[0].Amount);
					UpdateVictoryMedalsCount();
					ProgressionManager.Instance.PlayerData.PlayerPVPProfile.leagueLevel = PvPManager.Instance.NewLeagueIndex;
					AnalyticsManager.Instance.TrackDesign("CollectSeasonReward", PvPManager.Instance.NewLeagueIndex);
					ProgressionManager.Instance.SaveProgressionToDisk();
					// The popup is cast to DivisionRewardPopup, so the "SeasonRewardPopup" entry
					// must produce that type for Configure to work.
					DivisionRewardPopup divisionRewardPopup = PopUpManager.Instance.PushPopup("SeasonRewardPopup", 0f, PopUpManager.EPopUpAnimation.ElasticFromTop) as DivisionRewardPopup;
					divisionRewardPopup.Configure(PvPManager.Instance.PendingRewardLevel);
					if (!TutorialManager.Instance.IsFirstTimeTutoPlayed("GotVictoryMedals"))
					{
						// The victory-medal tutorial waits for the reward popup to close so that
						// the two dialogs don't overlap.
						divisionRewardPopup.PopUpClosed += RunVictoryMedalsFirstTimeTutorial;
					}
				}
				else if (PvPManager.Instance.NewLeagueIndex != ProgressionManager.Instance.PlayerData.PlayerPVPProfile.leagueLevel)
				{
					// A lower saved level than the new index counts as a promotion. Example: saved
					// 2, new 3 gives promoted true, an elastic popup and "ReachDivision"; saved 3,
					// new 2 gives a scale-up popup and "DivisionDown".
					bool promoted = ProgressionManager.Instance.PlayerData.PlayerPVPProfile.leagueLevel < PvPManager.Instance.NewLeagueIndex;
					if (promoted)
					{
						AnalyticsManager.Instance.TrackDesign("ReachDivision", PvPManager.Instance.NewLeagueIndex, "DivisionIndex", PvPManager.Instance.NewLeagueIndex.ToString());
					}
					else
					{
						AnalyticsManager.Instance.TrackDesign("DivisionDown", PvPManager.Instance.NewLeagueIndex, "DivisionIndex", PvPManager.Instance.NewLeagueIndex.ToString());
					}
					DivisionChangePopup divisionChangePopup = PopUpManager.Instance.PushPopup("DivisionChangePopUp", 0f, (!promoted) ? PopUpManager.EPopUpAnimation.ScaleUp : PopUpManager.EPopUpAnimation.ElasticFromTop) as DivisionChangePopup;
					divisionChangePopup.Configure(PvPManager.Instance.NewLeagueIndex, promoted);
					ProgressionManager.Instance.PlayerData.PlayerPVPProfile.leagueLevel = PvPManager.Instance.NewLeagueIndex;
					ProgressionManager.Instance.SaveProgressionToDisk();
				}
				// Runs after either branch, so the challenge sees the league level just saved, or
				// the unchanged one.
				ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("ReachPvPDivision", ProgressionManager.Instance.PlayerData.PlayerPVPProfile.leagueLevel);
			}
			EnableMenuButtons();
		}
	}

	private void RunVictoryMedalsFirstTimeTutorial(object sender)
	{
		// Marks the tutorial as played before saving, so it is shown only once.
		TutorialManager.Instance.SetFirstTimeTutorial("GotVictoryMedals", true);
		PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("firsttime_victorymedals"));
		ProgressionManager.Instance.SaveProgressionToDisk();
	}

	public override void ReInit()
	{
		base.ReInit();
		ConfigMenu();
	}

	public override bool NeedFooter
	{
		get
		{
			return false;
		}
	}

	public override bool NeedHeader
	{
		get
		{
			return false;
		}
	}

	public override void OnMenuLeaving()
	{
		base.OnMenuLeaving();
		DisableMenuButtons();
	}

	private void PvpStartFighDialogueFinished(object sender, System.EventArgs e)
	{
		// Points the tutorial mask at the fight button; OnMenuButtonClick's "fight" case hides it
		// again.
		TutorialManager.Instance.TutoMask.ShowTutoMaskWithClick(_launchFightButton.transform as RectTransform, null, Vector2.zero, TutorialMask.HintTextPosition.Relative, -200f);
		EnableMenuButtons();
	}

	private void FirstPvPDialogueFinished(object sender, System.EventArgs e)
	{
		// Points the tutorial mask at the team-setup button; the "config" case hides it while the
		// first-visit tutorial is still unrecorded.
		TutorialManager.Instance.TutoMask.ShowTutoMaskWithClick(_setPvPDefTeam.transform as RectTransform, null, Vector2.zero, TutorialMask.HintTextPosition.Relative, -200f);
		EnableMenuButtons();
	}

	private void Start()
	{
		ConfigMenu();
		updateReadystate(true);
	}

	private void ConfigMenu()
	{
		ClearGrid();
		// The ranking shows only when the last sync did not fail and the leaderboard has at least
		// one entry. Otherwise the ranking is replaced by a message, and the division comes from
		// the saved profile, or league 0 when there is none.
		if (!PvPManager.Instance.PvPSyncFailed && PvPManager.Instance.LeaderBoard != null && PvPManager.Instance.LeaderBoard.Count > 0)
		{
			RewardTimerGO.SetActive(true);
			_divisionName.text = LocalizationManager.Instance.Localize("league_" + PvPManager.Instance.NewLeagueIndex);
			_divisionLogo.LoadImage("PvP/league_" + PvPManager.Instance.NewLeagueIndex + ".png");
			long dataBaseId = UpdateManager.GetLocalRegistry().Session.DataBaseId;
			(_grid.transform as RectTransform).sizeDelta = new Vector2(_grid.cellSize.x, (_grid.cellSize.y + _grid.spacing.y) * (float)(PvPManager.Instance.LeaderBoard.Count + 1));
			RankingScroll.SetActive(true);
			RankingUnavailable.gameObject.SetActive(false);
			for (int i = 0; i < PvPManager.Instance.LeaderBoard.Count; i++)
			{
				GameObject gameObject;
				// Null leaderboard entries become empty placeholder rows, so positions are kept.
				if (PvPManager.Instance.LeaderBoard[i] != null)
				{
					gameObject = Object.Instantiate(RankedPlayerItem);
					// The row is flagged as the local player when its PlayerId matches the
					// session's DataBaseId.
					gameObject.GetComponent<RankedPlayerMenuItem>().Configure(PvPManager.Instance.LeaderBoard[i], dataBaseId == PvPManager.Instance.LeaderBoard[i].PlayerId);
					if (dataBaseId == PvPManager.Instance.LeaderBoard[i].PlayerId)
					{
						_playerIndexInLeaderboard = i;
					}
				}
				else
				{
					gameObject = Object.Instantiate(RankedPlayerEmptyItem);
				}
				gameObject.transform.SetParent(_grid.transform);
				// SetParent keeps the world position by default, so the local z and scale are
				// reset to sit flat and at full size in the grid.
				Vector3 localPosition = gameObject.transform.localPosition;
				localPosition.z = 0f;
				gameObject.transform.localPosition = localPosition;
				gameObject.transform.localScale = Vector3.one;
				_gridItems.Add(gameObject);
			}
			ComputeNewVerticalScrollPosition(0, PvPManager.Instance.LeaderBoard.Count);
			// DateTime.MinValue means no reward date is known, and the timer then shows the
			// "season not started" text.
			if (ProgressionManager.Instance.PlayerData.DateOfNextReward != System.DateTime.MinValue)
			{
				_endSeasonTimer.TextAtTimeUp = "pvp_waitingforrewarding";
				_endSeasonTimer.ReferenceDate = ProgressionManager.Instance.PlayerData.DateOfNextReward;
			}
			else
			{
				_endSeasonTimer.TextAtTimeUp = "pvp_seasonnotstarted";
			}
		}
		else
		{
			RewardTimerGO.SetActive(false);
			if (ProgressionManager.Instance.PlayerData.PlayerPVPProfile != null)
			{
				_divisionName.text = LocalizationManager.Instance.Localize("league_" + ProgressionManager.Instance.PlayerData.PlayerPVPProfile.leagueLevel);
				_divisionLogo.LoadImage("PvP/league_" + ProgressionManager.Instance.PlayerData.PlayerPVPProfile.leagueLevel + ".png");
			}
			else
			{
				_divisionName.text = LocalizationManager.Instance.Localize("league_0");
				_divisionLogo.LoadImage("PvP/league_0.png");
			}
			RankingUnavailable.gameObject.SetActive(true);
			if (PvPManager.Instance.PvPSyncFailed)
			{
				RankingUnavailable.LocalizedText = "pvp_notconnected";
			}
			else
			{
				RankingUnavailable.LocalizedText = "pvp_ranking_unavailable";
			}
			RankingScroll.SetActive(false);
		}
		UpdateVictoryMedalsCount();
		// Goes through the EnergyDisplay setter, which also records the count so that Update skips
		// redrawing the same value.
		EnergyDisplay = ProgressionManager.Instance.PlayerProgression.CurrentFightTokens;
	}

	private void UpdateVictoryMedalsCount()
	{
		_victoryMedalsCount.text = ProgressionManager.Instance.PlayerData.GetSpecialItemCount("VictoryMedal").ToString();
		BestFitStaticFont.UpdateFontSize(_victoryMedalsCount);
	}

	private void ClearGrid()
	{
		// Recreates the list if it is null, since it is a public field that can be null when the
		// object is loaded.
		if (_gridItems == null)
		{
			_gridItems = new System.Collections.Generic.List<GameObject>();
		}
		foreach (GameObject gridItem in _gridItems)
		{
			Object.Destroy(gridItem);
		}
		_gridItems.Clear();
	}

	/// <summary>
	/// Returns a normalized vertical scroll position, where 1 is the top and 0 the bottom. Rows
	/// within half a view of either end snap to that end. Example: rowHeight 100 and view 450 give
	/// 4 visible rows; index 0 or 1 returns 1, and with 20 rows, index 18 or 19 returns 0. With a
	/// grid height of 2000, index 5 gives a center of 550, then (550 × 1.225 − 225) / 2000 = 0.224,
	/// so the result is 0.776.
	/// </summary>
	public float ComputeNewVerticalScrollPosition(int index, int nbElem)
	{
		float gridHeight = (_grid.transform as RectTransform).sizeDelta.y;
		float rowHeight = _grid.cellSize.y + _grid.spacing.y;
		float viewHeight = (_scroll.transform as RectTransform).sizeDelta.y;
		int visibleRows = (int)(viewHeight / rowHeight);
		if (index < visibleRows / 2)
		{
			return 1f;
		}
		if (index >= nbElem - visibleRows / 2)
		{
			return 0f;
		}
		float rowCenter = ((float)index + 0.5f) * rowHeight;
		return 1f - (rowCenter * (1f + viewHeight / gridHeight) - 0.5f * viewHeight) / gridHeight;
	}

	private void DisableMenuButtons()
	{
		// Removing the listeners and turning off interactable together stops a second tap while a
		// transition or popup is in progress.
		_launchFightButton.onClick.RemoveAllListeners();
		_returnButton.onClick.RemoveAllListeners();
		_openPvPGachaButton.onClick.RemoveAllListeners();
		_setPvPDefTeam.onClick.RemoveAllListeners();
		_viewPvPPrizesButton.onClick.RemoveAllListeners();
		_openPvPHistoricButton.onClick.RemoveAllListeners();
		_returnButton.interactable = false;
		_launchFightButton.interactable = false;
		_openPvPGachaButton.interactable = false;
		_setPvPDefTeam.interactable = false;
		_viewPvPPrizesButton.interactable = false;
		_openPvPHistoricButton.interactable = false;
	}

	private void EnableMenuButtons()
	{
		// Each button passes a fixed key to OnMenuButtonClick, whose switch cases must match these
		// strings.
		_openPvPHistoricButton.onClick.AddListener(delegate
		{
			OnMenuButtonClick("historic");
		});
		_openPvPGachaButton.onClick.AddListener(delegate
		{
			OnMenuButtonClick("summon");
		});
		_returnButton.onClick.AddListener(delegate
		{
			OnMenuButtonClick("return");
		});
		_setPvPDefTeam.onClick.AddListener(delegate
		{
			OnMenuButtonClick("config");
		});
		_viewPvPPrizesButton.onClick.AddListener(delegate
		{
			OnMenuButtonClick("prizes");
		});
		_launchFightButton.onClick.AddListener(delegate
		{
			OnMenuButtonClick("fight");
		});
		_launchFightButton.interactable = true;
		_returnButton.interactable = true;
		_setPvPDefTeam.interactable = true;
		_viewPvPPrizesButton.interactable = true;
		_openPvPHistoricButton.interactable = true;
		_openPvPGachaButton.interactable = true;
	}

	private void OnMenuButtonClick(string v)
	{
		// Buttons are disabled first. Each path that keeps the player on this screen re-enables
		// them: no tokens, no gacha, the prizes popup closing, or the load callback.
		DisableMenuButtons();
		PopUpGeneric popUpGeneric;
		switch (v)
		{
		case "return":
			MenuManager.Instance.PushMenu("InnMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
			break;
		case "fight":
			// The first tutorial fight only records the tutorial and hides the mask, then falls
			// through to GetOpponents without the token check.
			if (!TutorialManager.Instance.IsFirstTimeTutoPlayed("FirstTimePvPFight"))
			{
				TutorialManager.Instance.SetFirstTimeTutorial("FirstTimePvPFight", true);
				TutorialManager.Instance.TutoMask.HideMask();
				ProgressionManager.Instance.SaveProgressionToDisk();
			}
			else if (ProgressionManager.Instance.PlayerProgression.CurrentFightTokens <= 0)
			{
				PopUpManager.Instance.PushPopup("NoMoreFightTokensPopup", 0f, PopUpManager.EPopUpAnimation.ScaleUp);
				EnableMenuButtons();
				return;
			}
			PvPManager.Instance.GetOpponents(FailedLoadingNextCallback);
			break;
		case "summon":
			// Summon opens only when at least one PvP gacha is displayed; the context string must
			// be set before the menu is pushed.
			if (GachaManager.Instance.GetDisplayedGachas("PvP").Count > 0)
			{
				SummonMenuScript.SummonContext = "PvP";
				MenuManager.Instance.PushMenu("SummonMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
			}
			else
			{
				EnableMenuButtons();
				PopUpManager.Instance.ShowMessage("not_available_title", "not_available_body", "ok_button");
			}
			break;
		case "config":
			if (!TutorialManager.Instance.IsFirstTimeTutoPlayed("FirstTimePvP"))
			{
				TutorialManager.Instance.TutoMask.HideMask();
			}
			// Cleared before pushing the team menu, which reads this flag.
			PvPManager.Instance.ConfigPrefightMenuForAttack = false;
			MenuManager.Instance.PushMenu("PvPTeamMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
			break;
		case "prizes":
			popUpGeneric = PopUpManager.Instance.PushPopup("PvpPrizesPopup", 0f, PopUpManager.EPopUpAnimation.ScaleUp);
			// Buttons stay disabled while the prizes popup is open; ClosedPrizesPopup re-enables
			// them.
			popUpGeneric.PopUpClosed += ClosedPrizesPopup;
			break;
		case "historic":
			PvPManager.Instance.GetPvPHistory(FailedLoadingNextCallback);
			break;
		}
	}

	private void ClosedPrizesPopup(object sender)
	{
		EnableMenuButtons();
	}

	/// <summary>
	/// Given to GetOpponents and GetPvPHistory. When invoked, it rebuilds the ranking from
	/// PvPManager's current state and re-enables the buttons so the player can try again.
	/// </summary>
	private void FailedLoadingNextCallback(object param)
	{
		ConfigMenu();
		EnableMenuButtons();
	}

	/// <summary>
	/// Write-only. It draws the count over the maximum, the fill ratio and the countdown
	/// visibility. Example: 3 of 5 shows "3 / 5", fills 0.6 and shows the timer; 5 of 5 hides it.
	/// </summary>
	public long EnergyDisplay
	{
		set
		{
			long maxFightTokens = ProgressionManager.Instance.PlayerProgression.MaxFightTokens;
			_remainingEnergy = value;
			_energyText.text = _remainingEnergy + " / " + maxFightTokens;
			BestFitStaticFont.UpdateFontSize(_energyText);
			_energyProgress.Value = (float)_remainingEnergy / (float)maxFightTokens;
			_energyTimer.gameObject.SetActive(_remainingEnergy < maxFightTokens);
		}
	}

	/// <summary>
	/// Wraps the ScrollRect's normalized position so a DOTween getter and setter can animate it.
	/// </summary>
	public float ScrollPosition
	{
		get
		{
			return _scroll.verticalNormalizedPosition;
		}
		set
		{
			_scroll.verticalNormalizedPosition = value;
		}
	}

	private void Update()
	{
		// Nothing is drawn until player progression exists.
		if (ProgressionManager.Instance.PlayerProgression == null)
		{
			return;
		}
		long currentFightTokens = ProgressionManager.Instance.PlayerProgression.CurrentFightTokens;
		if (_remainingEnergy != currentFightTokens)
		{
			_remainingEnergy = currentFightTokens;
			long maxFightTokens = ProgressionManager.Instance.PlayerProgression.MaxFightTokens;
			_energyText.text = currentFightTokens + " / " + maxFightTokens;
			BestFitStaticFont.UpdateFontSize(_energyText);
			_energyProgress.Value = (float)currentFightTokens / (float)maxFightTokens;
			_energyTimer.gameObject.SetActive(_remainingEnergy < maxFightTokens);
		}
		_lastTimerUpdate += Time.deltaTime;
		// The countdown text is rebuilt at most about once per second, not every frame.
		if (_lastTimerUpdate > 1f)
		{
			System.TimeSpan timeRemainingToNextFightToken = ProgressionManager.Instance.PlayerProgression.TimeRemainingToNextFightToken;
			string text = string.Format(LocalizationManager.Instance.Localize("next_in"), LocalizationManager.Instance.LocalizeTime(timeRemainingToNextFightToken, true));
			_lastTimerUpdate = 0f;
			_energyTimer.text = text;
			BestFitStaticFont.UpdateFontSize(_energyTimer);
		}
	}

	public void ScrollTo(int indexTo, float duration, float delay, Utils.CallbackHandler onComplete = null)
	{
		if (_gridItems == null || _gridItems.Count == 0)
		{
			return;
		}
		// Kills any running scroll tween by its id so two scrolls don't fight over the position.
		DG.Tweening.DOTween.Kill("ScrollingTween", false);
		// Clamps the target into the existing rows, so out-of-range indices scroll to the first or
		// last row.
		indexTo = Mathf.Clamp(indexTo, 0, _gridItems.Count - 1);
		float endValue = ComputeNewVerticalScrollPosition(indexTo);
		TweenerCore<float, float, FloatOptions> tweenerCore = DG.Tweening.DOTween.To(() => ScrollPosition, delegate(float x)
		{
			ScrollPosition = x;
		}, endValue, duration).SetId("ScrollingTween");
		tweenerCore.SetEase(Ease.InOutQuad);
		tweenerCore.SetDelay(delay);
	}

	/// <summary>
	/// Maps a row index onto the scrollable range: the grid height minus the mask height. Example:
	/// mask 400, grid 2000 and row 100 give a range of 1600; index 4 gives 1 − 400/1600 = 0.75, and
	/// index 20 clamps to 0.
	/// </summary>
	public float ComputeNewVerticalScrollPosition(int index)
	{
		if (_gridItems == null || _gridItems.Count == 0)
		{
			return 0f;
		}
		float height = maskOfScroll.rect.height;
		float gridHeight = (_grid.transform as RectTransform).sizeDelta.y;
		float rowHeight = (_gridItems[0].transform as RectTransform).sizeDelta.y;
		float scrollRange = gridHeight - height;
		float result = Mathf.Clamp01(1f - (float)index * rowHeight / scrollRange);
		return result;
	}
}
