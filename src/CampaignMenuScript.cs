/*
 * Shows either the story campaigns of one chapter at the selected difficulty or the list of
 * special events, switching between them through the subheader tabs, the chapter arrows and the
 * difficulty combo. Start wires those controls and resolves deep-link parameters into the
 * event-or-campaign mode flag on CampaignsDefinitionManager. InitCampaigns then picks a chapter
 * index from the last mission record or the saved progression and builds the list through
 * UpdateCampaignList or UpdateEventsList, which both hand new item GameObjects to the inherited
 * ChangeList. After a cleared dungeon, flags set in InitCampaigns drive unlock animations whose
 * completion callback, OnAnimationFinished, starts at most one tutorial or popup before input is
 * re-enabled. Item clicks load the campaign or event into CampaignsDefinitionManager and push the
 * detail menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class CampaignMenuScript : MenuListScript 
{
	/// <summary>
	/// Singleton reference captured at field initialization; the class uses it alongside direct
	/// CampaignsDefinitionManager.Instance calls.
	/// </summary>
	private CampaignsDefinitionManager _CDM = CampaignsDefinitionManager.Instance;

	/// <summary>
	/// Assigned in the inspector, or loaded from Resources in Awake when left empty.
	/// </summary>
	[SerializeField] private GameObject _CampaignSubHeaderPrefab;
	/// <summary>
	/// Found in Awake as the child named "Loading"; shown while the item grid swaps and driven
	/// frame by frame during asynchronous item configuration.
	/// </summary>
	private LoadingAnimScript _loadingAnim = null;
	/// <summary>
	/// Prefab for event rows, instantiated once per displayed event by CreateEventItem.
	/// </summary>
	[SerializeField] protected GameObject itemEventPrefab = null;
	[SerializeField] protected DifficultyComboScript difficultyCombo;
	/// <summary>
	/// Optional panel shown only when the event list is empty; every use checks it for null.
	/// </summary>
	[SerializeField] private GameObject _noEventPanel = null;

	/// <summary>
	/// Index used both into the selected difficulty's chapter progression list and into
	/// _CDM.AllChapters, so both lists must line up by position. The arrow handlers keep it between
	/// 0 and the progression count minus one.
	/// </summary>
	private int _currentIndexChapter = 0;

	/// <summary>
	/// Instance created in Awake and destroyed in OnDestroy.
	/// </summary>
	private CampaignSubHeaderScript _subheaderScript;

	public CampaignSubHeaderScript SubheaderScript
	{
		get{ return _subheaderScript;}
	}

	//Animation when new campaign is unlock
	private bool _playCampaignUnlockingAnimation;
	/// <summary>
	/// Set by InitCampaigns when the last mission unlocked a new chapter; UpdateCampaignList
	/// consumes it once and resets it.
	/// </summary>
	private bool _playChapterUnlockingAnimation;
	/// <summary>
	/// Duration returned by the subheader release animation, used as the starting delay of
	/// BounceAllList.
	/// </summary>
	private float _chapterAnimDelay;

	/// <summary>
	/// Set by UpdateCampaignList when the event tutorial is due; OnDisplayed consumes it and starts
	/// the tutorial.
	/// </summary>
	private bool _triggerEventTutorial;
	/// <summary>
	/// True while the event list is shown; decides which tab clicks act and whether OnItemClicked
	/// applies the difficulty gate.
	/// </summary>
	private bool _inEvents;
	/// <summary>
	/// While true, ManageFooterInteraction disables every footer button; it is cleared only when a
	/// list finishes its post-display flow without a tutorial or popup taking over.
	/// </summary>
	private bool _doDisableEventsAtDisplay = true;

	private void Awake() 
	{
		// if the prefab isn't set, load it here
		if (_CampaignSubHeaderPrefab == null)
		{
			_CampaignSubHeaderPrefab = Resources.Load("ScreenPrefabs/CampaignMenuSubHeader") as GameObject;
		}

		// _subHeader is the inherited field; this menu owns the instance and destroys it in
		// OnDestroy.
		_subHeader = (GameObject)Instantiate(_CampaignSubHeaderPrefab);
		_subheaderScript = _subHeader.GetComponent<CampaignSubHeaderScript>();

		// If no child named "Loading" exists, GetComponent is called on null and Awake throws.
		_loadingAnim = transform.FindChild("Loading").GetComponent<LoadingAnimScript>();
	}

	private void Start()
	{
		// With difficulty levels disabled the combo is hidden, so the selected difficulty is never
		// changed from this menu.
		if (!ProgressionManager.DifficultyLevelsEnabled)
		{
			difficultyCombo.gameObject.SetActive(false);
		}
		_loadingAnim.DeActivate();

		_playCampaignUnlockingAnimation = false;
		_playChapterUnlockingAnimation = false;
		// Listeners are added once here; Start runs once per component, so they are not
		// duplicated.
		_subheaderScript.PreviousArrow.onClick.AddListener(previousChapter);
		_subheaderScript.NextArrow.onClick.AddListener(nextChapter);
		_subheaderScript.StoryTab.onClick.AddListener(showStory);
		difficultyCombo.OnDifficultyChanged += DifficultyCombo_OnDifficultyChanged;
		// The Special tab's behaviour is chosen once, at Start: it opens events when they are
		// unlocked or the event tutorial has begun, otherwise it shows the locked message and
		// campaign mode is forced.
		if (TutorialManager.Instance.IsEventUnlocked() || TutorialManager.Instance.EventTutoStarted)
			_subheaderScript.SpecialTab.onClick.AddListener(showSpecial);
		else
		{
			CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent = false;
			_subheaderScript.SpecialTab.onClick.AddListener(HandleEventLocked);
		}
		// in any case, load the item prefab
		// WARNING : must stay constant along the whole game's life
		itemPrefab = Resources.Load("ScreenPrefabs/CampaignMenuItem") as GameObject;

		// _params[1] selects the tab. "Events" is honoured only when events are unlocked;
		// otherwise the deep link is dropped so InitCampaigns does not try to open an event detail
		// menu.
		if (_isCalledByDeepLink && _params.Length > 1)
		{
			if (_params[1] == "Campaigns")
			{
				CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent = false;
			}
			else if (_params[1] == "Events")
			{
				if (TutorialManager.Instance.IsEventUnlocked())
				{
					CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent = true;
				}
				else //On ne peut pas deeplinker un event inaccessible
				{
					CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent = false;
					_isCalledByDeepLink = false;
					_params = null;
				}
			}
		}

		if (CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent)
		{
			// Collapses the subheader without animation so event mode opens already minimized.
			_subheaderScript.SetMinimizedWithoutAnim(true);
		}
		InitCampaigns();
	}

	private void UpdateBGColor()
	{
		// DifficultyModes is indexed directly by the selected difficulty, so the saved value must
		// be a valid index into it.
		Difficulty diff = GlobalGameConfigManager.Instance.GameConfig.DifficultyModes[ProgressionManager.Instance.PlayerData.SelectedDifficulty];
		MenuManager.Instance.SetBGColor( Utils.ParseColor(diff.bgColor));
	}

	/// <summary>
	/// Applies a new difficulty from the combo: it ignores reselecting the same value, raises
	/// SeenDifficulty as a high-water mark, and jumps to the newest chapter available at that
	/// difficulty. Going from 0 to 2 swipes left; going from 2 to 0 swipes right.
	/// </summary>
	private void DifficultyCombo_OnDifficultyChanged(int selectedDifficulty)
	{
		int lastSelectedDifficulty = ProgressionManager.Instance.PlayerData.SelectedDifficulty;
		if(lastSelectedDifficulty == selectedDifficulty)
		return;

		ProgressionManager.Instance.PlayerData.SelectedDifficulty = selectedDifficulty;

		if (selectedDifficulty > ProgressionManager.Instance.PlayerData.SeenDifficulty)
		ProgressionManager.Instance.PlayerData.SeenDifficulty = selectedDifficulty;

		UpdateBGColor();

		List<ChapterProgression> listChapter = ProgressionManager.Instance.PlayerData.GetSelectedChapterProgression();
		// With three chapters of progression this is 2; with none it is clamped to 0.
		_currentIndexChapter = listChapter.Count - 1;
		if (_currentIndexChapter < 0)
			_currentIndexChapter = 0;

		ChangeListAnim change;
		if (lastSelectedDifficulty < selectedDifficulty)
			change = ChangeListAnim.SwipeToLeft;
		else
			change = ChangeListAnim.SwipeToRight;

		// Clearing the current selection makes a later InitCampaigns fall back to the newest
		// chapter rather than an index found through CurrentChapter.
		CampaignsDefinitionManager.Instance.CurrentDungeon = null;
		CampaignsDefinitionManager.Instance.CurrentCampaign = null;
		CampaignsDefinitionManager.Instance.CurrentChapter = null;

		UpdateCampaignList(_CDM.LoadChapter(_CDM.AllChapters[_currentIndexChapter].Id), change);
		difficultyCombo.UpdateNumberWidget();
	}

	private void HandleEventLocked()
	{
		PopUpManager.Instance.ShowMessage("campaignmenu_eventlocked_title", "campaignmenu_eventlocked_body");
	}

	//-------------ANIMATION UNLOCK DUNGEON--------------
	private void BounceAllList(float delay)
	{
		// Gives each item a short staggered bounce: scale to 1.05 over 0.09 s, then back to 1 over
		// 0.17 s starting 0.2 s later, each item 0.12 s after the previous one. With a delay of 1
		// and three items, bounces start at 1.0, 1.12 and 1.24, and UnlockChapAnimComplete fires
		// at 1.36.
		if (_itemGOList == null)
			return;
		for(int i = 0; i < _itemGOList.Count; i++)
		{
			_itemGOList[i].transform.DOScale(new Vector3(1.05f, 1.05f, 1f), 0.09f)
				.SetDelay(delay)
				.SetEase(Ease.OutQuad);
			_itemGOList[i].transform.DOScale(new Vector3(1f, 1f, 1f), 0.17f)
				.SetDelay(delay + 0.2f)
				.SetEase(Ease.OutBounce);
			delay += 0.12f;
		}
		DOVirtual.DelayedCall(delay, UnlockChapAnimComplete);	//We're Lazy we don't shine appear item
		// Set now so that the nextChapter call made by UnlockChapAnimComplete rebuilds the next
		// chapter through the campaign-unlock branch of UpdateCampaignList.
		_playCampaignUnlockingAnimation = true;
	}

	private void UnlockChapAnimComplete()
	{
		// Re-enables the input disabled in InitCampaigns, then moves from the previous chapter to
		// the newly unlocked one.
		Utils.SetInputEventsEnables(gameObject, true);
		nextChapter();
	}

	public override void OnDisplayed()
	{
		base.OnDisplayed();

		ProgressionManager.Instance.PlayerData.NotifyQuestCompletion();

		// The first matching tutorial wins. The branches that point at item 0 lock vertical
		// scrolling so the highlighted item stays in place.
		if (TutorialManager.Instance.StateIs(TutorialStep.NextDungeonRail))
		{
			TutorialManager.Instance.OnArrivedInCampaignMenu(_itemGOList[0]);
			_scroll.vertical = false;
		}
		else if (_triggerEventTutorial)
		{
			_triggerEventTutorial = false;
			TutorialManager.Instance.StartEventTutorial();
			_scroll.vertical = false;
		}
		else if (TutorialManager.Instance.StateIs(TutorialStep.WaitingEndDungeon2))//Dungeon Tuto 2
		{
			TutorialManager.Instance.OnArrivedInCampaignMenuAfterFuse(_itemGOList[0]);
			_scroll.vertical = false;
		}
		else if (TutorialManager.Instance.CanStartPVPTuto())
		{
			TutorialManager.Instance.StartPvpTutorial();
		}
	}

	#region events
	private void EnableEventOnMenu(List<GameObject> list, bool state)
	{
		// Toggles input on the scroll area and all six footer buttons together; the list argument
		// is not read.
		Utils.SetInputEventsEnables(_scroll.gameObject, state);
		MenuManager.Instance.FooterPanel.EnableFooterButton(state, state, state, state, state, state);
	}

	public void OnDestroy()
	{
		if (_subHeader != null)
		{
			// Destroys the subheader instance created in Awake.
			Destroy(_subHeader);
		}
	}

	/// <summary>
	/// Chooses the chapter to show, then builds the list. For example, if the cleared mission
	/// unlocked AllChapters[3], the index becomes 2, the previous chapter is shown, and the bounce
	/// animation later steps forward to chapter 3. An unlocked chapter at index 0, or one not
	/// found, falls back to the newest progression chapter. JustBeenCleared is reset so the
	/// animation does not replay on a later visit.
	/// </summary>
	void InitCampaigns()
	{
		// if there's something to show
		if(_CDM.IsLoaded && _CDM.AllChapters != null && _CDM.AllChapters.Count > 0)
		{
			// Load chapter to show

			int currentDifficulty = ProgressionManager.Instance.PlayerData.SelectedDifficulty;

			List<ChapterProgression> listChapter = ProgressionManager.Instance.PlayerData.GetSelectedChapterProgression();

			MissionRecord record = MenuManager.Instance.CurrentMissionRecord;
			//Unlock Chapter-Campaign animation
			if (record != null && record.JustBeenCleared)
			{
				if (record.ChapterUnlocked != null)
				{
					int index = _CDM.AllChapters.IndexOf(record.ChapterUnlocked);
					record.JustBeenCleared = false;
					if (index > 0)
					{
						_playChapterUnlockingAnimation = true;
						_currentIndexChapter = index - 1;
						Utils.SetInputEventsEnables(gameObject, false);
						_chapterAnimDelay = _subheaderScript.StartReleaseAnimation(MenuManager.Instance.AnimDuration + .2f);
					}
					else    // If last chapter, no previous to show![should not happen]
					{
						_currentIndexChapter = Mathf.Max(0, listChapter.Count - 1);
					}

				}
				else if (record.CampaignUnlocked != null)   // Show previous dungeon and play unlock anim only!
				{
					_playCampaignUnlockingAnimation = true;
					record.JustBeenCleared = false;

					_currentIndexChapter = Mathf.Max(0, listChapter.Count - 1);
				}
			}
			else    //Normal mode, show last unlock dungeon
			{
				DungeonDefinition unlockedDungeon;
				CampaignDefinition unlockedCampaign;
				ChapterDefinition unlockedChapter;
				// Progression is advanced before the index is chosen, so the newest chapter count
				// includes anything this call unlocks.
				ProgressionManager.Instance.PlayerData.UnlockNextDungeon(out unlockedDungeon, out unlockedCampaign, out unlockedChapter, currentDifficulty);

				if (CampaignsDefinitionManager.Instance.CurrentChapter != null)
				{
					_currentIndexChapter = _CDM.AllChapters.IndexOf(CampaignsDefinitionManager.Instance.CurrentChapter);
				}
				else
				{
					_currentIndexChapter = Mathf.Max(0, listChapter.Count - 1);
				}

			}

			// During the event tutorial with no unlock animation pending, the campaign list is
			// shown even in event mode, and the method returns before any deep-link handling.
			if (TutorialManager.Instance.EventTutoStarted && !_playCampaignUnlockingAnimation && !_playChapterUnlockingAnimation)
			{
				UpdateCampaignList(_CDM.LoadChapter(_CDM.AllChapters[_currentIndexChapter].Id), ChangeListAnim.None);
				return;
			}
			else
			{
				if (CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent)
				{
					UpdateEventsList(ChangeListAnim.None);
				}
				else
				{
					UpdateCampaignList(_CDM.LoadChapter(_CDM.AllChapters[_currentIndexChapter].Id), ChangeListAnim.None);
				}
			}

		}
		// Runs even when no chapters are loaded. A third parameter is a campaign id in campaign
		// mode or an event id in event mode, and opens the detail menu directly; otherwise the
		// deep-link flag is cleared.
		if (_isCalledByDeepLink)
		{
			if (_params.Length > 2)
			{
				if (!CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent)
				{
					_CDM.LoadCampaign(_params[2]);
					MenuManager.Instance.PushMenu("CampaignDetailMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
				}
				else
				{
					EventDefinition currentEvent = CampaignsDefinitionManager.Instance.GetEventByID(_params[2]);
					_CDM.LoadCampaign(currentEvent);
					MenuManager.Instance.PushMenu("CampaignDetailMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
				}

			}
			else
			{
				_isCalledByDeepLink = false;
			}
		}
	}

	/// <summary>
	/// Keeps every footer button disabled while a list is still running its display flow;
	/// EnableEventOnMenu turns them back on afterwards.
	/// </summary>
	public override void ManageFooterInteraction(bool _footerVisible, FooterPanelScript panel)
	{
		if (_doDisableEventsAtDisplay)
		{
			panel.EnableFooterButton(false, false, false, false, false, false);
		}
	}

	protected override void OnChangeListDone()
	{
		base.OnChangeListDone();
		// Marks the menu ready once the inherited list swap has finished.
		updateReadystate(true);
	}

	public override void OnMenuLeaving()
	{
		if (MenuManager.Instance.CurrentMissionRecord != null)
		{
			// Marking the return flow as passed stops a later campaign list from re-arming the
			// event tutorial, which checks this flag.
			MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed = true;
		}
		difficultyCombo.Fold();
	}

	/// <summary>
	/// Builds the event list. It prunes saved event progress first, then creates a row for every
	/// event that is active or is still running on its own timer. Rows are sorted, swapped in, and
	/// an event dungeon cleared in the last mission gets its cleared animation.
	/// </summary>
	void UpdateEventsList(ChangeListAnim anim = ChangeListAnim.None)
	{
		MenuManager.Instance.SetBGColor(Color.gray);
		difficultyCombo.SetHidden(true, true);

		GameObject newItem = null;
		MissionRecord record = MenuManager.Instance.CurrentMissionRecord;
		_inEvents = true;
		if (!_subheaderScript.IsMinimized)
			_subheaderScript.IsMinimized = true;
		CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent = true;
		//On Clean les events dont la date d'expiration est passé ou l'event a été supprimé
		List<EventProgression> list = ProgressionManager.Instance.PlayerData.PVEEvents;
		for (int i = 0; i < list.Count; ++i)
		{
			EventProgression prog = list[i];
			EventDefinition def = CampaignsDefinitionManager.Instance.FindEvent(prog.eventId);
			if (def == null || (def != null && prog != null && DateTime.Now > prog.PeremptionDate))
			{
				// Decrementing i after RemoveAt keeps the loop on the element that shifted into
				// the removed slot.
				list.RemoveAt(i--);
				ProgressionManager.Instance.PlayerData.SeenEvents.Remove(prog.eventId);
			}
		}

		List<GameObject> newItemList = new List<GameObject>();
		foreach (EventDefinition def in _CDM.SpecialEvents.events)
		{
			EventProgression prog = ProgressionManager.Instance.PlayerData.GetEventProgression(def.Id, false);
			//Only display event if active or if still on timer
			if (def.CurrentlyActive() || (def.HoursToComplete > 0 && prog != null && !prog.IsTimeOver(def)))
			{
				GameObject tempItem = AddEventItemToList(record, newItemList, def);
				if (tempItem != null)
					newItem = tempItem;
				ProgressionManager.Instance.PlayerData.SetEventSeen(def.Id, true);
			}
		}
		newItemList.Sort(CompareEventItems);
		ChangeList(newItemList, anim, false);

		if (newItemList.Count > 0)
		{
			if (_noEventPanel != null)
				_noEventPanel.SetActive(false);
		}
		else
		{
			if (_noEventPanel != null)
				_noEventPanel.SetActive(true);
		}

		if (MenuManager.Instance.CurrentMissionRecord != null && newItem != null)
		{
			// Reset so the cleared animation plays only once.
			MenuManager.Instance.CurrentMissionRecord.JustBeenCleared = false;
			newItem.GetComponent<CampaignMenuEventItemScript>().PlayClearedAnimation();
		}
		else if (TutorialManager.Instance.CheckTriggerMonsterBoxFull())
		{
			TutorialManager.Instance.StartMonsterBoxFullTuto();
			// Returns before footer and scroll input are re-enabled here.
			return;
		}
		_doDisableEventsAtDisplay = false;
		EnableEventOnMenu(_itemGOList, true);
	}

	//If new Item was cleared
	GameObject AddEventItemToList(MissionRecord record, List<GameObject> newItemList, EventDefinition def)
	{
		GameObject newItem;
		bool clearedMod = false;
		if (record != null && def.IndexOf(record.theDungeon) != -1 && record.JustBeenCleared)
		{
			newItem = CreateEventItem(def, true);
			clearedMod = true;	
		}
		else
		{
			newItem = CreateEventItem(def);
		}
		newItemList.Add(newItem);
		return (clearedMod ? newItem : null);
	}

	/// <summary>
	/// Sort order: started events (with progression) before unstarted ones. Among started events,
	/// those with time left come before expired ones, then the earliest finish time comes first.
	/// Unstarted events keep their order in SpecialEvents.events. For example, an expired started
	/// event sorts after a running one but before any unstarted event.
	/// </summary>
	int CompareEventItems(GameObject a, GameObject b)
	{
		CampaignMenuEventItemScript comp1 = a.GetComponent<CampaignMenuEventItemScript>();
		CampaignMenuEventItemScript comp2 = b.GetComponent<CampaignMenuEventItemScript>();

		if (comp1.Progression == null && comp2.Progression != null)
			return 1;
		if (comp1.Progression != null && comp2.Progression == null)
			return -1;
		if (comp1.Progression != null && comp2.Progression != null)
		{
			bool timeOver1 = ((EventProgression)comp1.Progression).IsTimeOver(comp1.EventDef);
			bool timeOver2 = ((EventProgression)comp2.Progression).IsTimeOver(comp2.EventDef);
			if (timeOver1 && !timeOver2)
				return 1;
			else
			{
				if (!timeOver1 && timeOver2)
					return -1;
			}
			DateTime time1end = (comp1.Progression as EventProgression).GetFinishTime(comp1.EventDef);
			DateTime time2End = (comp2.Progression as EventProgression).GetFinishTime(comp2.EventDef);
			return (time1end.CompareTo(time2End));
		}
		int index1 = CampaignsDefinitionManager.Instance.SpecialEvents.events.IndexOf(comp1.EventDef);
		int index2 = CampaignsDefinitionManager.Instance.SpecialEvents.events.IndexOf(comp2.EventDef);
		return (index1.CompareTo(index2));
	}

	GameObject CreateEventItem(EventDefinition eventDef, bool playClearAnim = false)
	{
		GameObject newItem = Instantiate<GameObject>(itemEventPrefab);
		CampaignProgression prog = ProgressionManager.Instance.PlayerData.GetEventProgression(eventDef.Id, false);
		CampaignMenuEventItemScript eventItem = newItem.GetComponent<CampaignMenuEventItemScript>();
		eventItem.ConfigureItem(eventDef, prog, playClearAnim);
		// The whole row and its start button both route to OnEventItemClicked with the same
		// captured item script.
		newItem.GetComponent<Button>().onClick.AddListener(() => OnEventItemClicked(eventItem));
		eventItem.StartButtonObject.GetComponent<Button>().onClick.AddListener(() => OnEventItemClicked(eventItem));
		return (newItem);
	}
	#endregion


	/// <summary>
	/// Builds the campaign list for one chapter. Rows are created from the last unlocked campaign
	/// down to index 0, so the list starts with the newest campaign. With 4 campaigns unlocked and
	/// 6 defined, max is 3 and i runs 3, 2, 1, 0.
	/// </summary>
	void UpdateCampaignList(ChapterDefinition currentChapter, ChangeListAnim anim = ChangeListAnim.None)
	{

		difficultyCombo.SetHidden(false, true);

		Difficulty diff = GlobalGameConfigManager.Instance.GameConfig.DifficultyModes[ProgressionManager.Instance.PlayerData.SelectedDifficulty];
		MenuManager.Instance.SetBGColor(Utils.ParseColor(diff.bgColor));
		if (_noEventPanel != null)
			_noEventPanel.SetActive(false);
		_doDisableEventsAtDisplay = true;
		_inEvents = false;

		if (_subheaderScript.IsMinimized)
			_subheaderScript.IsMinimized = false;
		CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent = false;
		int currentDifficulty = ProgressionManager.Instance.PlayerData.SelectedDifficulty;
		List<ChapterProgression> listChapter = ProgressionManager.Instance.PlayerData.GetSelectedChapterProgression();
		bool playScaleEffect = false;
		// The cleared count is 0 when the selected difficulty has no chapter progression yet.
		_subheaderScript.UpdateSubHeader(_currentIndexChapter, currentChapter.Id, listChapter.Count > 0 ? listChapter[_currentIndexChapter].CountCampaignCleared() : 0, currentChapter.Campaigns.Count);
		if (listChapter.Count > 0)
		{
			// Get unlocked campaigns from progress system
			List<CampaignProgression> unlockedCampaigns = listChapter[_currentIndexChapter].Campaigns;
			List<GameObject> newItemList = new List<GameObject>();
			// Taking the minimum keeps i valid in both unlockedCampaigns and
			// currentChapter.Campaigns.
			int max = Mathf.Min(unlockedCampaigns.Count, currentChapter.Campaigns.Count) - 1;
			float clearedDelay = 0f;
			for (int i = max; i >= 0; i--)
			{
				GameObject newItem = Instantiate<GameObject>(itemPrefab);
				CampaignMenuItemScript item = newItem.GetComponent<CampaignMenuItemScript>();
				item.Button.onClick.AddListener(() => OnItemClicked(newItem));
				// CampaignIndex is what ConfigureItems later uses to look up this row's
				// progression and definition.
				item.CampaignIndex = i;

				//New Campaign unlocked
				if (_playCampaignUnlockingAnimation == true && MenuManager.Instance.CurrentMissionRecord != null
					&& currentChapter.Campaigns[i] == MenuManager.Instance.CurrentMissionRecord.CampaignUnlocked)
				{
					playScaleEffect = true;
					item.ConfigureItem(unlockedCampaigns[i], currentChapter.Campaigns[i], true);
				}
				//Play the unlocked animation of the first campaign
				else if (playScaleEffect == true)
				{
					playScaleEffect = false;
					item.ConfigureItem(unlockedCampaigns[i], currentChapter.Campaigns[i], false);
					clearedDelay = item.AnimCleared(0.55f);
					if (currentChapter.Campaigns[i].ClearedDialog != null && currentChapter.Campaigns[i].ClearedDialog.Count > 0 && ProgressionManager.Instance.CanShowDialogueForHighDifficulty())
						PopUpManager.Instance.ShowDialog(currentChapter.Campaigns[i].ClearedDialog);
				}

				newItemList.Add(newItem);
			}

			// The campaign-unlock flag is passed to ChangeList before the branches below reset it.
			ChangeList(newItemList, anim, _playCampaignUnlockingAnimation);

			//Animation for chapter/campaign unlock
			if (_playChapterUnlockingAnimation)
			{
				// Chapter unlock: footer and subheader input stay off until OnAnimationFinished.
				// BounceAllList later triggers nextChapter, which rebuilds the list through the
				// campaign-unlock branch.
				MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
				Utils.SetInputEventsEnables(_subheaderScript.gameObject, false);
				_playChapterUnlockingAnimation = false;
				BounceAllList(_chapterAnimDelay);
				UpdateManager.Instance.EndDungeonReturnEvents(clearedDelay, OnAnimationFinished);
			}
			else if (_playCampaignUnlockingAnimation)
			{
				MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
				// Buttons are disabled on the rows now showing; OnAnimationFinished re-enables
				// them.
				for (int i = 0; i < ItemGameObjects.Count; i++)
				{
					ItemGameObjects[i].GetComponent<CampaignMenuItemScript>().Button.enabled = false;
				}
				_playCampaignUnlockingAnimation = false;
				// The shine on row 0 starts 0.25 s before the insert animation ends, clamped at 0.
				// If the insert returns 1.0, the shine starts at 0.75.
				clearedDelay = Mathf.Max(0, PlayInsertFirstItemAnimation(clearedDelay) - 0.25f);
				clearedDelay = newItemList[0].GetComponent<CampaignMenuItemScript>().PlayShiningEffect(clearedDelay);
				UpdateManager.Instance.EndDungeonReturnEvents(clearedDelay, OnAnimationFinished);
			}
			else if (TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))//Fusion Tuto
			{
				TutorialManager.Instance.StartFusionTutorial();
			}
			else if (TutorialManager.Instance.EventTutoStarted && MenuManager.Instance.CurrentMissionRecord != null && !MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed)
			{
				_triggerEventTutorial = true;
			}
			else if (TutorialManager.Instance.CheckTriggerMonsterBoxFull())
				TutorialManager.Instance.StartMonsterBoxFullTuto();
			else if (TutorialManager.Instance.StateIs(TutorialStep.EvoTutoRail))
			{
				TutorialManager.Instance.StartEvoFusionTuto();
			}
			else if (TutorialManager.Instance.CheckStarEvoTriggerCondition(false))
			{
				TutorialManager.Instance.StartStarEvoTuto();
			}
			else if (TutorialManager.Instance.CheckCristalGachaTutorialTrigger(false))
			{
				TutorialManager.Instance.StartCristalGachaTutorial();
			}
			else if (TutorialManager.Instance.CheckFriendGachaTutorialTrigger(false))
			{
				TutorialManager.Instance.StartFriendsGachaTutorial();
			}
			else if (RatingPopUp.CheckDisplayConditions())
			{
				RatingPopUp r = PopUpManager.Instance.PushPopup("RatingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as RatingPopUp;
				// OnRatingEnd re-enables menu input once the rating popup finishes.
				r.Configure(OnRatingEnd, null, null);
			}
			else if (RefillEnergyPopUp.CheckDisplayConditions())
			{
				PopUpManager.Instance.PushPopup("RefillPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp);
			}
			else
			{
				_doDisableEventsAtDisplay = false;
				EnableEventOnMenu(_itemGOList, true);
			}
		}

	}

	protected override void OnGridEnter()
	{
		base.OnGridEnter();
		// Hides the loading animation as soon as the new grid arrives.
		_loadingAnim.DeActivate(0);
	}

	protected override void OnGridExit()
	{
		base.OnGridExit();
		// Shows the loading animation while the grid is away and mirrors it to match the swipe:
		// positive X scale for SwipeToLeft, negative for any other animation.
		if (!_loadingAnim.gameObject.activeSelf)
		{
			_loadingAnim.GetComponent<LoadingAnimScript>().Activate();
		}
		Vector3 scale = _loadingAnim.transform.localScale;
		float absX = Mathf.Abs(scale.x);
		if (_currentAnim == ChangeListAnim.SwipeToLeft)
		{
			_loadingAnim.transform.localScale = new Vector3(absX, scale.y, scale.z);
		}
		else
		{
			_loadingAnim.transform.localScale = new Vector3(-absX, scale.y, scale.z);
		}
	}

	/// <summary>
	/// Registers the rows with LoadingManager before configuring them and reports them loaded
	/// afterwards, either immediately or at the end of the coroutine. The chapter arrows check
	/// EverythingLoaded, so navigation waits until this report.
	/// </summary>
	protected override void ConfigureItems( bool doAsync = true )
	{
		int currentDifficulty = ProgressionManager.Instance.PlayerData.SelectedDifficulty;
		List<ChapterProgression> listChapter = ProgressionManager.Instance.PlayerData.GetSelectedChapterProgression();

		base.ConfigureItems(doAsync);

		List<CampaignProgression> unlockedCampaigns = listChapter[_currentIndexChapter].Campaigns;
		ChapterDefinition currentChapter = _CDM.AllChapters[_currentIndexChapter]; // It's a campaigns menu, we don't display the specialevents chapter

		// get all gameobjects from the itemGOList to register the loadings
		LoadingManager.Instance.RegisterObjectToLoad( _itemGOList );

		if( doAsync )
			StartCoroutine( ConfigureItemsCoroutine( unlockedCampaigns, currentChapter ) );
		else
		{
			for( int i = 0; i < _itemGOList.Count; ++i )
			{
				CampaignMenuItemScript itemS = _itemGOList[ i ].GetComponent<CampaignMenuItemScript>();

				// check if not already configured
				if( itemS != null && !itemS.IsConfigured )
				{
					int campaignIndex = itemS.CampaignIndex;

					itemS.ConfigureItem( unlockedCampaigns[ campaignIndex ], currentChapter.Campaigns[ campaignIndex ] );
				}
			}

			LoadingManager.Instance.ReportObjectLoaded( _itemGOList );
		}

	}
	
	/// <summary>
	/// Configures one unconfigured row per frame, waiting for the end of each frame. Whenever more
	/// than 0.1 s of Time.time has passed, it advances the loading animation by hand and yields one
	/// more frame. ManualMode is on only for the duration of this loop.
	/// </summary>
	private IEnumerator ConfigureItemsCoroutine(List<CampaignProgression> unlockedCampaigns, ChapterDefinition currentChapter)
	{
			_loadingAnim.ManualMode = true;
			float _delay = Time.time;

			int i = 0;
			while (i < _itemGOList.Count)
			{
				CampaignMenuItemScript itemS = _itemGOList[i].GetComponent<CampaignMenuItemScript>();

				if (itemS != null && !itemS.IsConfigured)
				{
					int campaignIndex = itemS.CampaignIndex;

					itemS.ConfigureItem(unlockedCampaigns[campaignIndex], currentChapter.Campaigns[campaignIndex]);

					yield return new WaitForEndOfFrame();

					if (Time.time - _delay > 0.1f)
					{
						_delay = Time.time;
						_loadingAnim.UpdateFrame();
						yield return 0;
					}
				}

				i++;
			}

			LoadingManager.Instance.ReportObjectLoaded(_itemGOList);
			_loadingAnim.ManualMode = false;
	}

	/// <summary>
	/// Runs after the unlock animations through EndDungeonReturnEvents and uses the same tutorial
	/// and popup chain as UpdateCampaignList. The event tutorial starts here only when the tutorial
	/// state is beyond WaitForEnoughMonsters. That branch returns before subheader input and row
	/// buttons are re-enabled and before the return flow is marked passed.
	/// </summary>
	private void OnAnimationFinished(object sender)
	{
		if (TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))//Fusion Tuto
		{
			TutorialManager.Instance.StartFusionTutorial();
		}
		else if (TutorialManager.Instance.EventTutoStarted && TutorialManager.Instance.StateIsHigherThan(TutorialStep.WaitForEnoughMonsters))
		{
			 TutorialManager.Instance.StartEventTutorial();
			 return;
		}
		else if (TutorialManager.Instance.CheckTriggerMonsterBoxFull())
			TutorialManager.Instance.StartMonsterBoxFullTuto();
		else if (TutorialManager.Instance.StateIs(TutorialStep.EvoTutoRail))
		{
			TutorialManager.Instance.StartEvoFusionTuto();
		}
		else if (TutorialManager.Instance.CheckStarEvoTriggerCondition(false))
		{
			TutorialManager.Instance.StartStarEvoTuto();
		}
		else if (TutorialManager.Instance.CheckCristalGachaTutorialTrigger(false))
		{
			TutorialManager.Instance.StartCristalGachaTutorial();
		}
		else if (TutorialManager.Instance.CheckFriendGachaTutorialTrigger(false))
		{
			TutorialManager.Instance.StartFriendsGachaTutorial();
		}
		else if (RatingPopUp.CheckDisplayConditions())
		{
			RatingPopUp r = PopUpManager.Instance.PushPopup("RatingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as RatingPopUp;
			r.Configure(OnRatingEnd, null, null);
		}
		else if (RefillEnergyPopUp.CheckDisplayConditions())
		{
			PopUpManager.Instance.PushPopup("RefillPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp);
		}
		else
		{
			_doDisableEventsAtDisplay = false;
			EnableEventOnMenu(_itemGOList, true);
		}
		//Tuto
		Utils.SetInputEventsEnables(_subheaderScript.gameObject, true);
		//UnLock the animation, because now there is tuto!
		if (ItemGameObjects != null && ItemGameObjects.Count > 0)
		{
			// Re-enables the row buttons disabled during the campaign-unlock animation.
			for (int i = 0; i < ItemGameObjects.Count; i++)
			{
				CampaignMenuItemScript itemScript = ItemGameObjects[i].GetComponent<CampaignMenuItemScript>();
				if (itemScript != null && itemScript.Button != null)
				{
					itemScript.Button.enabled = true;
				}
			}
		}
		if (MenuManager.Instance.CurrentMissionRecord != null)
			MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed = true;
	}

	private void OnRatingEnd(object sender)
	{
		_doDisableEventsAtDisplay = false;
		EnableEventOnMenu(_itemGOList, true);
	}

	/// <summary>
	/// In campaign mode above difficulty 0, a campaign opens only if the same chapter index and
	/// campaign index exist in the progression of the next lower difficulty. At difficulty 2,
	/// chapter index 1 and campaign index 3, difficulty 1 needs at least 2 chapters, and its
	/// chapter 1 needs at least 4 campaigns. Otherwise a message names the campaign and both mode
	/// keys.
	/// </summary>
	public void OnItemClicked(GameObject item)
	{
		CampaignMenuItemScript campaignMenuItemScript = item.GetComponent<CampaignMenuItemScript>();
		CampaignDefinition campaignDef = campaignMenuItemScript.CampaignDef;

		if (!_inEvents)
		{
			//check difficulty
			int currentDifficulty = ProgressionManager.Instance.PlayerData.SelectedDifficulty;
			if (currentDifficulty > 0)
			{
				List<ChapterProgression> listCurrentDifficulty = ProgressionManager.Instance.PlayerData.GetChapterProgression(currentDifficulty);
				List<ChapterProgression> listLessDifficulty = ProgressionManager.Instance.PlayerData.GetChapterProgression(currentDifficulty - 1);
				int campaignIndex = CampaignsDefinitionManager.Instance.AllChapters[_currentIndexChapter].Campaigns.IndexOf(campaignDef);
				bool unlocked = _currentIndexChapter < listLessDifficulty.Count && campaignIndex < listLessDifficulty[_currentIndexChapter].Campaigns.Count;
				if (!unlocked)
				{
					string message = LocalizationManager.Instance.Localize("need_unlock_prev_difficulty_body");
					message = string.Format(message, LocalizationManager.Instance.Localize(campaignDef.Id), "$mode_" + currentDifficulty, "$mode_" + (currentDifficulty - 1));
					PopUpManager.Instance.ShowMessage("need_unlock_prev_difficulty_title", message);

					return;
				}
			}
		}
		//Disable button for a moment to prevent multi click hacking
		campaignMenuItemScript.Button.enabled = false;
		_CDM.LoadCampaign(campaignDef.Id);
		MenuManager.Instance.PushMenu("CampaignDetailMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
	}

	public void OnEventItemClicked(CampaignMenuEventItemScript item)
	{
		// An event with no progression is unstarted; the begin popup calls OnEventStarted on
		// confirmation. Started events open directly.
		if (item.Progression == null)
		{
			EventBeginPopUp popup = PopUpManager.Instance.PushPopup("EventBeginPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as EventBeginPopUp;
			popup.Configure(item, OnEventStarted);
			return;
		}
		OpenEvent(item.EventDef);
	}

	public void OnEventStarted(object sender)
	{
		EventBeginPopUp popup = sender as EventBeginPopUp;
		// Passing true here, then saving to disk, records the event as started before the detail
		// menu opens; the row's visual is refreshed with the new progression.
		EventProgression prog = ProgressionManager.Instance.PlayerData.GetEventProgression(popup.EventDef.Id, true);
		popup.EventListItem.UpdateVisual (false, prog);
		ProgressionManager.Instance.SaveProgressionToDisk(false);
		OpenEvent(popup.EventDef);
	}

	private void OpenEvent(EventDefinition def)
	{
		// Loads the event as the current campaign and pushes the same detail menu used for story
		// campaigns.
		_CDM.LoadCampaign(def);
		MenuManager.Instance.PushMenu("CampaignDetailMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
	}

	#region implemented abstract members of BaseMenuObject

	public override bool NeedHeader
	{
		get
		{
			return true;
		}
	}

	public override bool NeedFooter
	{
		get
		{
			return true;
		}
	}

	#endregion

	/// <summary>
	/// The empty-events panel is hidden even when the switch is then ignored. Switching is refused
	/// while a list swap is in progress and only acts from event mode.
	/// </summary>
	void showStory()
	{
		if (_noEventPanel != null)
			_noEventPanel.SetActive(false);
		if (CurrentlyChanging)
			return;
		if (_inEvents)
		{
			if (MenuManager.Instance.CurrentMissionRecord != null)
			{
				MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed = true;
			}
			AnalyticsManager.Instance.TrackDesign("SwitchDungeonTab", new string[2] { "ToCampaign", "true" });
			UpdateCampaignList(_CDM.LoadChapter(_CDM.AllChapters[_currentIndexChapter].Id), ChangeListAnim.SwipeToRight);
		}
	}

	void showSpecial()
	{
		
		// Acts only from campaign mode. When events need a sync, the in-game update check runs
		// first and continues through OnEventsSyncComplete; otherwise that method is called
		// directly.
		if (CurrentlyChanging)
			return;
		if (!_inEvents)
		{
			if (MenuManager.Instance.CurrentMissionRecord != null)
			{
				MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed = true;
			}
			AnalyticsManager.Instance.TrackDesign("SwitchDungeonTab", new string[2] { "ToCampaign", "false" });
			if (CampaignsDefinitionManager.Instance.EventsNeedSync())
				UpdateManager.Instance.CheckUpdateInGame(false, false, OnEventsSyncComplete);
			else
				OnEventsSyncComplete();
		}
	}

	void OnEventsSyncComplete(object sender = null)
	{
		// Common end of both paths in showSpecial: collapses the subheader and swipes the event
		// list in.
		_subheaderScript.IsMinimized = true;
		_inEvents = true;
		UpdateEventsList(ChangeListAnim.SwipeToLeft);
	}

	/// <summary>
	/// Works only once LoadingManager reports all rows loaded. It is bounded by the selected
	/// difficulty's progression count, so locked chapters cannot be reached. With 3 progression
	/// chapters and index 2, next is 3, which is not below 3, so nothing happens.
	/// </summary>
	void nextChapter()
	{
		List<ChapterProgression> listChapter = ProgressionManager.Instance.PlayerData.GetSelectedChapterProgression();

		if (LoadingManager.Instance.EverythingLoaded)
		{
			int max = listChapter.Count;
			if (max != 0)
			{
				int next = _currentIndexChapter + 1;

				if (next != _currentIndexChapter && next < max)
				{
					_currentIndexChapter = next;
					UpdateCampaignList(_CDM.LoadChapter(_CDM.AllChapters[_currentIndexChapter].Id), ChangeListAnim.SwipeToLeft);
				}
			}
		}
	}

	/// <summary>
	/// Same guards as nextChapter, stopping at index 0.
	/// </summary>
	void previousChapter()
	{
		List<ChapterProgression> listChapter = ProgressionManager.Instance.PlayerData.GetSelectedChapterProgression();

		if (LoadingManager.Instance.EverythingLoaded)
		{
			int max = listChapter.Count;

			if (max != 0)
			{
				int previous = _currentIndexChapter - 1;
				if (previous != _currentIndexChapter && previous >= 0)
				{
					_currentIndexChapter = previous;
					UpdateCampaignList(_CDM.LoadChapter(_CDM.AllChapters[_currentIndexChapter].Id), ChangeListAnim.SwipeToRight);
				}
			}
		}
	}
}
