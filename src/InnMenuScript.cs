/*
 * Drives the inn home menu. Start wires the button listeners and shows or hides the optional
 * buttons based on tutorial step, player isolation, server flags and progress. It also attaches
 * numbered notification badges whose manager-event subscriptions OnDestroy removes. A static flag
 * shared by all instances marks the first display: header, footer and the button panel are held
 * back, then revealed in OnDisplayed. OnDisplayed either hands control to an active tutorial rail
 * or runs reward, PvP mask and notification checks. GiveEnlistRewards is static and calls itself
 * again when its reward popup closes, so consecutive enlist levels are granted one popup at a
 * time.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;
using DG.Tweening;

public class InnMenuScript : MenuMonoBehaviour
{
    public Button InboxButton;
    public Button DailyNewsButton;
    public Button AlliesButton;
    public Button EnlistButton;
    public Button FBConnectButton;
    public Button QuestThreadButton;
    public Button GPGSButton;

    public ContentImage QuestThreadPortrait;
    public Button QuestButton;
    public Button PvPButton;
    public Button FullScreenButton;

    /// <summary>
    /// Notification badges created in Start. Only _msgWidget is created whatever the tutorial
    /// state; the others exist only when the tutorial was complete at Start, so they can be null
    /// later.
    /// </summary>
    private NumberedNotificationWidget _msgWidget;
    private NumberedNotificationWidget _dcWidget;
    private NumberedNotificationWidget _newsWidget;
    private NumberedNotificationWidget _enlistWidget;
    private NumberedNotificationWidget _FBWidget;
    private NumberedNotificationWidget _QuestThreadWidget;
    private NumberedNotificationWidget _pvpWidget;

    /// <summary>
    /// Holds the menu buttons. On first display Start sizes it and hides it, then
    /// DisplayMenuButtons shows it and animates its size.
    /// </summary>
    public RectTransform _stretchingPanel;
    public GameObject _BG;

    public GameObject NewsButtonAnchor;
    public GameObject AlliesButtonAnchor;
    public GameObject EnlistButtonAnchor;
    public GameObject FBConnecttButtonAnchor;
    public GameObject GPGSButtonAnchor;

    /// <summary>
    /// Label on the PvP button, shown only by the below-minimum-level branch of
    /// ControlPvPButtonAccess with the required level filled in.
    /// </summary>
    [SerializeField]
    private Text _mevelMinIndicator;

    public GameObject ServiceMessageObject;
    public Text ServiceMessageText;

    // Set as true to enter the first time inn menu is shown
    private static bool _startingContext = true;
    /// <summary>
    /// While the flag is true the menu asks for no header or footer; DisplayHeaderAndFooter turns
    /// both on and clears the flag.
    /// </summary>
    public override bool NeedHeader { get { return !_startingContext; } }
    public override bool NeedFooter { get { return !_startingContext; } }
    public override MenuManager.EMenuAnimation SpecialAnim { get { return MenuManager.EMenuAnimation.OLDDOWNNEWUP; } }
    public override GameObject AlternativeBackground { get { return _BG; } }

    public void Awake()
    {
        // The flag stays true only at WaitForEnoughMonsters or TutorialComplete; any other step
        // clears it before display. Because the field is static, a cleared value carries over to
        // every later instance of this menu.
        if (!TutorialManager.Instance.StateIs(TutorialStep.WaitForEnoughMonsters) && !TutorialManager.Instance.StateIs (TutorialStep.TutorialComplete)) {
            _startingContext = false;
        }

    }

    /// <summary>
    /// Re-evaluates PvP access on each re-initialization, so the lock state follows the current
    /// level, monster count and server flag.
    /// </summary>
    public override void ReInit() {
        base.ReInit();
        ControlPvPButtonAccess();
    }

    /// <summary>
    /// The first matching condition decides. If the player is isolated or the tutorial is
    /// incomplete, the button is disabled. If PvP is off on the server, the level is below
    /// MinPvPLevel, or there are too few monsters, the button stays clickable but shows chains, and
    /// a click opens an explanatory popup. Otherwise the chains are hidden and a click opens PvP
    /// home. Each clickable branch clears all listeners first, so repeated calls leave exactly one
    /// handler.
    /// </summary>
    private void ControlPvPButtonAccess()
    {
        ConfigRegistry registry = UpdateManager.GetLocalRegistry();
        // Reset on every call, so an earlier disable does not persist once the first condition
        // stops matching.
        PvPButton.interactable = true;
        if (ProgressionManager.Instance.PlayerProgression.Isolated || !TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            // Only this branch makes the button non-interactable; it does not touch the existing
            // listeners.
            PvPButton.interactable = false;
            PvPButton.transform.FindChild("Chains").gameObject.SetActive(true);
        }
        else if (!registry.ServerBootData.version.PvPEnabled)
        {
            PvPButton.onClick.RemoveAllListeners();
            PvPButton.transform.FindChild("Chains").gameObject.SetActive(true);
            PvPButton.onClick.AddListener(()=>
                                                {
                PopUpManager.Instance.ShowMessage("pvp_notavailable_title", "pvp_notavailable_body", "ok_button");
            });
        }
        else if (ProgressionManager.Instance.PlayerProgression.XpLevel < ((long)GlobalGameConfigManager.Instance.GameConfig.MinPvPLevel))
        {
            // Example: with MinPvPLevel 10 and XpLevel 7, this branch runs; the label and the
            // popup body both receive "10" as their format argument.
            PvPButton.onClick.RemoveAllListeners();
            PvPButton.transform.FindChild("Chains").gameObject.SetActive(true);
            _mevelMinIndicator.gameObject.SetActive(true);
            _mevelMinIndicator.text = LocalizationManager.Instance.Format("ally_rank", new string[] { GlobalGameConfigManager.Instance.GameConfig.MinPvPLevel.ToString() });
            // Refits the font after the text changes so the formatted label fits its box.
            BestFitStaticFont.UpdateFontSize(_mevelMinIndicator);
            PvPButton.onClick.AddListener(()=>
                                                {
                PopUpManager.Instance.ShowMessage("pvp_cantenterpvplevel_title", LocalizationManager.Instance.Format("pvp_cantenterpvplevel_body", new string[] { GlobalGameConfigManager.Instance.GameConfig.MinPvPLevel.ToString() }), "ok_button");
            });
        }
        else if (!ProgressionManager.Instance.HasEnoughMonstersToEnterPVP())
        {
            PvPButton.onClick.RemoveAllListeners();
            PvPButton.transform.FindChild("Chains").gameObject.SetActive(true);
            PvPButton.onClick.AddListener(()=>
                                                {
                PopUpManager.Instance.ShowMessage("pvp_cantenterpvpmonster_title", "pvp_cantenterpvpmonster_body", "ok_button");
            });
        }
        else
        {
            PvPButton.onClick.RemoveAllListeners();
            // Only this branch hides the chains, so the button looks unlocked only when every
            // earlier check has passed.
            PvPButton.transform.FindChild("Chains").gameObject.SetActive(false);
            PvPButton.onClick.AddListener(()=>
            {
                PvPManager.Instance.OpenPvPHomeMenu(false, false);
            });
        }
    }

    void Start()
    {
        // Counts the optional buttons made visible (news, allies, enlist, Facebook). With all four
        // shown on a wide screen, the allies button is dropped further down.
        int filledButtons = 0;

        // The inbox button is wired unconditionally, unlike the gated buttons below.
        InboxButton.onClick.AddListener(() => { MenuManager.Instance.GotoMenu("InboxMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP); });

        ControlPvPButtonAccess();

        // Up to and including InboxMenuRail, the prompt text is blanked. After that it is bound to
        // a localization key.
        if (TutorialManager.Instance.StateIsLowerOrEqualThan(TutorialStep.InboxMenuRail))
        {
            Utils.FindComponent<Text>(_stretchingPanel.gameObject, "TapHere").text = string.Empty;
        }
        else
        {
            Utils.FindComponent<LocalizedTextField>(_stretchingPanel.gameObject, "TapHere").LocalizedText = "innmenu_taptoplay";
        }

        // Needs a completed tutorial and at least one configured quest thread; the null check
        // guards the Count read. The portrait is chosen from the player's quests in progress.
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete) && GlobalGameConfigManager.Instance.GameConfig.QuestThreads != null && GlobalGameConfigManager.Instance.GameConfig.QuestThreads.Count>0)
        {
            QuestThreadButton.gameObject.SetActive(true);
            QuestThreadButton.onClick.AddListener(HandleOpenQuestThread);
            UpdateQuestThreadPortrait();
        }
        else
            QuestThreadButton.gameObject.SetActive(false);

        // --------------------------------------------------------
        // Rapport du jour
        // --------------------------------------------------------
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete) && NewsManager.Instance.GetCurrentDailyNews().Count > 0)
        {
            // The news button counts only when there is at least one daily news entry.
            filledButtons++;
            NewsButtonAnchor.gameObject.SetActive(true);
            DailyNewsButton.onClick.AddListener(HandleOpenDailyNews);
        }
        else
        {
            NewsButtonAnchor.gameObject.SetActive(false);
        }

        // --------------------------------------------------------
        // Allies
        // --------------------------------------------------------
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete) && !ProgressionManager.Instance.PlayerProgression.Isolated)
        {
            filledButtons++;
            
            AlliesButtonAnchor.gameObject.SetActive(true);
            AlliesButton.onClick.AddListener(HandleAddAllies);
        }
        else
        {
            AlliesButtonAnchor.gameObject.SetActive(false);
        }


        // --------------------------------------------------------
        // Service message
        // --------------------------------------------------------

        ConfigRegistry registry = UpdateManager.GetLocalRegistry();
        // The registry is null-checked before its service message is read. The message value is
        // passed through Localize, so it acts as a localization key.
        if (registry != null && !string.IsNullOrEmpty(registry.ServerBootData.config.ServiceMessage))
        {
            ServiceMessageObject.SetActive(true);
            ServiceMessageText.text = LocalizationManager.Instance.Localize(registry.ServerBootData.config.ServiceMessage);
            BestFitStaticFont.UpdateFontSize(ServiceMessageText);
        }
        else
        {
            ServiceMessageObject.SetActive(false);
        }

        // --------------------------------------------------------
        // Enlist
        // --------------------------------------------------------
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete) && UpdateManager.GetLocalRegistry().ServerBootData.version.EnlistEnabled
            && !ProgressionManager.Instance.PlayerProgression.Isolated && ProgressionManager.Instance.PlayerProgression.XpLevel>3
            && ProgressionManager.Instance.PlayerData.EnlistRewardLevel < 4)
        {
            // Requires a completed tutorial, the server enlist flag, a non-isolated player above
            // level 3, and fewer than 4 reward levels claimed. These are the same gates
            // GiveEnlistRewards checks.
            filledButtons++;
            EnlistButtonAnchor.gameObject.SetActive(true);
            EnlistButton.onClick.AddListener(HandleEnlistAllies);
        }
        else
        {
            EnlistButtonAnchor.gameObject.SetActive(false);
        }

        // --------------------------------------------------------
        // Facebook connect
        // --------------------------------------------------------
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete) && !ProgressionManager.Instance.PlayerProgression.Isolated && string.IsNullOrEmpty(ProgressionManager.Instance.PlayerProgression.FBID))
        {
            // Shown only while no FBID is stored; UpdateFBButtonVisibility hides it again after a
            // connect attempt succeeds.
            filledButtons++;
            FBConnecttButtonAnchor.gameObject.SetActive(true);
            FBConnectButton.onClick.AddListener(HandleFBConnect);
        }
        else
        {
            FBConnecttButtonAnchor.gameObject.SetActive(false);
        }

        // In order to hide "ALLIES" and display the QuestThread if needed
        float screenRatio = (float)Screen.width / (float)Screen.height;
        // Example: a 1536x2048 screen gives a ratio of 0.75, above 0.565, so with all four buttons
        // shown the allies button is removed. A 1080x1920 screen gives 0.5625 and keeps it.
        if (filledButtons == 4 && screenRatio > 0.565f) // iPad proportion
        {
            // Listeners are cleared along with hiding the anchor, so the allies handler cannot
            // fire.
            AlliesButton.onClick.RemoveAllListeners();
            AlliesButtonAnchor.SetActive(false);
		}

        // The achievements button is always shown and wired, whatever the tutorial state.
        GPGSButtonAnchor.SetActive(true);
        GPGSButton.onClick.AddListener(OpenGPGSActivity);

        // Tapping the full-screen area outside the buttons goes to the campaign menu. OnDisplayed
        // disables this during rail tutorials.
        FullScreenButton.onClick.AddListener(()=>
            {
                MenuManager.Instance.GotoMenu("CampaignMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
            });

        // --------------------------------------------------------
        // Set notifications
        // --------------------------------------------------------
        // Messages
        _msgWidget = NumberedNotificationWidget.Instantiate(InboxManager.Instance.GetMessagesNumber, new Vector2(50, 50), InboxButton.transform.FindChild("Image/Icone"));
        // Each badge takes a count source, a position offset and a parent transform. Subscribing
        // OnSourceUpdate to a manager event refreshes the badge whenever that event fires.
        // OnDestroy removes every subscription made here.
        InboxManager.Instance.OnInboxUpdated += _msgWidget.OnSourceUpdate;

        // Defis
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete)) {
            QuestButton.onClick.AddListener(()=>
                {
                    MenuManager.Instance.GotoMenu("ChallengeMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
                });
            QuestButton.transform.FindChild("Image/Chains").gameObject.SetActive(false);
            // Counts uncompleted challenges, but it is refreshed by inbox updates rather than by a
            // challenge event.
            _dcWidget = NumberedNotificationWidget.Instantiate(ProgressionManager.Instance.PlayerData.Challenges.NumberOfUncompletedChallenges , new Vector2(50, 50), QuestButton.transform.FindChild("Image/Icone"));
			InboxManager.Instance.OnInboxUpdated += _dcWidget.OnSourceUpdate;
            
			// News notification
			_newsWidget = NumberedNotificationWidget.Instantiate(ProgressionManager.Instance.PlayerData.UnseenNewsNumber, new Vector2(55, 55), DailyNewsButton.transform.FindChild("Image"));
			// The news badge refreshes when the last seen news changes.
			NewsManager.Instance.OnLastNewsSeenUpdated += _newsWidget.OnSourceUpdate;

			// Enlist notification
			_enlistWidget = NumberedNotificationWidget.Instantiate(ProgressionManager.Instance.PlayerData.UnseenEnlistedPlayersNumber, new Vector2(55, 55), EnlistButton.transform.FindChild("Image"));
			InboxManager.Instance.OnInboxUpdated += _enlistWidget.OnSourceUpdate;
			// The enlist badge listens to two events, and both subscriptions are removed together
			// in OnDestroy.
			FriendManager.Instance.OnEnlistedFriendSeenNumberUpdated += _enlistWidget.OnSourceUpdate;

			// Facebook notification
			_FBWidget = NumberedNotificationWidget.Instantiate(ProgressionManager.Instance.PlayerData.FBConnectNotSeenWarning, new Vector2(55, 55), FBConnectButton.transform.FindChild("Image"));

			// QuestThread notification
			_QuestThreadWidget = NumberedNotificationWidget.Instantiate (ProgressionManager.Instance.PlayerData.QuestThreadClaimableNumber, new Vector2 (-55, 55), QuestThreadButton.transform.FindChild("Image"));
			// The negative x offset and mirrored x scale place the quest thread badge on the
			// opposite side from the others, flipped horizontally.
			_QuestThreadWidget.transform.localScale = new Vector3 (-1, 1, 1);

            // PvP notification
            _pvpWidget = NumberedNotificationWidget.Instantiate(ProgressionManager.Instance.DoEnablePvPWidget, new Vector2(96, 42), PvPButton.transform.FindChild("Images/Icone"));
            _pvpWidget.transform.localScale = new Vector3(1, 1, 1);
        }
        else {
            // Before the tutorial is complete, the quest button shows chains and gets no click
            // listener.
            QuestButton.transform.FindChild("Image/Chains").gameObject.SetActive(true);
        }

        // --------------------------------------------------------
        // Handle attract mode
        // --------------------------------------------------------
        UIComponentManager.Instance.MazeScript.StartAttractMode(AttractModeReady);

        // Example: with an inbox width of 200 and a quest width of 300, the panel becomes 500 by
        // 350 and is hidden until DisplayMenuButtons runs from OnDisplayed.
        if (_startingContext)
        {

                float menuButtonsWidth;


                    Vector2 anchorPos = (InboxButton.transform as RectTransform).sizeDelta;
                    menuButtonsWidth = anchorPos.x + (QuestButton.transform as RectTransform).sizeDelta.x;
                


                _stretchingPanel.sizeDelta = new Vector2(menuButtonsWidth, 350);
                _stretchingPanel.gameObject.SetActive(false);
            
        }
    }
	/// <summary>
	/// Opens the Google Play achievements screen.
	/// </summary>
	void OpenGPGSActivity()
	{
		GooglePlayManager.Instance.ShowAchievementsUI();
	}

    /// <summary>
    /// Passed to StartAttractMode as its completion callback; it marks the menu ready once attract
    /// mode is set up.
    /// </summary>
    private void AttractModeReady()
	{
		updateReadystate (true);
	}

	/// <summary>
	/// Coroutine that marks the menu ready half a second after it is started.
	/// </summary>
	IEnumerator Wait()
	{
		yield return new WaitForSeconds (.5f);
		updateReadystate (true);
	}

    /// <summary>
    /// Each tutorial rail step hands control to TutorialManager and skips the rest. The
    /// first-display reveal, reward, PvP mask and notification logic runs only outside those steps.
    /// Quest completion is notified in every case.
    /// </summary>
    public override void OnDisplayed()
    {

        base.OnDisplayed();

        if (TutorialManager.Instance.StateIs(TutorialStep.InboxMenuRail))
        {
            // Disables the full-screen tap so the rail cannot be bypassed by jumping to the
            // campaign menu.
            FullScreenButton.enabled = false;
            TutorialManager.Instance.StartInboxRail();
        }
        else if (TutorialManager.Instance.StateIs(TutorialStep.TeamBuildingRail))
        {
            TutorialManager.Instance.StartTeamBuildingRail();
        }
        else if (TutorialManager.Instance.StateIs(TutorialStep.NextDungeonRail))
        {
            TutorialManager.Instance.StartNextDungeonTutorial();
        }
        else if (TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))
        {
            TutorialManager.Instance.ContinueFusionTutoFromInnMenu();
        }
        else if (TutorialManager.Instance.StateIs(TutorialStep.WaitingEndDungeon2))
        {
           TutorialManager.Instance.StartSecondDungeonTutorial();
        }
        else if (TutorialManager.Instance.StateIs(TutorialStep.EvoTutoRail))
        {
            TutorialManager.Instance.ContinueEvoTutoFromInnMenu();
        }
        else if (TutorialManager.Instance.StateIs(TutorialStep.GachaRail))
        {
            TutorialManager.Instance.StartGachaTutorial();
        }
        else
        {
            if (_startingContext)
            {
                DisplayHeaderAndFooter();

                // Header and footer appear at once, and the button panel follows 0.1 seconds
                // later.
                DOVirtual.DelayedCall(0.1f, DisplayMenuButtons);
            }

            // If first time played, give the reward
            if (!UpdateManager.GetLocalRegistry().IsFTUVersion && ProgressionManager.Instance.PlayerProgression.XpLevel <= 3 && !TutorialManager.Instance.IsFirstTimeTutoPlayed("TutorialReward"))
            {
                // Requires a build that is not FTU, player level 3 or lower, and the
                // TutorialReward flag not yet set. The callback then checks the special gift.
                TutorialManager.Instance.OnFullInstallCompleted(TutoCompleteRewardDialogueCallback);
            }
            else if (TutorialManager.Instance.NeedApplyTutoMaskToPvpButton){
                // The full-screen tap is disabled while the mask points the player at the PvP
                // button.
                FullScreenButton.enabled = false;
                TutorialManager.Instance.ShowMaskOnPvPButton(PvPButton);
            }
            else
            {

                // Runs only when neither the reward nor the PvP mask step applies on this display.
                NotificationsHandler.Instance.AuthorizeNotifications();
			    InAppManager.Instance.CheckPendingPurchaseValidations();
            }
        }

        // Runs after any branch above, including the tutorial rails.
        ProgressionManager.Instance.PlayerData.NotifyQuestCompletion();
    }



    /// <summary>
    /// Calls the reward callback directly; both arguments are unused there, so nulls are passed.
    /// </summary>
    private void PromptSpecialGift()
    {
        TutoCompleteRewardDialogueCallback(null, null);

    }

    /// <summary>
    /// Grants the configured special gift at most once. The GotSpecialGift flag is set before the
    /// device check, so the check runs only once per player even when the device does not match.
    /// </summary>
    private void TutoCompleteRewardDialogueCallback(object sender, EventArgs e)
    {
        if (GlobalGameConfigManager.Instance.GameConfig.SpecialGift != null && !TutorialManager.Instance.IsFirstTimeTutoPlayed("GotSpecialGift"))
        {
            TutorialManager.Instance.SetFirstTimeTutorial("GotSpecialGift", true);

            {

                // Enable gift only if device is a Sony or a Xperia
                string model=null;
                // In the editor the lowercased platform name is matched instead of a device model,
                // so a Windows editor matches the "windowseditor" entry below.
                if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor)
                    model = Application.platform.ToString().ToLower();
                else
                    model = SystemInfo.deviceModel.ToLower();
                Debug.Log("Check to special gift the device :: " + model);
                if (model.Contains("sony") || model.Contains("xperia") || model.Contains("windowseditor"))
                {
                    AnalyticsManager.Instance.TrackDesign("ClaimSonySpecialGift", new string[] { "deviceModel", model });

                    PopUpManager.Instance.PushPopup("SpecialGiftPopup");

                }
            }

        }

    }

    /// <summary>
    /// Awards at most one enlist level per call: if the enlisted count reaches the threshold for
    /// the current level, it shows a popup, mails the gift, increments the level and saves. Example
    /// with thresholds 1, 3, 5, 10 and 4 enlisted at level 0: level 0 is granted, and closing the
    /// popup grants level 1. Level 2 needs 5, so it stops there.
    /// </summary>
    public static void GiveEnlistRewards ()
    {
        // Initialization
		if (!TutorialManager.Instance.StateIs (TutorialStep.TutorialComplete) || !UpdateManager.GetLocalRegistry ().ServerBootData.version.EnlistEnabled
			|| ProgressionManager.Instance.PlayerProgression.Isolated || ProgressionManager.Instance.PlayerProgression.XpLevel<4) {
			// The same gates as the enlist button in Start; XpLevel below 4 is the opposite of
			// XpLevel above 3.
			return;
		}
        int currentLength = ProgressionManager.Instance.PlayerData.EnlistedPlayers.Count;
        int currentLevel = ProgressionManager.Instance.PlayerData.EnlistRewardLevel;

        // Check if we are not at max level yet
        if (currentLevel < 4)
        {
            // Indexed by the current level, so EnlistedNeededForRewardLevel must hold at least 4
            // entries.
            int enlistedNeeded = GlobalGameConfigManager.Instance.GameConfig.EnlistedNeededForRewardLevel[currentLevel];

            // If enough enlisted players
            if (currentLength >= enlistedNeeded)
            {
                // Show a popup congratulating the player and show him the reward he won
                RewardPopup rewardPopup = PopUpManager.Instance.PushPopup("RewardPopup", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as RewardPopup;
                // The threshold fills the format placeholder in both the localized title and
                // caption.
                rewardPopup.Title = string.Format(LocalizationManager.Instance.Localize("enlist_reward_title"), enlistedNeeded);
                rewardPopup.Caption = string.Format(LocalizationManager.Instance.Localize("enlist_reward_body"), enlistedNeeded);
                
                // Give the reward
                Valuable val = null;
                // Level 0 gives a potion item count, levels 1 and 2 give diamond amounts, and
                // level 3 gives one unit.
                switch (currentLevel)
                {
                    case 0:
                        val = new Valuable(ValuableType.SpecialItem, GlobalGameConfigManager.Instance.GameConfig.EnlistNumPotions, "FireBottle");

                        break;

                    case 1:
                        val = new Valuable(ValuableType.Diamond, (long)GlobalGameConfigManager.Instance.GameConfig.EnlistHCPrize1);
                        break;

                    case 2:
                        val = new Valuable(ValuableType.Diamond, (long)GlobalGameConfigManager.Instance.GameConfig.EnlistHCPrize2);
                        break;

                    case 3:
                        val = new Valuable(GlobalGameConfigManager.Instance.GameConfig.EnlistUnitPrize, 1);
                        break;
                }

                rewardPopup.Reward = val;

                // Re-entry point: when the popup closes, the next level is checked against the
                // same enlisted count.
                rewardPopup.PopUpClosed += a => GiveEnlistRewards();

				// The reward is delivered through an inbox message carrying this gift; assigning
				// it to the popup only displays it.
				Gift giftToBeDelivered = new Gift ("EnlistGift", val);

                // mail the enlist reward
                InboxManager.Instance.SendGameplayMessage("msg_enlist_reward_title",
                                                          "msg_enlist_reward_body",
                                                          "msg_enlist_reward_summary",
                                                          giftToBeDelivered,
                                                          new string[] { enlistedNeeded.ToString() });

                // Increment the enlist level
                ProgressionManager.Instance.PlayerData.EnlistRewardLevel++;

                // Saved right after the increment so a claimed level is not granted again after a
                // restart.
                ProgressionManager.Instance.SaveProgressionToDisk(false);

                // analytics
                AnalyticsManager.Instance.TrackDesign("ReachNewEnlishLevel", new string[]{"GiftLevel", ProgressionManager.Instance.PlayerData.EnlistRewardLevel.ToString(), "Gift", val.CaptionWithAmount});
            }
        }
    }

    /// <summary>
    /// Two 0.2 second tweens run in sequence: the first brings the width to 0 at height 350, then,
    /// after a 0.2 second delay, the second brings the size to zero.
    /// </summary>
    void DisplayMenuButtons()
    {
        _stretchingPanel.gameObject.SetActive (true);
        _stretchingPanel.DOSizeDelta (new Vector2 (0, 350), 0.2f).SetEase (Ease.OutQuad);
        _stretchingPanel.DOSizeDelta (Vector2.zero, 0.2f).SetDelay (0.2f).SetEase (Ease.OutQuad);
    }

	/// <summary>
	/// Clearing the static flag makes NeedHeader and NeedFooter return true from now on.
	/// </summary>
	public void DisplayHeaderAndFooter()
	{
		MenuManager.Instance.HeaderVisible = true;
        MenuManager.Instance.SubHeader = null;
		MenuManager.Instance.FooterVisible = true;
		_startingContext = false;
	}

    void Update()
    {

    }

    private void HandleOpenDailyNews()
    {
        AnalyticsManager.Instance.TrackDesign("DailyNewsFromHome");
        AnalyticsManager.Instance.TrackDesign("OpenDailyNews", new string[] { "Auto", "false" });
        // Static flag set before navigating, so the empty context menu opens with the daily news
        // shown.
        EmptyContextMenu.forceNewsDisplay = true;
        MenuManager.Instance.GotoMenu("EmptyContextMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
    }

    void HandleAddAllies()
    {
        AnalyticsManager.Instance.TrackDesign("AddAlliesFromHome");
        // Opens the ally code popup with an empty prefilled code.
        EnterAllyCodePopUp popup = PopUpManager.Instance.PushPopup("EnterAllyCodePopUp") as EnterAllyCodePopUp;
        popup.Configure(string.Empty);
    }

    void HandleEnlistAllies()
    {
        AnalyticsManager.Instance.TrackDesign("EnlistFromHome");

        EnlistPopup popup = PopUpManager.Instance.PushPopup("EnlistPopUp") as EnlistPopup;
        popup.Configure();
    }

    void HandleFBConnect()
    {
        AnalyticsManager.Instance.TrackDesign("FBConnectFromHome");

        FacebookConnectPopUp popup = PopUpManager.Instance.PushPopup("FacebookConnectPopUp") as FacebookConnectPopUp;
        // UpdateFBButtonVisibility runs as the popup callback. The badge is refreshed here as soon
        // as the popup opens.
        popup.Configure(new PopUpGeneric.CallbackHandler(UpdateFBButtonVisibility));
        _FBWidget.UpdateWidget();
    }

    /// <summary>
    /// Can only hide the anchor, using the same conditions as Start; it never shows it.
    /// </summary>
    public void UpdateFBButtonVisibility (object sender)
    {
        if (!TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete) || ProgressionManager.Instance.PlayerProgression.Isolated || !string.IsNullOrEmpty(ProgressionManager.Instance.PlayerProgression.FBID))
        {
            FBConnecttButtonAnchor.gameObject.SetActive(false);
        }
    }

	void HandleOpenQuestThread()
    {
        MenuManager.Instance.GotoMenu("QuestThreadMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
    }

    /// <summary>
    /// Walks the quests in progress. The first quest whose thread is unlocked and claimable sets
    /// the path, using the thread portrait or "Portraits/" plus the thread id, and stops the loop.
    /// Otherwise the default path stays. The first quest's thread portrait is kept as a fallback
    /// for a null path. Example: a claimable thread with id "T1" and no portrait gives
    /// "Portraits/T1.png".
    /// </summary>
    private void UpdateQuestThreadPortrait()
    {
        string portraitPath = "Portraits/AriannaThread.png";
        string placeHolderPortrait = null;
        foreach(QuestProgression q in ProgressionManager.Instance.PlayerData.Challenges.QuestsInProgress)
        {
            QuestThread _qt = GlobalGameConfigManager.Instance.GetThreadFromID(q.ThreadID);
            if(placeHolderPortrait == null)
            {
                placeHolderPortrait = _qt.Portrait;
            }
            if(portraitPath == null &&  !q.ThreadComplete && !_qt.IsLocked)
            {
                portraitPath = _qt.Portrait;
            }
            if(!_qt.IsLocked && q.IsClaimable)
            {
                portraitPath = _qt.Portrait ?? "Portraits/"+ _qt.Id +".png";
                break;
            }
        }
        if(portraitPath == null)
        {
            portraitPath = placeHolderPortrait;
        }
        // The check is case-sensitive, so a path ending in ".PNG" still gets ".png" appended.
        if(!portraitPath.EndsWith(".png"))
        {
            portraitPath += ".png";
        }
        QuestThreadPortrait.ImagePath = portraitPath;
    }

    /// <summary>
    /// Stops the demo dungeon and removes the badge subscriptions. UIComponentManager and its maze
    /// are null-checked first.
    /// </summary>
    public void OnDestroy()
    {
        if (UIComponentManager.Instance!=null && UIComponentManager.Instance.MazeScript != null)
            UIComponentManager.Instance.MazeScript.SetDemoDungeonActive(false);
        
        // The widget subscriptions made in Start are removed from their managers here.
        if (_msgWidget != null)
            InboxManager.Instance.OnInboxUpdated -= _msgWidget.OnSourceUpdate;

        // These null checks matter because this widget and the ones below exist only when Start
        // ran with the tutorial complete.
        if (_dcWidget != null)
           InboxManager.Instance.OnInboxUpdated -= _dcWidget.OnSourceUpdate;

        if (_newsWidget != null)
            NewsManager.Instance.OnLastNewsSeenUpdated -= _newsWidget.OnSourceUpdate;

        if (_enlistWidget != null)
        {
            InboxManager.Instance.OnInboxUpdated -= _enlistWidget.OnSourceUpdate;
            FriendManager.Instance.OnEnlistedFriendSeenNumberUpdated -= _enlistWidget.OnSourceUpdate;
        }

    }

    /// <summary>
    /// Back asks for confirmation to quit, and the accept handler is UserAcceptedGameExit. The
    /// callback is invoked immediately, without waiting for the player's answer.
    /// </summary>
    public override void GoBackAction(CallbackInvoker.EventCallback callBAck)
    {

        QuestionPopUp popup = PopUpManager.Instance.PushPopup("QuestionPopUp") as QuestionPopUp;
        popup.Configure("quitpopup_title", "quitpopup_body", "no_button", "yes_button", null, UserAcceptedGameExit);
        callBAck.Invoke(null);
    }

    private void UserAcceptedGameExit(object sender)
    {
        Debug.Log("Game has quit");
        // Quits the application.
        Application.Quit();

    }

   
}
