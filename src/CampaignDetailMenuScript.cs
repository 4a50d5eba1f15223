/*
 * Drives the screen that lists one campaign's or event's dungeons, newest at the top, and stages
 * what the player sees on returning from a dungeon. Start builds the item list from the current
 * campaign definition and its progression, then fills the sub header; OnDisplayed and the
 * animation callbacks then run, in turn, an unlock animation, a focus-and-pulse on the last
 * dungeon, or a tutorial or popup. Menu input and the footer stay locked while that return flow
 * runs, and are unlocked from whichever callback ends it. The mission record's
 * DungeonReturnFlowPassed flag keeps the flow from replaying once it has finished or the menu has
 * been left.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using DG.Tweening;

/// <summary>
/// Item 0 of _itemGOList is the last dungeon of the campaign, because InitCampaignDetails builds
/// the list in reverse.
/// </summary>
public class CampaignDetailMenuScript : MenuListScript
{
    [SerializeField]
    private GameObject _CampaignDetailSubHeaderPrefab = null;


    [SerializeField]
    private GameObject _UnlockFXPrefab = null;
    /// <summary>
    /// Set by InitCampaignDetails from the manager's current campaign; UpdateSubHeader returns
    /// early while it or _campaignProg is null.
    /// </summary>
    CampaignDefinition _campaignDef;
    CampaignProgression _campaignProg;

    /// <summary>
    /// Set when the mission record reports a fresh clear that unlocked a dungeon; cleared in
    /// OnAnimationFinished.
    /// </summary>
    bool _playDungeonUnlockingAnimation = false;
    /// <summary>
    /// Set when returning from a dungeon without an unlock; OnDisplayed consumes it to scroll to
    /// and pulse the played dungeon.
    /// </summary>
    bool _playFocusOnAnimation = false;


    /// <summary>
    /// Raised when the not-unchained tutorial must run; while it is set, OnDisplayed shows that
    /// tutorial instead of the other flows.
    /// </summary>
    bool _triggerUnchainTuto = false;

    /// <summary>
    /// Position of the current dungeon in the reversed item list, not its index in the definition.
    /// </summary>
    int _lastDungeonDoneIdx = 0;

    /// <summary>
    /// True when the event banner image is used, which is drawn uncropped; false when the cover
    /// image is used, which onSpriteLoaded crops.
    /// </summary>
    bool _alternativeBannerImage = false;
    /// <summary>
    /// While true, ManageFooterInteraction disables every footer button; it is cleared once the
    /// menu is unlocked.
    /// </summary>
    bool _doDisableEventsAtDisplay = true;

    /// <summary>
    /// The only texture this menu holds from ImageManager; it is released before a new one is
    /// stored and on destroy.
    /// </summary>
    Texture2D _texture = null;


    void Awake()
    {
        // Falls back to the Resources prefab so the sub header can be created even without an
        // inspector reference.
        if (_CampaignDetailSubHeaderPrefab == null)
        {
            _CampaignDetailSubHeaderPrefab = Resources.Load("ScreenPrefabs/CampaignDetailMenuSubHeader") as GameObject;
        }

        // Created in Awake so the back button already exists when Start wires its listener;
        // destroyed in OnDestroy.
        _subHeader = GameObject.Instantiate(_CampaignDetailSubHeaderPrefab) as GameObject;
    }

    // Use this for initialization
    void Start()
    {
        // The flags are reset before InitCampaignDetails sets them from the mission record.
        _playFocusOnAnimation = false;
        _playDungeonUnlockingAnimation = false;
        if (itemPrefab == null)
        {
            itemPrefab = Resources.Load("ScreenPrefabs/CampaignDetailMenuItem") as GameObject;
        }

        if (_isCalledByDeepLink)
        {
            // _params[1] selects where back leads and whether the campaign menu opens in event
            // mode; with one parameter or an unrecognised value, no back listener is added.
            if (_params.Length > 1)
            {
                if (_params[1] == "Campaigns")
                {
                    Utils.FindComponent<Button>(_subHeader, "ButtonAnchor/BackButton").GetComponent<Button>().onClick.AddListener(ReturnFromDeepLinkToCampaigns);
                    CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent = false;
                }
                else if (_params[1] == "Events")
                {
                    Utils.FindComponent<Button>(_subHeader, "ButtonAnchor/BackButton").GetComponent<Button>().onClick.AddListener(ReturnFromDeepLinkToEvents);
                    CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent = true;
                }
            }
        }
        else
        {
            Utils.FindComponent<Button>(_subHeader, "ButtonAnchor/BackButton").GetComponent<Button>().onClick.AddListener(ReturnAction);
        }

        // Must run before UpdateSubHeader, which reads the definition and progression set here.
        InitCampaignDetails();

        UpdateSubHeader();
    }

    public override void OnDisplayed()
    {
        base.OnDisplayed();

        ProgressionManager.Instance.PlayerData.NotifyQuestCompletion();

        // The two tutorial rail steps take priority and lock vertical scrolling so the tutorial
        // can point at the top item.
        if (TutorialManager.Instance.StateIs(TutorialStep.WaitingEndDungeon2))
        {
            TutorialManager.Instance.OnArrivedInCampaignDetailMenu(_itemGOList[0]);
            _scroll.vertical = false;
        }
        else if (TutorialManager.Instance.StateIs(TutorialStep.NextDungeonRail))
        {
            TutorialManager.Instance.OnArrivedInCampaignDetailMenu(_itemGOList[0]);
            _scroll.vertical = false;
        }
        else if (_triggerUnchainTuto)
        {
            // IndexOf returns -1 when the current dungeon is missing from the definition, which
            // puts _lastDungeonDoneIdx at Count, so this check skips the tutorial and just unlocks
            // the menu.
            if (_lastDungeonDoneIdx < _itemGOList.Count)
            {
                // With an unlock pending the index is reduced by one and 0 is passed as the third
                // argument; e.g. _lastDungeonDoneIdx 3 passes 2 and 0, otherwise 3 and 3.
                int idx = _lastDungeonDoneIdx - (_playDungeonUnlockingAnimation ? 1 : 0);
                var itemScript = _itemGOList[_lastDungeonDoneIdx].GetComponent<CampaignDetailMenuItemScript>();
                TutorialManager.Instance.ShowNotUnchainedTuto(itemScript.BonusCardSlot.transform, idx,
                    _playDungeonUnlockingAnimation ? 0 : idx,
                    HandleTutoFinished);
            }
            else
            {
                EnableEventOnMenu(_itemGOList, true);
            }
        }
        else if (TutorialManager.Instance.CanStartPVPTuto())
        {
            TutorialManager.Instance.StartPvpTutorial();
        }
        else if (_playFocusOnAnimation)
        {
            if (_lastDungeonDoneIdx >= 0 && _lastDungeonDoneIdx < _itemGOList.Count)
            {
                _playFocusOnAnimation = false;
                // Time before the return events fire: the menu transition duration plus 0.47
                // seconds.
                float delay = MenuManager.Instance.AnimDuration + 0.47f; ;

                // The scroll takes 0.2 seconds; HandleFocusOnComplete pulses the item when it
                // arrives, while EndDungeonReturnEvents later calls OnAnimationFinished to unlock
                // the menu.
                ScrollTo(_lastDungeonDoneIdx, 0.2f, 0f, HandleFocusOnComplete);
                UpdateManager.Instance.EndDungeonReturnEvents(delay, OnAnimationFinished);
            }
        }
    }

    /// <summary>
    /// Pulses the focused item: it grows to 1.05 in 0.09 seconds, then after a 0.3 second delay
    /// bounces back to 1.0 over 0.17 seconds, so the two tweens on the same transform don't
    /// overlap.
    /// </summary>
    private void HandleFocusOnComplete(object sender)
    {
        _itemGOList[_lastDungeonDoneIdx].transform.DOScale(new Vector3(1.05f, 1.05f, 1.0f), 0.09f)
        .SetEase(Ease.OutQuad);
        _itemGOList[_lastDungeonDoneIdx].transform.DOScale(new Vector3(1.0f, 1.0f, 1.0f), 0.17f)
        .SetEase(Ease.OutBounce).SetDelay(0.3f);
    }

    /// <summary>
    /// Called by the menu system when the footer is shown; the footer stays locked until the return
    /// flow or popup clears _doDisableEventsAtDisplay.
    /// </summary>
    public override void ManageFooterInteraction(bool _footerVisible, FooterPanelScript panel)
    {
        if (_doDisableEventsAtDisplay)
            panel.EnableFooterButton(false, false, false, false, false, false);
    }

    /// <summary>
    /// Resolves the progression for the current campaign, picks the return animation from the
    /// mission record, builds the item list, and then either starts the first applicable tutorial
    /// or popup or unlocks the menu.
    /// </summary>
    void InitCampaignDetails()
    {
        _doDisableEventsAtDisplay = true;

        // Without a current chapter both indices stay 0, so the first campaign of the first
        // chapter's progression is used for story campaigns.
        int chapterIdx = 0;
        int campIdx = 0;
        _lastDungeonDoneIdx = 0;
        bool doorFxOnScreen = false;

        _campaignDef = CampaignsDefinitionManager.Instance.CurrentCampaign;

        if (_campaignDef == null)
        {
            Debug.LogWarning("Initializing campaign for campaign detail menu with null definition");
            return;
        }

        if (CampaignsDefinitionManager.Instance.CurrentChapter != null)
        {
            chapterIdx = CampaignsDefinitionManager.Instance.StoryCampaigns.IndexOf(CampaignsDefinitionManager.Instance.CurrentChapter);
            campIdx = CampaignsDefinitionManager.Instance.CurrentChapter.Campaigns.IndexOf(_campaignDef);
        }

        // Events keep their progression by id; story campaigns are looked up by chapter and
        // campaign position in the selected chapter progression.
        if (_campaignDef is EventDefinition)
        {
            _campaignProg = ProgressionManager.Instance.PlayerData.GetEventProgression(_campaignDef.Id);
        }
        else
        {
            _campaignProg = ProgressionManager.Instance.PlayerData.GetSelectedChapterProgression()[chapterIdx].Campaigns[campIdx];
        }

        if (_campaignDef != null && _campaignProg != null)
        {
            int dungeonIdx = _campaignDef.Dungeons.IndexOf(CampaignsDefinitionManager.Instance.CurrentDungeon);
            // Maps the definition index into the reversed list; e.g. with 5 dungeons and the
            // current one at index 1, the item sits at position 5 - 1 - 1 = 3.
            _lastDungeonDoneIdx = _campaignProg.Dungeons.Count - 1 - dungeonIdx;

            if (!_campaignProg.startDialog && ProgressionManager.Instance.CanShowDialogueForHighDifficulty())
            {
                // The flag is set even when the campaign has no start dialog, so the check runs
                // only once per progression.
                _campaignProg.startDialog = true;
                if (_campaignDef.StartDialog != null)
                {
                    PopUpManager.Instance.ShowDialog(_campaignDef.StartDialog);
                }
            }
        }

        if (_campaignProg == null)
        {
            Debug.LogWarning("Initializing campaign for campaign detail menu with null progression");
            return;
        }

        MissionRecord missionRecord = MenuManager.Instance.CurrentMissionRecord;

        // A record already marked passed, set by OnMenuLeaving or OnAnimationFinished, starts no
        // animation.
        if (missionRecord != null && !missionRecord.DungeonReturnFlowPassed)
        {
            if (missionRecord.JustBeenCleared && missionRecord.DungeonUnlocked != null)
            {
                _playDungeonUnlockingAnimation = true;
                missionRecord.JustBeenCleared = false;
            }
            else if (!missionRecord.DungeonReturnFlowPassed && CampaignsDefinitionManager.Instance.CurrentDungeon != null)
            {
                _playFocusOnAnimation = true;
                missionRecord.JustBeenCleared = false;
            }
        }

        List<GameObject> dungeonGOList = new List<GameObject>();

        // Raiding is offered only on raidable campaigns that the progression reports as cleared.
        bool canRaid = CampaignsDefinitionManager.Instance.CurrentCampaign.Raidable && _campaignProg.IsCleared(CampaignsDefinitionManager.Instance.CurrentCampaign);

        // Iterates from the last dungeon down so the newest dungeon becomes item 0 at the top of
        // the list.
        for (int i = _campaignProg.Dungeons.Count - 1; i >= 0; i--)
        {
            GameObject itemGO = GameObject.Instantiate(itemPrefab) as GameObject;
            CampaignDetailMenuItemScript itemScript = itemGO.GetComponent<CampaignDetailMenuItemScript>();
            // The newly unlocked item and ordinary items get true as the third argument; only the
            // item right after the unlocked one, which is the dungeon just cleared, gets false,
            // and the flag is reset afterwards.
            if (_playDungeonUnlockingAnimation && CampaignsDefinitionManager.Instance.CurrentCampaign.Dungeons[i] == missionRecord.DungeonUnlocked)
            {
                itemScript.ConfigureItem(_campaignProg.Dungeons[i], CampaignsDefinitionManager.Instance.CurrentCampaign.Dungeons[i], true, canRaid);
                doorFxOnScreen = true;
            }
            else if (_playDungeonUnlockingAnimation && doorFxOnScreen != false)
            {
                itemScript.ConfigureItem(_campaignProg.Dungeons[i], CampaignsDefinitionManager.Instance.CurrentCampaign.Dungeons[i], false, canRaid);
                doorFxOnScreen = false;
            }
            else
            {
                itemScript.ConfigureItem(_campaignProg.Dungeons[i], CampaignsDefinitionManager.Instance.CurrentCampaign.Dungeons[i], true, canRaid);
            }

            dungeonGOList.Add(itemGO);
        }

        // The unlock flag is passed on so the list change can account for the inserted first item.
        ChangeList(dungeonGOList, ChangeListAnim.None, _playDungeonUnlockingAnimation);

        
        // The not-unchained tutorial takes precedence over every other flow: the menu stays locked
        // and OnDisplayed starts the tutorial.
        if(TutorialManager.Instance.CheckNotUnchainedTriggerCondition() == true)
        {
            _triggerUnchainTuto = true;
            EnableEventOnMenu(dungeonGOList, false);
            return;
        }
        

        if (_playDungeonUnlockingAnimation)
        {
            // The animation locks the menu and hands off to OnAnimationFinished, so nothing below
            // runs.
            DoDungeonUnlockingAnimation();
        }
        else if (_playFocusOnAnimation == false)
        {
            //기타 튜토
            if (TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))
            {
                // Each of these branches returns with the menu still locked and
                // _doDisableEventsAtDisplay still true, leaving the started tutorial or popup in
                // charge of the screen.
                TutorialManager.Instance.StartFusionTutorial();
                return;
            }
            else if (TutorialManager.Instance.CheckTriggerMonsterBoxFull())
            {
                TutorialManager.Instance.StartMonsterBoxFullTuto();
                return;
            }
            else if (TutorialManager.Instance.StateIs(TutorialStep.EvoTutoRail))
            {
                TutorialManager.Instance.StartEvoFusionTuto();
                return;
            }
            else if (TutorialManager.Instance.CheckStarEvoTriggerCondition(false))
            {
                TutorialManager.Instance.StartStarEvoTuto();
                return;
            }
            else if (TutorialManager.Instance.CheckCristalGachaTutorialTrigger(false))
            {
                TutorialManager.Instance.StartCristalGachaTutorial();
                return;
            }
            else if (TutorialManager.Instance.CheckFriendGachaTutorialTrigger(false))
            {
                TutorialManager.Instance.StartFriendsGachaTutorial();
                return;
            }
            else if(ProgressionManager.Instance.CheckDifficultyUnlockedCondition())
            {
                ProgressionManager.Instance.UnlockDifficulty();
                return;
            }
            else if(RatingPopUp.CheckDisplayConditions())
            {
                (PopUpManager.Instance.PushPopup("RatingPopUp") as RatingPopUp).Configure(OnRatingEnd);
                return;
            }
            else if(RefillEnergyPopUp.CheckDisplayConditions())
            {
                PopUpManager.Instance.PushPopup("RefillPopUp");
                return;
            }
            else
            {
                // Reached only when no animation, tutorial or popup applies, so the menu is
                // unlocked immediately.
                EnableEventOnMenu(dungeonGOList, true);
                _doDisableEventsAtDisplay = false;
            }
        }
    }

    /// <summary>
    /// Plays the cleared animation on item 1, inserts item 0 with its shine, locks input, and
    /// schedules OnAnimationFinished; HandleTutoFinished calls it with a zero delay to play at
    /// once.
    /// </summary>
    void DoDungeonUnlockingAnimation(float delayOfAnim = 0.55f)
    {
        float delay = 0;

        bool doorFXSetTrigger = false;
        bool addingFusion = false;
        bool dungeonUnlockedFirst = false;
        // The loop only marks item 0 and then runs AnimCleared on item 1 before breaking, so with
        // fewer than two items no cleared animation plays and the delay stays 0.
        for (int i = 0; i < _itemGOList.Count; i++)
        {
            if (_playDungeonUnlockingAnimation && i == 0)
            {
                doorFXSetTrigger = true;
            }
            else if (_playDungeonUnlockingAnimation)
            {
                if (doorFXSetTrigger)
                {
                    CampaignDetailMenuItemScript itemScript = _itemGOList[i].GetComponent<CampaignDetailMenuItemScript>();
                    // AnimCleared returns the time at which its animation ends, which delays the
                    // insertion of the first item.
                    delay = itemScript.AnimCleared(delayOfAnim);
                    doorFXSetTrigger = false;
                    break;
                }
            }
        }

        EnableEventOnMenu(_itemGOList, false);

        float delayInsertOver = PlayInsertFirstItemAnimation(delay);

        // The shine starts 0.25 seconds before the insertion ends, not earlier than 0; e.g. an
        // insertion ending at 1.0 starts it at 0.75.
        delay = Mathf.Max(0, delayInsertOver - 0.25f);

        CampaignDetailMenuItemScript itemScript0 = _itemGOList[0].GetComponent<CampaignDetailMenuItemScript>();
        delay = itemScript0.PlayShiningEffect(delay);

        // OnAnimationFinished makes the top item interactable again.
        itemScript0.Button.interactable = false;

        //튜토리얼이 완료된 경우에만 활성화한다. 
        if (TutorialManager.Instance.StateIsHigherOrEqualThan(TutorialStep.TutorialComplete))
        {
            if (ProgressionManager.Instance.PlayerData.DidFirstSync == false)
            {
                // Marked so this check runs only once for the player data.
                ProgressionManager.Instance.PlayerData.DidFirstSync = true;
                string lastUnlockedDungeon = ProgressionManager.Instance.PlayerData.GetLastUnlockedDungeonID(ProgressionManager.Instance.PlayerData.SelectedDifficulty);
                // addingFusion is raised only when the last unlocked dungeon at the selected
                // difficulty equals this specific id.
                if (!string.IsNullOrEmpty(lastUnlockedDungeon) && lastUnlockedDungeon == "ch01_cp01_dg_04")
                {
                    addingFusion = true;
                }
            }

            UpdateManager.Instance.EndDungeonReturnEvents(delayInsertOver, OnAnimationFinished, addingFusion, dungeonUnlockedFirst);
        }
        else
        {
            // Before the tutorial is complete the return events are skipped and
            // OnAnimationFinished is called directly once the insertion ends.
            DOVirtual.DelayedCall(delayInsertOver, () => OnAnimationFinished(null));
        }
    }


    protected override void OnChangeListDone()
    {
        base.OnChangeListDone();

        // The menu reports ready only after the base list change has finished.
        updateReadystate(true);
    }


    /// <summary>
    /// Locks or unlocks scroll input, all six footer buttons, and each item's Button component; the
    /// Button's interactable flag is left untouched.
    /// </summary>
    void EnableEventOnMenu(List<GameObject> list, bool state)
    {
        Utils.SetInputEventsEnables(_scroll.gameObject, state);

        MenuManager.Instance.FooterPanel.EnableFooterButton(state, state, state, state, state, state);

        for(int i = 0; i< list.Count; i++)
        {
            CampaignDetailMenuItemScript itemScript = list[i].GetComponent<CampaignDetailMenuItemScript>();
            itemScript.Button.enabled = state;
        }
    }

    /// <summary>
    /// Marks the return flow as done so re-entering this menu won't replay the unlock or focus
    /// animation.
    /// </summary>
    public override void OnMenuLeaving()
    {
        if (MenuManager.Instance.CurrentMissionRecord != null)
        {
            MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed = true;
        }
    }

    /// <summary>
    /// Ends the return flow: clears the animation flags, unlocks the top item, runs at most one
    /// follow-up tutorial or popup, then unlocks the menu and marks the record passed.
    /// </summary>
    void OnAnimationFinished(object sender)
    {
        // The callback may arrive after the player has moved to another menu; in that case nothing
        // is changed.
        if (MenuManager.Instance.CurrentMenu == this)
        {
            // Captured before the reset because the tutorial call below needs to know whether an
            // unlock animation just played.
            bool playDungeonUnlockingAnimCompleted = _playDungeonUnlockingAnimation;

            _playDungeonUnlockingAnimation = false;
            _playFocusOnAnimation = false;
            _doDisableEventsAtDisplay = false;

            CampaignDetailMenuItemScript itemScript = _itemGOList[0].GetComponent<CampaignDetailMenuItemScript>();
            itemScript.Button.interactable = true;

            if (TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))
            {
                TutorialManager.Instance.StartFusionTutorial();
            }
            else if (TutorialManager.Instance.CheckNotUnchainedTriggerCondition() == true)
            {
                _triggerUnchainTuto = true;
                if (TutorialManager.Instance.StateIs(TutorialStep.WaitForEnoughMonsters))
                {
                    // Advances the tutorial past the waiting step before showing the not-unchained
                    // tutorial.
                    TutorialManager.NextSubStep();
                }

                // Same bound as in OnDisplayed: a dungeon missing from the definition leaves the
                // index at Count and no tutorial is shown.
                if (_lastDungeonDoneIdx < _itemGOList.Count)
                {
                    var itemScript_ = _itemGOList[_lastDungeonDoneIdx].GetComponent<CampaignDetailMenuItemScript>();

                    TutorialManager.Instance.ShowNotUnchainedTuto(itemScript_.BonusCardSlot.transform,
                        _lastDungeonDoneIdx,
                        playDungeonUnlockingAnimCompleted ? 0 : _lastDungeonDoneIdx,
                        HandleTutoFinished);
                }
            }
            else if (TutorialManager.Instance.StateIs(TutorialStep.WaitForEnoughMonsters))
            {
                //뭘 호출하면 안된다.
            }
            else if (TutorialManager.Instance.CheckTriggerMonsterBoxFull())
            {
                TutorialManager.Instance.StartMonsterBoxFullTuto();
                // This return skips the unlocking of the menu and the marking of the record below.
                return;
            }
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
            else if (ProgressionManager.Instance.CheckDifficultyUnlockedCondition())
            {
                ProgressionManager.Instance.UnlockDifficulty();
            }
            else if (RatingPopUp.CheckDisplayConditions())
            {
                (PopUpManager.Instance.PushPopup("RatingPopUp") as RatingPopUp).Configure(null, null, null);
            }
            else if (RefillEnergyPopUp.CheckDisplayConditions())
            {
                PopUpManager.Instance.PushPopup("RefillPopUp");
            }

            // Reached by every branch except the monster box full one, so the menu is unlocked
            // even while another tutorial or popup is open.
            EnableEventOnMenu(_itemGOList, true);
            if (MenuManager.Instance.CurrentMissionRecord != null)
            {
                MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed = true;
            }
        }
    }

    /// <summary>
    /// Callback for the rating popup pushed from InitCampaignDetails; it clears the display lock
    /// and unlocks the menu.
    /// </summary>
    void OnRatingEnd(object sender)
    {
        _doDisableEventsAtDisplay = false;
        EnableEventOnMenu(_itemGOList, true);
    }
    void OnRatingEndFromAnimation(object sender)
    {
        EnableEventOnMenu(_itemGOList, true);
        if (MenuManager.Instance.CurrentMissionRecord != null)
        {
            MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed = true;
        }
    }

    /// <summary>
    /// Runs when the not-unchained tutorial closes; if an unlock animation was still pending, it
    /// plays at once without the usual delay.
    /// </summary>
    void HandleTutoFinished(object sender)
    {
        _triggerUnchainTuto = false;
        EnableEventOnMenu(_itemGOList, true);

        if (_playDungeonUnlockingAnimation)
        {
            DoDungeonUnlockingAnimation(0f);
        }
    }

    void ReturnFromDeepLinkToEvents()
    {
        DeepLinkManager.Instance.TravelTo("CampaignMenu/Events", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
    }

    void ReturnFromDeepLinkToCampaigns()
    {
        DeepLinkManager.Instance.TravelTo("CampaignMenu/Campaigns", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
    }

    /// <summary>
    /// Pops back when at least two menus are on the stack; otherwise there is no previous menu, so
    /// it swipes to the campaign menu.
    /// </summary>
    void ReturnAction()
    {
        if (MenuManager.Instance.MenuSize >= 2)
        {
            MenuManager.Instance.PopMenu();
        }
        else
        {
            MenuManager.Instance.GotoMenu("CampaignMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
        }
    }

    /// <summary>
    /// Fills the sub header for either an event or a story campaign and switches on only the
    /// matching header.
    /// </summary>
    void UpdateSubHeader()
    {
        if (_campaignDef == null || _campaignProg == null)
            return;

        if (SubHeader)
        {
            bool isEvent = _campaignDef is EventDefinition;
            SubHeader.transform.Find("CampaignHeader").gameObject.SetActive(!isEvent);
            SubHeader.transform.Find("EventHeader").gameObject.SetActive(isEvent);

            Image img = Utils.FindComponent<Image>(SubHeader, "EventHeader/CoverIMG");

            Text noRaidTxt = Utils.FindComponent<Text>(_subHeader, "NoRaidsText");
            // The no-raids text shows for any campaign whose definition is not raidable.
            noRaidTxt.gameObject.SetActive(!_campaignDef.Raidable);

            if (isEvent)
            {
                EventDefinition evtDef = _campaignDef as EventDefinition;
                Text title = Utils.FindComponent<Text>(_subHeader, "EventHeader/Title");
                title.text = LocalizationManager.Instance.Localize("$" + _campaignDef.Id + " - $difficulty_" + evtDef.difficulty.ToString().ToLower());

                // img_idx is the next free item slot and ends up one past the last slot used.
                int img_idx = 1;
                // The first slot shows a dungeon icon and the cleared count when the event
                // requires its dungeons, otherwise it holds the first quest item.
                SubHeader.transform.Find("EventHeader/EventItem1/ItemImage").gameObject.SetActive(!evtDef.NeedCompleteDungeons);
                SubHeader.transform.Find("EventHeader/EventItem1/DungeonIcon").gameObject.SetActive(evtDef.NeedCompleteDungeons);
                Color bad = Color.black;
                Color good = new Color(0.0f, 0.5f, 0.0f);

                if (evtDef.NeedCompleteDungeons)
                {
                    ++img_idx;
                    Text dungText = Utils.FindComponent<Text>(SubHeader, "EventHeader/EventItem1/Text");
                    dungText.text = _campaignProg.CountDungeonCleared() + "/" + evtDef.Dungeons.Count.ToString();
                    // The count turns green when every dungeon is cleared and stays black
                    // otherwise.
                    dungText.color = (_campaignProg.CountDungeonCleared() < evtDef.Dungeons.Count) ? (bad) : (good);
                }

                foreach (SpecialInventoryItem question in evtDef.QuestItemsToCollect)
                {
                    OfferDisplay dis = Utils.FindComponent<OfferDisplay>(SubHeader, "EventHeader/EventItem" + img_idx);
                    dis.InitWithValuable(new Valuable(ValuableType.SpecialItem, 1, question.Id));

                    Text itemText = Utils.FindComponent<Text>(SubHeader, "EventHeader/EventItem" + img_idx + "/Text");
                    long count = (_campaignProg as EventProgression).GetQuestItemCount(question.Id);
                    itemText.text = count + "/" + question.Count;
                    itemText.color = (count < question.Count) ? (bad) : (good);
                    img_idx++;
                }
                // Shows the used slots and centres them on x = -59 at 190 units apart; e.g.
                // img_idx 3 means two slots, offset by -95, at -154 and 36.
                for (int i = 0; i < 3; ++i)
                {
                    GameObject obj = SubHeader.transform.Find("EventHeader/EventItem" + (i + 1)).gameObject;
                    obj.SetActive(i + 1 < img_idx);

                    Vector3 pos = obj.transform.localPosition;
                    pos.x = -59 - 190 * ((img_idx - 2) * 0.5f) + i * 190;
                    obj.transform.localPosition = pos;
                }

                // A banner image, when set, takes precedence over the cover image, which is loaded
                // from the Events folder.
                if (string.IsNullOrEmpty(evtDef.BannerImage) == false)
                {
                    _alternativeBannerImage = true;
                    ImageManager.Instance.GetTexture(evtDef.BannerImage, onSpriteLoaded, true);
                }
                else
                {
                    _alternativeBannerImage = false;
                    ImageManager.Instance.GetTexture("Events/" + evtDef.Cover + ".jpg", onSpriteLoaded, true);
                }

                //Timer
                TimerText timer = Utils.FindComponent<TimerText>(SubHeader, "EventHeader/Timer");
                // The timer counts toward the event's finish time as computed by its progression.
                timer.ReferenceDate = (_campaignProg as EventProgression).GetFinishTime(evtDef);
            }
            else
            {
                LocalizedTextField title = Utils.FindComponent<LocalizedTextField>(_subHeader, "CampaignHeader/Title");

                Text diff = Utils.FindComponent<Text>(_subHeader, "CampaignHeader/Difficulty");
                // Without difficulty levels the difficulty label is blanked.
                if (ProgressionManager.DifficultyLevelsEnabled)
                {
                    diff.text = LocalizationManager.Instance.Localize("mode_" + ProgressionManager.Instance.PlayerData.SelectedDifficulty);
                    Difficulty selectedDifficulty = GlobalGameConfigManager.Instance.ApplicableDifficulty;
                    diff.color = Utils.ParseColor(selectedDifficulty.color);
                }
                else
                {
                    diff.text = string.Empty;
                }

                // Falls back to the campaign id when no caption is set.
                title.LocalizedText = _campaignDef.Caption != null ? _campaignDef.Caption : _campaignDef.Id;

                // Chests, common loot and rare loot are each shown as a percentage of what the
                // progression has collected.
                int numChest = CampaignsDefinitionManager.Instance.QuestIndex.CountChestsByRange(_campaignDef.Dungeons);
                int numLootCommon = _campaignDef.CountTotalLoots(true, false, false);
                int numLootRare = _campaignDef.CountTotalLoots(false, true, false);

                Text bonus = Utils.FindComponent<Text>(SubHeader, "CampaignHeader/ChestProgress/Text");
                // The percentage is floored, so 2 of 3 gives 66%. A total of 0 shows 0%.
                bonus.text = (numChest > 0 ? Mathf.FloorToInt(((float)_campaignProg.CountOpenedChest() / (float)numChest) * 100f) : 0) + "%";

                bonus = Utils.FindComponent<Text>(SubHeader, "CampaignHeader/CommonProgress/Text");
                bonus.text = (numLootCommon > 0 ? Mathf.FloorToInt(((float)_campaignProg.CountCommonLoot() / (float)numLootCommon) * 100f) : 0) + "%";

                bonus = Utils.FindComponent<Text>(SubHeader, "CampaignHeader/RareProgress/Text");
                bonus.text = (numLootRare > 0 ? Mathf.FloorToInt(((float)_campaignProg.CountRareLoot() / (float)numLootRare) * 100f) : 0) + "%";

                //스프라이트 지움
                img.sprite = null;
                // Campaign headers show no cover, so any texture loaded for a previous event
                // header is given back.
                ReleaseTexture();
                img.gameObject.SetActive(false);
            }

            // Font sizes are recomputed after all texts are set.
            BestFitStaticFont.UpdateFontSizes(SubHeader);
        }
    }

    /// <summary>
    /// Texture callback for the event header; it replaces any texture held before and shows the
    /// cover image.
    /// </summary>
    private void onSpriteLoaded(string texName, Texture2D tex)
    {
        ReleaseTexture();
        _texture = tex;

        Sprite spr;
        Image img = Utils.FindComponent<Image>(SubHeader, "EventHeader/CoverIMG");
        if (_alternativeBannerImage)
        {
            // The banner uses the whole texture, and the scale is reset to one.
            spr = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            img.gameObject.transform.localScale = Vector3.one;
        }
        else
        {
            // The cover drops its bottom 20 percent, since Unity sprite rects start at the bottom;
            // e.g. a height of 500 gives the rect from y 100 with height 400.
            int cutY = (int)(tex.height * 0.2f);
            spr = Sprite.Create(tex, new Rect(0, cutY, tex.width, tex.height - cutY), new Vector2(0.5f, 0.5f));
        }
        img.sprite = spr;
        img.gameObject.SetActive(true);
    }

    /// <summary>
    /// Hands the held texture back to ImageManager and forgets it.
    /// </summary>
    private void ReleaseTexture()
    {
        ImageManager.Instance.ReleaseTexture(_texture);
        _texture = null;
    }

    /// <summary>
    /// Gives back the texture and destroys the sub header created in Awake.
    /// </summary>
    void OnDestroy()
    {
        ReleaseTexture();

        Destroy(_subHeader);

    }       

    /// <summary>
    /// The menu system shows the header for this menu.
    /// </summary>
    public override bool NeedHeader
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// The footer is shown too; ManageFooterInteraction decides whether its buttons are enabled.
    /// </summary>
    public override bool NeedFooter
    {
        get
        {
            return true;
        }
    }
}
