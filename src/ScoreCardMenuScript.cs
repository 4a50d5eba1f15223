/*
 * Shows the end-of-dungeon score card for the current mission record. Awake fetches the record and
 * hides or resizes the treasure and unlock rows. Start then slides each row in with staggered
 * DOTween tweens while the counters tick up through the GoldValue, CommonLootValue, RareLootValue
 * and XPValue setters. Rewards are credited as rows finish: coins in GoldSlideComplete, and the
 * item or XP in TreasureSlideComplete. A delayed call with id "DelayCallOfMenu" then runs
 * CallNewMenu, which hands out campaign rewards, checks monster slots and routes onward through
 * ReturnToCampaignFlow. A first tap runs Skip and a second tap runs LeaveScoreCardMenu.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

public class ScoreCardMenuScript : MenuMonoBehaviour
{
	public override float ContentHeight { get { return base.ContentHeight; } }
    /// <summary>
    /// Seconds the finished card stays on screen before the automatic move on; Skip also compares
    /// the pending call's elapsed time against it.
    /// </summary>
    const float TimeToReadMenu = 2.5f;
	
	void Awake()
	{
		ResolveGameObjects();
		if(MenuManager.Instance.CurrentMissionRecord != null)
		{
			MissionRecord = MenuManager.Instance.CurrentMissionRecord;
		}
		else
		{
			MissionRecord = null;
		}
		// The treasure row is kept for a special item or positive XP. The unlocks row is kept only
		// for an unlocked dungeon, although UpdateInterface also fills unlock text for chapters
		// and campaigns.
		_isTreasure = !string.IsNullOrEmpty(_missionRecord.SpecialItem) || _missionRecord.XpGain > 0;
		_isUnlocks = _missionRecord.DungeonUnlocked != null;
	
		ReshapeInterface(_isTreasure,_isUnlocks);
	}
	
	void Start()
	{
		// The field starts true, so this reset selects the slower timings (0.4 s slide, 0.6 s
		// fill) for the row animations started below.
		_quickAnim = false;


		// Only the first tap reaches Skip, which swaps this listener for LeaveScoreCardMenu.
		gameObject.GetComponent<Button>().onClick.AddListener(Skip);

		UpdateInterface();

        // The returned end time is 1.0 s on a win (last delay 0.7 plus 0.3 rotation) and 0 on a
        // loss.
        float trumpEndTime = animateTrumpAndFlags(_missionRecord.Cleared);

		// On a loss, the gold key tutorial takes precedence over the generic loss one; on a win
		// only the silver key one can show. A true result sets the wait flag so the timed
		// CallNewMenu returns early, and HandleFirstTimeClosed leaves the card when the tutorial
		// closes.
		if(!_missionRecord.Cleared)
		{
			if(MazeScript.UsedAGoldKey && TutorialManager.Instance.ShowFirstTimeTutorial("LoseGoldKey", HandleFirstTimeClosed))
			{
				_waitManualLeaveCalled = true;
			}
			else if(TutorialManager.Instance.ShowFirstTimeTutorial("Lose", HandleFirstTimeClosed))
				_waitManualLeaveCalled = true;
		}
		else
		{
			if(MazeScript.ExitWithSilverKey && TutorialManager.Instance.ShowFirstTimeTutorial("ExitWithSilverKey", HandleFirstTimeClosed))
				_waitManualLeaveCalled = true;
		}

		// Stamps the last time the chosen ally was used, as UTC, and puts it on cool-down (bots
		// and no ally are skipped there).
		if( FriendManager.Instance.SelectedAlly != null )
			FriendManager.Instance.SelectedAlly.lastUse = System.DateTime.UtcNow;
		AlliesCacheManager.Instance.DeclareUsedAlly(FriendManager.Instance.SelectedAlly);

		// Rows are chained: each call returns when its fill ends, and that time becomes the next
		// row's delay. With normal timings gold slides 0–0.4 and fills 0.4–1.0, common loot ends
		// at 2.0 and rare loot at 3.0, so an XP row would end at 4.0.
		float result = animateScore(_goldLine.transform as RectTransform, "GoldValue", (long)MissionRecord.GoldAmount, 0.0f,GoldSlideComplete);
		result = animateScore(_commonLootLine.transform as RectTransform, "CommonLootValue", (long)MissionRecord.CommonLootNb, result);
		result = animateScore(_rareLootLine.transform as RectTransform, "RareLootValue", (long)MissionRecord.RareLootNb, result);

		// The XP row's counter calls TreasureSlideComplete itself, so no callback is passed; a
		// special item has no counter and gets the callback at the end of its slide.
		if( MissionRecord.XpGain > 0 )
			result = animateScore(_treasureLine.transform as RectTransform, "XPValue", MissionRecord.XpGain, result);
		else if( _isTreasure )
			result = animateText(_treasureLine.transform as RectTransform, result, TreasureSlideComplete);

		if(_isUnlocks)
		{
			result = animateText(_unlocksLine.transform as RectTransform,result,DoFireWorks);
		}


		// Waits for whichever ends later, the header or the rows, plus the reading time: rows
		// ending at 3.0 and the header at 1.0 give a call at 5.5 s. The id lets other methods kill
		// it by name.
		_nextMenuTweener = DOVirtual.DelayedCall(Mathf.Max(trumpEndTime,result)+TimeToReadMenu,CallNewMenu)
										.SetId("DelayCallOfMenu");

		updateReadystate();

        FrameRateController.Instance.DeclareActivity(5.0f);
	}
	/// <summary>
	/// Hides the footer on every readiness update, in line with NeedFooter being false, before the
	/// base handling runs.
	/// </summary>
	protected override void updateReadystate(bool ready = true)
	{
		MenuManager.Instance.HideFooter();
		base.updateReadystate(ready);
	}
	/// <summary>
	/// Closing the tutorial cancels the timed call and leaves through LeaveScoreCardMenu, which
	/// clears the wait flag so the CallNewMenu it schedules is no longer blocked.
	/// </summary>
	void HandleFirstTimeClosed(object sender, System.EventArgs e)
	{
		DOTween.Kill("DelayCallOfMenu");
		_nextMenuTweener = null;
		LeaveScoreCardMenu();
	}


	/// <summary>
	/// Callback for the texture requested in ReshapeInterface. It releases any earlier texture so
	/// only one is held, reports the load to balance RegisterObjectToLoad, and builds a sprite
	/// covering the whole texture with a centred pivot.
	/// </summary>
	void onSpecialItemSpriteLoaded(string texName, Texture2D tex) 
	{ 
		ReleaseTexture(); 
		_texture = tex;
		LoadingManager.Instance.ReportObjectLoaded(this);
		Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
		_treasureImage = Utils.FindComponent<Image>(gameObject, "Panel/Treasures/Icon");
		_treasureImage.sprite = sprite;
	}

	/// <summary>
	/// Shared by the texture callback and OnDestroy; _texture may still be null at either point if
	/// no load has completed.
	/// </summary>
	void ReleaseTexture() {
		ImageManager.Instance.ReleaseTexture(_texture);
		_texture = null;
	}
	void OnDestroy() { 
		ReleaseTexture(); 
	}

	/// <summary>
	/// Every path here is fixed and must match the menu's child hierarchy under this object.
	/// </summary>
	void ResolveGameObjects()
	{
		_panel = transform.FindChild("Panel").gameObject;

		_redBanner = Utils.FindComponent<Image>(_panel, "WinHeader/RedBanner");
		_title = Utils.FindComponent<LocalizedTextField>(_redBanner.gameObject, "TitleText");
		_dungeonName = Utils.FindComponent<LocalizedTextField>(_panel, "DungeonNameText");

		_goldLine = transform.FindChild("Panel/Gold").gameObject;
		_commonLootLine = transform.FindChild("Panel/CommonLoot").gameObject;
		_rareLootLine = transform.FindChild("Panel/RareLoot").gameObject;
		_treasureLine = transform.FindChild("Panel/Treasures").gameObject;
		_unlocksLine = transform.FindChild("Panel/Unlocks").gameObject;

		_goldText = Utils.FindComponent<Text>(gameObject, "Panel/Gold/Value");
		_commonLootText = Utils.FindComponent<Text>(gameObject, "Panel/CommonLoot/Value");
		_rareLootText = Utils.FindComponent<Text>(gameObject, "Panel/RareLoot/Value");
		_xpText = Utils.FindComponent<Text>(gameObject, "Panel/Treasures/XPValue");
		_treasureLootTitle = Utils.FindComponent<Text>(gameObject, "Panel/Treasures/Title");
		_treasureLootText = Utils.FindComponent<Text>(gameObject, "Panel/Treasures/Value");
		_unlocksTitle = Utils.FindComponent<Text>(gameObject, "Panel/Unlocks/Title");
		_unlocksText = Utils.FindComponent<Text>(gameObject, "Panel/Unlocks/Value");
	}


	/// <summary>
	/// Fills the static texts. The banner sprite and title key follow Cleared. A special item fills
	/// the treasure texts and blanks the XP text; otherwise XP starts at "0" for its counter.
	/// Unlock text takes the first non-null of chapter, campaign and dungeon.
	/// </summary>
	void UpdateInterface()
	{
		if( _missionRecord.theDungeon != null )
			DungeonName = _missionRecord.theDungeon.Caption;

		if(_missionRecord.Cleared)
		{
			Title = "$scorecard_title_win";
			_redBanner.sprite = _winningBanner;
		}
		else
		{
			Title = "$scorecard_title_lose";
			_redBanner.sprite = _losingBanner;
		}
		
		if(!string.IsNullOrEmpty(MissionRecord.SpecialItem))
		{
			_treasureLootTitle.text=LocalizationManager.Instance.Localize("scorecard_rare_treasure");
			_treasureLootText.text = LocalizationManager.Instance.Localize(MissionRecord.SpecialItem);
			_xpText.text = string.Empty;
		}
		else
		{
			_xpText.text = "0";
			_treasureLootTitle.text = string.Empty;
			_treasureLootText.text = string.Empty;
		}

		if(MissionRecord.ChapterUnlocked != null)
		{
			_unlocksTitle.text = LocalizationManager.Instance.Localize("scorecard_chapter_unlocked");
			_unlocksText.text = LocalizationManager.Instance.Localize(MissionRecord.ChapterUnlocked.Id);
		}
		else if(MissionRecord.CampaignUnlocked != null)
		{
			_unlocksTitle.text = LocalizationManager.Instance.Localize("scorecard_campaign_unlocked");
			_unlocksText.text = LocalizationManager.Instance.Localize(MissionRecord.CampaignUnlocked.Caption ?? MissionRecord.CampaignUnlocked.Id);
		}
		else if(MissionRecord.DungeonUnlocked != null)
		{
			_unlocksTitle.text = LocalizationManager.Instance.Localize("scorecard_dungeon_unlocked");
			string debugName = MissionRecord.DungeonUnlocked.Caption;
			_unlocksText.text = LocalizationManager.Instance.Localize(debugName);
		}
	}

	public MissionRecord MissionRecord
	{
		get
		{
			return _missionRecord;
		}
		set
		{
			_missionRecord = value;
		}
	}

	/// <summary>
	/// Decides where to go after the card. It runs again after each reward popup and after the
	/// full-inventory popup, so the branches are checked in order: clear reward, completion reward
	/// for non-event campaigns, then save and slot room. The reward flags are set before their
	/// popups show, so each re-entry falls through to the next branch.
	/// </summary>
	void CallNewMenu(){

		// Set while a first-time tutorial is open; the leave path clears it and calls back in
		// here.
		if(_waitManualLeaveCalled)
			return;

		PlayerProgressionModel playerData = ProgressionManager.Instance.PlayerProgression;
		CampaignProgression currentProgress = ProgressionManager.Instance.GetCurrentCampaignProgression();

		if(currentProgress != null && 
		   currentProgress.IsCleared(CampaignsDefinitionManager.Instance.CurrentCampaign) && 
		   !currentProgress.ClearedRewardGiven)
		{

			HandleCampaignClearedReward(currentProgress);
		}
		else if((CampaignsDefinitionManager.Instance.CurrentCampaign is EventDefinition) == false &&
			currentProgress != null && 
			currentProgress.IsCompleted(CampaignsDefinitionManager.Instance.CurrentCampaign) && 
			!currentProgress.CompletedRewardGiven)
		{
			HandleCampaignCompletedReward(currentProgress);
		}
		else
		{
			ProgressionManager.Instance.SaveProgressionToDisk();

			// Example: 28 monsters owned, 30 slots, 2 common and 1 rare gives 31 > 30, so the mini
			// shop opens instead of the unboxing menu.
			long monsterAdded = MissionRecord.RareLootNb + MissionRecord.CommonLootNb;

			if(playerData.CompressedData.MonstersInventory.Count+monsterAdded>playerData.CompressedData.TotalMonsterSlot)
			{
				MiniShopPopUp popup = PopUpManager.Instance.ShowMiniShop("scorecard_not_enough_room_title", "scorecard_not_enough_room_body","BoxSlotMiniShop","NOtEnoughSlotDungeonWin",PopUpManager.EPopUpAnimation.ScaleUp, 0f);
				popup.PopUpClosed += HandleInventoryFullPopUpClosed;
				popup.PopUpDeclined += HandleFullBoxDeclined;
			}
			else if(_missionRecord.CommonLootNb+_missionRecord.RareLootNb>0 || MissionRecord.SpecialItem == "StarBox")
			{
				MenuManager.Instance.GotoMenu("MonsterUnboxingMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
			}
			else
				ReturnToCampaignFlow();
		}
	}
	/// <summary>
	/// Only flags the record as short of room; it does not continue the flow itself.
	/// </summary>
	void HandleFullBoxDeclined(object sender)
	{
		_missionRecord.MonsterRoomMissing = true;
	}

	/// <summary>
	/// ClearedRewardGiven is set first so the CallNewMenu re-entry after the popup does not pay
	/// twice. JustBeenCleared, set further down, is what ReturnToCampaignFlow reads to pick the
	/// campaign menu for a cleared event.
	/// </summary>
	void HandleCampaignClearedReward(CampaignProgression campaignProgress)
	{
		campaignProgress.ClearedRewardGiven = true;

		ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("CompleteCampaign",
		                                                                  ProgressionManager.Instance.PlayerData.NormalDifficultyCampaignsCompleteCount);


		Valuable reward = CampaignsDefinitionManager.Instance.CurrentCampaign.GetClearReward();
		CampaignDefinition def = CampaignsDefinitionManager.Instance.CurrentCampaign;

		InboxManager.Instance.SendGameplayMessage("msg_reward_campaign_title","msg_reward_campaign_body","msg_reward_campaign_summary",new Gift("campaign_reward", reward),def.Caption ?? def.Id);

		if(def is EventDefinition && TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
		{
			EventDefinition evDef = def as EventDefinition;

			// The element is taken from the first substring match in the order Wood, Water, Fire,
			// Shadow, Light. CristalMine is checked only when none match, and it credits the
			// crystal challenge by the reward amount only when the reward item is a crystal.
			string baseName = def.Id;
			if(baseName.Contains("Wood"))
			{
				ProgressionManager.Instance.PlayerData.Challenges.AddWeekEventElement("wood");
			}
			else if(baseName.Contains("Water"))
			{
				ProgressionManager.Instance.PlayerData.Challenges.AddWeekEventElement("water");
			}
			else if(baseName.Contains("Fire"))
			{
				ProgressionManager.Instance.PlayerData.Challenges.AddWeekEventElement("fire");
			}
			else if(baseName.Contains("Shadow"))
			{
				ProgressionManager.Instance.PlayerData.Challenges.AddWeekEventElement("shadow");
			}
			else if(baseName.Contains("Light"))
			{
				ProgressionManager.Instance.PlayerData.Challenges.AddWeekEventElement("light");
			}
			else if(baseName.Contains("CristalMine") && reward.ItemId.Contains("Cristal"))
			{
				ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockItemCrystal",(int)reward.Amount.Value,false);
    		}
			
			// The challenge key combines the event id and its difficulty, so each event and
			// difficulty pair counts separately.
			ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge(string.Format("CompleteEvent_{0}_{1}",baseName,evDef.difficulty),1,false,true);
		}

		_missionRecord.JustBeenCleared = true;

		RewardPopup popup = PopUpManager.Instance.PushPopup("RewardPopup",0.0f,PopUpManager.EPopUpAnimation.ScaleUp) as RewardPopup;

		// Title precedence is event, then chapter unlock, then plain campaign.
		if(CampaignsDefinitionManager.Instance.CurrentCampaign is EventDefinition)
			popup.Title = "reward_event_title";
		else if(_missionRecord.ChapterUnlocked != null)
			popup.Title = "reward_chapter_title";
		else
			popup.Title = "reward_campaign_title";

		popup.Caption = "reward_body";
		popup.Reward = reward;

		popup.PopUpClosed += HandleCampaignRewardPopUpClosed;

	}




	/// <summary>
	/// Follows the clear-reward pattern, setting the flag before showing the popup, but sets no
	/// JustBeenCleared and updates no challenges.
	/// </summary>
	void HandleCampaignCompletedReward(CampaignProgression campaignProgress)
	{
		campaignProgress.CompletedRewardGiven = true;

		Valuable reward = CampaignsDefinitionManager.Instance.CurrentCampaign.GetFullyCompleteReward();


		RewardPopup popup = PopUpManager.Instance.PushPopup("RewardPopup",0.0f,PopUpManager.EPopUpAnimation.ScaleUp) as RewardPopup;

		if(CampaignsDefinitionManager.Instance.CurrentCampaign is EventDefinition)
			popup.Title = "completed_reward_event_title";
		else
			popup.Title = "completed_reward_campaign_title";
		
		popup.Caption = "completed_reward_body";
		popup.Reward = reward;
		
		CampaignDefinition def = CampaignsDefinitionManager.Instance.CurrentCampaign;
		
		InboxManager.Instance.SendGameplayMessage("msg_reward_campaign_completed_title","msg_reward_campaign_completed_body","msg_reward_campaign_completed_summary",new Gift("campaign_completed_reward", reward),def.Caption ?? def.Id);
		
		popup.PopUpClosed += HandleCampaignRewardPopUpClosed;
	}
	
	/// <summary>
	/// UnlockDifficulty may return another popup. This handler subscribes itself to it, so the
	/// chain repeats until none is returned, and then CallNewMenu re-evaluates the next step.
	/// </summary>
	void HandleCampaignRewardPopUpClosed(object sender)
	{
		DifficultyUnlockedPopupScript difficultyPopup = ProgressionManager.Instance.UnlockDifficulty();

		if( difficultyPopup != null)
		{
			difficultyPopup.PopUpClosed += HandleCampaignRewardPopUpClosed;
		}
		else
		{			
			CallNewMenu();
		}
	}
	/// <summary>
	/// Accept handler of the ally invite popup. Without friend room it only shows a message and the
	/// invite popup stays open. When SendInvite returns true, a loading popup waits for
	/// ContinueFlowAfterSyncInbox. Both later paths pass false so the invite is not offered again.
	/// </summary>
	void HandleInviteFriend(object sender)
	{
		if(FriendManager.Instance.EnoughFriendRoom())
		{
			PopUpManager.Instance.ClosePopup(sender as PopUpGeneric);

			if(InboxManager.Instance.SendInvite(FriendManager.Instance.SelectedAlly,ContinueFlowAfterSyncInbox))
			{
				_loadingPopup = (PopUpManager.Instance.PushPopup("LoadingPopUp",0.0f,PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp).Configure("askally_sendinvite");
			}
			else
				ReturnToCampaignFlow(false);
		}
		else
		{
			PopUpManager.Instance.ShowMessage("inboxmessage_nomorefriendroom_title","inboxmessage_nomorefriendroom_body");
		}
	}

	void HandleInviteFriendDeclined(object sender)
	{
		ReturnToCampaignFlow(false);
	}

	/// <summary>
	/// Closes the loading popup kept by HandleInviteFriend before moving on.
	/// </summary>
	void ContinueFlowAfterSyncInbox(object sender,System.EventArgs e)
	{
		_loadingPopup.ValidateAndClose();
		ReturnToCampaignFlow(false);
	}

	/// <summary>
	/// The ally step runs only for a cleared mission with a selected non-bot ally while the player
	/// is not isolated. Existing friends earn the used-friend bonus. Non-friends with no pending
	/// request and free friend room get the invite popup, and the flow resumes from its handlers
	/// with askFriend false.
	/// </summary>
	void ReturnToCampaignFlow(bool askFriend=true)
	{
		if(askFriend && FriendManager.Instance.SelectedAlly != null && 
		   !FriendManager.Instance.SelectedAlly.bot && 
		   !ProgressionManager.Instance.PlayerProgression.Isolated && 
		   _missionRecord.Cleared)
		{
			if(FriendManager.Instance.IsFriend(FriendManager.Instance.SelectedAlly.objectId,pending:false))
			{
				FriendManager.Instance.CreditUsedFriendBonus(FriendManager.Instance.SelectedAlly);
			}
			else if(FriendManager.Instance.IsFriend(FriendManager.Instance.SelectedAlly.objectId,pending:true) == false && 
			        FriendManager.Instance.EnoughFriendRoom() && 
			        ProgressionManager.Instance.PlayerProgression.Isolated == false)
			{
				AllyInvitePopUp popup = PopUpManager.Instance.PushPopup("AllyInvitePopUp",0.0f,PopUpManager.EPopUpAnimation.ScaleUp) as AllyInvitePopUp;
				popup.Configure(HandleInviteFriend,HandleInviteFriendDeclined);
				return;
			}
		}

		MenuManager.Instance.ResetTransitionalVariable();
		MenuManager.Instance.PlayMenuMusic(false);
		
		// Advancing this step first means the same call then reaches CheckIfPassToFusionTuto
		// below.
		if(TutorialManager.Instance.StateIs(TutorialStep.NextDungeonRail))
		{
			TutorialManager.Instance.SetState(TutorialStep.WaitForEnoughMonsters);
		}

		bool isComplete = ProgressionManager.Instance.GetCurrentEventIsComplete();
		CampaignDefinition currentCampaignDef = CampaignsDefinitionManager.Instance.CurrentCampaign;
		
		if(TutorialManager.Instance.StateIs(TutorialStep.WaitingEndDungeon2))
		{
			TutorialManager.Instance.CheckIfPassToEvoTuto();
		}
		else if(TutorialManager.Instance.StateIs(TutorialStep.WaitForEnoughMonsters))
		{
			TutorialManager.Instance.CheckIfPassToFusionTuto();
		}
		else if(TutorialManager.Instance.CheckEventsTutoTrigger())
		{
			TutorialManager.Instance.EventTutoStarted = true;
			MenuManager.Instance.GotoMenu("CampaignMenu",MenuManager.EMenuAnimation.OLDLEFTNEWUP);
			return;
		}



		// This is true only for events, and only when HandleCampaignClearedReward flagged the
		// record and the event's progression is cleared. A campaign unlock or a complete current
		// event also leads to the campaign menu; otherwise the detail menu is shown.
		bool justCleared = _missionRecord.JustBeenCleared && ((currentCampaignDef is EventDefinition) && ProgressionManager.Instance.GetCurrentCampaignProgression().IsCleared(currentCampaignDef));
		if(_missionRecord.CampaignUnlocked != null || isComplete || justCleared)
			MenuManager.Instance.GotoMenu("CampaignMenu",MenuManager.EMenuAnimation.OLDLEFTNEWUP);
		else
			MenuManager.Instance.GotoMenu("CampaignDetailMenu",MenuManager.EMenuAnimation.OLDLEFTNEWUP);
	}
	
	/// <summary>
	/// Trims loot to the free slots, with rare loot kept first. Example: 30 slots, 28 owned, 3
	/// rare, 2 common gives common = min(2, max(0, 30−31)) = 0 and rare = min(3, 2) = 2. The check
	/// in CallNewMenu then sees 30, not more than 30, and goes on.
	/// </summary>
	void HandleInventoryFullPopUpClosed(object sender)
	{
		PlayerProgressionModel playerData = ProgressionManager.Instance.PlayerProgression;

		MissionRecord.CommonLootNb = System.Math.Min(MissionRecord.CommonLootNb,System.Math.Max(0,playerData.CompressedData.TotalMonsterSlot-(playerData.CompressedData.MonstersInventory.Count+MissionRecord.RareLootNb)));
		MissionRecord.RareLootNb = System.Math.Min(MissionRecord.RareLootNb,System.Math.Max(0,playerData.CompressedData.TotalMonsterSlot-playerData.CompressedData.MonstersInventory.Count));

		CallNewMenu();
	}
	
	/// <summary>
	/// Each hidden row shrinks the panel by the gold row's height plus 10. When only the treasure
	/// row is hidden, the unlocks row moves up by the same amount to close the gap.
	/// </summary>
	void ReshapeInterface(bool treasure, bool unlocks)
	{
		float additionalSpace = (_goldLine.transform as RectTransform).rect.height + 10.0f;

		RectTransform panelRect  = _panel.transform as RectTransform;
		Vector2 panelSize = panelRect.sizeDelta;
		
		// A special item starts its icon load and hides the XP image; XP alone hides the item icon
		// and particles.
		if(!string.IsNullOrEmpty(_missionRecord.SpecialItem))
		{
			LoadingManager.Instance.RegisterObjectToLoad(this);
			ImageManager.Instance.GetTexture(Utils.ItemTextureFromId(MissionRecord.SpecialItem), onSpecialItemSpriteLoaded,true);
			Utils.FindComponent<Image>("Panel/Treasures/XPImage").gameObject.SetActive(false);
		}
		else if(_missionRecord.XpGain > 0)
		{
			Utils.FindComponent<Image>("Panel/Treasures/Icon").gameObject.SetActive(false);
			Utils.FindComponent<UIParticles>("Panel/Treasures/Particles").gameObject.SetActive(false);
		}
		
		if(!treasure)
		{
			_treasureLine.SetActive(false);
			panelSize.y -= additionalSpace;
		}
		
		if(!unlocks)
		{
			_unlocksLine.SetActive(false);
			panelSize.y -= additionalSpace;
		}
		else if(!treasure)
		{
			RectTransform transform = _unlocksLine.transform as RectTransform;
			Vector2 position = transform.localPosition;
			position.y += additionalSpace;
			transform.localPosition = position;
		}
		
		panelRect.sizeDelta = panelSize;
		
		
			
		// The reference size is the panel plus 100 on each side and 400 in height. The scale is
		// the smaller of ContentHeight over that height and 960 over that width, both divided by
		// ReScaleFactor. Example: panel 600×800, ContentHeight 1600, factor 1 gives min(1.33, 1.2)
		// = 1.2.
		Vector2 refRes = new Vector2(panelRect.sizeDelta.x + 2 * 100.0f, panelRect.sizeDelta.y + 400.0f);
		
		float frameFactor = ContentHeight / MenuManager.ReScaleFactor / refRes.y;
		float heighFactor = 960.0f / MenuManager.ReScaleFactor / refRes.x;
		
		float referedScale = Mathf.Min(frameFactor,heighFactor);
		
		// Only scales up: a factor below 1 leaves the panel at its current scale.
		if(referedScale < 1)
		{
			return;
		}
		Vector3 refered = Vector3.one * referedScale;
		panelRect.localScale = refered;
	}

	
	
	/// <summary>
	/// Parks the row at x = 960/ReScaleFactor, kills its older tweens, then slides it to x = 0
	/// after offset. A counter tween follows from the property's current value to newValue,
	/// starting when the slide ends. Both tweens are kept in scoreTweeners for Skip, and the return
	/// value is the end of the fill.
	/// </summary>
	float animateScore(RectTransform target,string settername , long newValue, float offset, TweenCallback func = null)
	{
		float slideTime = 0.0f;
		float fillTime = 0.0f;
		if(_quickAnim)
		{
			slideTime = 0.2f;
			fillTime = 0.2f;
		}
		else
		{
			slideTime = 0.4f;
			fillTime = 0.6f;
		}
		
		target.anchoredPosition = new Vector2(960 / MenuManager.ReScaleFactor,target.anchoredPosition.y);
		Utils.KillAllTweens(target);
		
		Tweener tween1 = target.DOAnchorPos( new Vector2(0,target.anchoredPosition.y),slideTime).SetEase(Ease.OutBack)
											 .SetDelay(offset)
											 .OnStart(PlaySlidingSound);

		scoreTweeners.Add(tween1);

		if(func != null)
			tween1.OnComplete(func);
		
		Tweener tween2 = null;
		switch(settername)
		{
		case "GoldValue":
			// Each step writes through the property setter, which updates the text and bumps it
			// when the final value is reached.
			tween2 = DOTween.To(()=> GoldValue,val => GoldValue = val,newValue,fillTime).SetEase(Ease.Linear)
				                                                            .SetDelay(offset+slideTime);
			// The tally sound plays only when there is something to count.
			if(newValue > 0)
				tween2.OnStart(() => PlayTallySound("tally_coins"));
			break;
		case "CommonLootValue":
			tween2 = DOTween.To(()=> CommonLootValue,val => CommonLootValue = val,newValue,fillTime).SetEase(Ease.Linear)
				                                                        .SetDelay(offset+slideTime);
			break;
		case "RareLootValue":
			tween2 = DOTween.To(()=> RareLootValue,val => RareLootValue = val,newValue,fillTime).SetEase(Ease.Linear)
				                                                            .SetDelay(offset+slideTime);
			break;
		case "XPValue":
			tween2 = DOTween.To(()=> XPValue,val => XPValue = val,newValue,fillTime).SetEase(Ease.Linear)
				                                                            .SetDelay(offset+slideTime);
			if(newValue > 0)
			{
				tween2.OnStart(() => PlayTallySound("tally_coins"));
				// Reaching the XP target credits it through TreasureSlideComplete.
				tween2.OnComplete(() =>TreasureSlideComplete());
			}
			break;
		default:
			Debug.LogWarning("Unknown Setter name for DotWeen Animation");
			break;
		}
		scoreTweeners.Add(tween2);
		
		// With normal timings, an offset of 1.0 returns 2.0.
		return offset+slideTime+fillTime;
	}

	public void PlaySlidingSound()
	{
		FrameRateController.Instance.DeclareActivity(2.0f);
		SoundManager.instance.PlaySoundStop("Sound/SoundFX/endscreen_whoosh", "ScoreCardWoosh");
	}

	public void PlayTallySound(string sound)
	{
		FrameRateController.Instance.DeclareActivity(2.0f);
		SoundManager.instance.PlaySoundStop("Sound/SoundFX/"+sound, "ScoreCardTally");
	}

	/// <summary>
	/// Runs when the gold row finishes sliding in, before its counter starts, and adds the mission
	/// gold to the player's coins.
	/// </summary>
	public void GoldSlideComplete()
	{
		ProgressionManager.Instance.AddCoins(_missionRecord.GoldAmount);
		if(MenuManager.Instance.HeaderPanel)
			MenuManager.Instance.HeaderPanel.UpdateHeader(0.4f);
	}

	/// <summary>
	/// Clears the record's DungeonReturnFlowPassed flag as the menu is left.
	/// </summary>
	public override void OnMenuLeaving()
	{
		_missionRecord.DungeonReturnFlowPassed = false;
	}

	/// <summary>
	/// An event that lists the special item counts it as a quest item in the event progression.
	/// Otherwise it goes to the player's special items unless it is a StarBox. For XP, a level-up
	/// shows its popup and kills the timed call, so the card does not move on by itself.
	/// </summary>
	public void TreasureSlideComplete()
	{		
		if(!string.IsNullOrEmpty(_missionRecord.SpecialItem))
		{
			bool sentToCampaignProgress = false;
			SoundManager.instance.PlaySound("Sound/SoundFX/endscreen_treasure_sound",1.0f,1.0f,0f);
			Utils.BumpAnim(_treasureImage.transform,loop:0);
			if(CampaignsDefinitionManager.Instance.CurrentCampaign is EventDefinition)
			{
				EventDefinition eventDef = CampaignsDefinitionManager.Instance.CurrentCampaign as EventDefinition;
				if( TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete) &&
				    eventDef.Id.Contains("CristalMine") && 
				    _missionRecord.SpecialItem.Value.Contains("Cristal"))
				{
					ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockItemCrystal",1,false);
				}
				if(eventDef.HasItem(_missionRecord.SpecialItem))
				{
					(ProgressionManager.Instance.GetCurrentCampaignProgression() as EventProgression).AddQuestItem(_missionRecord.SpecialItem,1);
					sentToCampaignProgress = true;
				}
			}
			if(!sentToCampaignProgress && _missionRecord.SpecialItem != "StarBox")
			{
				ProgressionManager.Instance.PlayerData.AddSpecialItem(_missionRecord.SpecialItem,1);
			}
            if (MenuManager.Instance.HeaderPanel)
                MenuManager.Instance.HeaderPanel.UpdateHeader(0.5f);
		}
		else if(_missionRecord.XpGain > 0)
		{
            bool leveledUp = ProgressionManager.Instance.PlayerProgression.AddXp(_missionRecord.XpGain);
            if (leveledUp)
            {
                LootFactory.Instance.LevelUpPopup();

                if (_nextMenuTweener != null)
                    _nextMenuTweener.Kill();
            }
            if (MenuManager.Instance.HeaderPanel)
                MenuManager.Instance.HeaderPanel.UpdateHeader(0.4f);
		}
	}

	/// <summary>
	/// Uses the same slide as animateScore but has no counter. The returned time still includes the
	/// fill time, so the rows keep equal spacing. The tween is not in scoreTweeners; Skip completes
	/// it through the row transforms.
	/// </summary>
	float animateText(RectTransform target, float offset, TweenCallback func = null)
	{
		float slideTime = 0.0f;
		float fillTime = 0.0f;

		if(_quickAnim)
		{
			slideTime = 0.2f;
			fillTime = 0.2f;
		}
		else
		{
			slideTime = 0.4f;
			fillTime = 0.6f;
		}

		target.anchoredPosition = new Vector2(960 / MenuManager.ReScaleFactor,target.anchoredPosition.y);
		Utils.KillAllTweens(target);

		target.DOAnchorPos(new Vector2(0.0f,target.anchoredPosition.y),slideTime)
					.SetEase(Ease.OutBack)
					.SetDelay(offset)
					.OnComplete(func)
					.OnStart(PlaySlidingSound);

		return offset+slideTime+fillTime;
	}
	
	/// <summary>
	/// The setter stores a localization key; the getter returns the displayed text, or null when no
	/// title field was found.
	/// </summary>
	public string Title
	{
		get
		{
			if(_title!=null)
			{
				return _title.text;
			}
			return null;
		}
		set
		{
			if(_title!=null)
			{
				_title.LocalizedText = value;
			}
		}
	}
	
	public string DungeonName
	{
		get
		{
			if(_title!=null)
			{
				return _dungeonName.text;
			}
			return null;
		}
		set
		{
			if(_title!=null)
			{
				_dungeonName.LocalizedText = value;
			}
		}
	}
	
	/// <summary>
	/// The getter returns -1 when _title was not resolved. The setter bumps the text once the
	/// record's nonzero total is reached and rewrites the text only on change.
	/// </summary>
	public long GoldValue
	{
		get
		{
			if(_title!=null)
            {
				return _gold;
            }
			return -1;
		}
		set
		{
            if (value == _missionRecord.GoldAmount &&
                value != 0)
            {
                Utils.KillAllTweens(_goldText.transform);

                Utils.BumpAnim(_goldText.transform);
            }

            if (_gold != value)
			{
				_goldText.text = value.ToString();
				_gold = value;
			}
		}
	}
	
	public long CommonLootValue
	{
		get
		{
			if(_title!=null)
            {
				return _commonLoot;
            }
			return -1;
		}
		set
		{
            if (value == _missionRecord.CommonLootNb &&
                value != 0)
            {
                Utils.KillAllTweens(_commonLootText.transform);

                Utils.BumpAnim(_commonLootText.transform);
            }

            // The loot counters play a tally sound on every change, while gold and XP play theirs
            // once when the counter starts.
            if ( _commonLoot != value)
			{
				_commonLootText.text = value.ToString();
				_commonLoot = value;
                PlayTallySound("endscreen_tally_sound");
			}
		}
	}
	
	public long RareLootValue
	{
		get
		{
			if(_title!=null)
            {
				return _rareLoot;
            }
			return -1;
		}
		set
		{
            if (value == _missionRecord.RareLootNb &&
                value != 0)
            {
                Utils.KillAllTweens(_rareLootText.transform);

                Utils.BumpAnim(_rareLootText.transform);
            }

            if (_rareLoot != value)
			{
				_rareLootText.text = value.ToString();
				_rareLoot = value;
                PlayTallySound("endscreen_tally_sound");
			}
		}
	}
	
	public long XPValue
	{
		get
		{
			if(_title!=null)
            {
				return _xp;
            }
			return -1;
		}
		set
		{
            if (value == _missionRecord.XpGain &&
                value != 0)
            {
                Utils.KillAllTweens(_xpText.transform);

                Utils.BumpAnim(_xpText.transform);
            }

            if (_xp != value)
			{
				_xpText.text = value.ToString();
				_xp = value;
			}
		}
	}

	/// <summary>
	/// Resets all six trumps to 180° and hides the six flags at their start angles. On a win, the
	/// trumps rotate to 126/138/150 with delays of 0.5/0.6/0.7, with left and right sharing values
	/// by index modulo 3. Each trump then squashes, and the flags appear and rotate by a relative
	/// amount.
	/// </summary>
	float animateTrumpAndFlags(bool win)
	{

		float duration = 0.3f;
		

		float[] angles_trump = {126, 138, 150};
		float[] angles_flags = {-68, -48, -187};
		float[] angles_flags_end = {89, 82, 158};
		float[] anim_offsets = {0.5f, 0.6f, 0.7f};
		GameObject[] trump = new GameObject[6];
		GameObject[] flags = new GameObject[6];
		float duration_flag;
		
		float endtime =0;
		trump[0] = _panel.transform.FindChild("WinHeader/RightFlags/Trump1").gameObject;
		trump[1] = _panel.transform.FindChild("WinHeader/RightFlags/Trump2").gameObject;
		trump[2] = _panel.transform.FindChild("WinHeader/RightFlags/Trump3").gameObject;
		trump[3] = _panel.transform.FindChild("WinHeader/LeftFlags/Trump1").gameObject;
		trump[4] = _panel.transform.FindChild("WinHeader/LeftFlags/Trump2").gameObject;
		trump[5] = _panel.transform.FindChild("WinHeader/LeftFlags/Trump3").gameObject;

		
		flags[0] = _panel.transform.FindChild("WinHeader/RightFlags/Flag1").gameObject;
		flags[1] = _panel.transform.FindChild("WinHeader/RightFlags/Flag2").gameObject;
		flags[2] = _panel.transform.FindChild("WinHeader/RightFlags/Flag3").gameObject;
		flags[3] = _panel.transform.FindChild("WinHeader/LeftFlags/Flag1").gameObject;
		flags[4] = _panel.transform.FindChild("WinHeader/LeftFlags/Flag2").gameObject;
		flags[5] = _panel.transform.FindChild("WinHeader/LeftFlags/Flag3").gameObject;

		//Initialize
		for(int i = 0; i<trump.Length;i++)
		{
			trump[i].transform.localEulerAngles = new Vector3(0,0,180);
		}
		for(int i = 0; i<flags.Length;i++)
		{
			flags[i].SetActive(false);
			flags[i].transform.localEulerAngles = new Vector3(0,0,angles_flags[i%angles_flags.Length]);
		}
		
		//Do the rotation of the trump
		if(win)
		{
			for(int i = 0; i<trump.Length;i++)
			{
				endtime = RotateTrump(trump[i],angles_trump[i%angles_trump.Length],duration,anim_offsets[i%anim_offsets.Length],false);
				DoPaPouinTrump(trump[i],0.4f,endtime);
			}
			
			// rotate the flags
			duration_flag = 0.3f;
			for(int i = 0; i<flags.Length;i++)
			{
				RotateTrump(flags[i],angles_flags_end[i%angles_flags_end.Length],duration_flag,anim_offsets[i%anim_offsets.Length],true);
			}
		}
		
		return endtime;
	}


	/// <summary>
	/// Activates the object, rotates it to an absolute angle or by a relative amount, and returns
	/// offset plus duration.
	/// </summary>
	float RotateTrump(GameObject Trump,float endRotationZ,float duration = 0.7f,float offset = 0.0f, bool isRelative = false)
	{
		Trump.SetActive(true);
		Trump.transform.DOLocalRotate(new Vector3(0,0,endRotationZ),duration).SetEase(Ease.OutBack)
											.SetRelative(isRelative)
										    .SetDelay(offset);
		return offset+duration;
	}
	
	/// <summary>
	/// Two back-to-back scale tweens go to 1.1×0.7 and then back to 1. For the first trump,
	/// starting at 0.8, they run 0.8–1.2 and 1.2–1.6; the returned end time is not used by the
	/// caller.
	/// </summary>
	float DoPaPouinTrump(GameObject Trump,float duration = 0.2f,float offset = 0.0f)
	{
		Trump.transform.DOScale(new Vector3(1.1f,0.7f,1),duration).SetEase(Ease.OutBounce)
									.SetDelay(offset);
		
		Trump.transform.DOScale(new Vector3(1,1,1),duration).SetEase(Ease.OutBounce)
									.SetDelay(offset+duration);
		
		return offset+duration*2;
	}
	
	/// <summary>
	/// Puts each firework instance on the UI_FX layer and moves it under FireworkSlot at pos
	/// without changing its size.
	/// </summary>
	void LaunchFireWorks(Vector3 pos)
	{
		GameObject fw = Object.Instantiate(_fireWorkPrefab) as GameObject;
		
		Utils.SetLayerRecursively(fw,LayerMask.NameToLayer("UI_FX"));
		
		Utils.KeepSizeButChangeParent(fw.transform,transform.FindChild("FireworkSlot"),pos);
	}
	
	/// <summary>
	/// Runs when the unlocks row finishes sliding in. Three bursts go off at the right, left and
	/// centre, 0.3 s apart. The sounds and bump play even without a prefab.
	/// </summary>
	void DoFireWorks()
	{
		SoundManager.instance.PlaySound("Sound/SoundFX/endscreen_unlock_sound",1.0f,1.0f,0f);
		Utils.BumpAnim(_unlocksLine.transform.FindChild("Image"));

		SoundManager.instance.PlaySound("Sound/SoundFX/fireworks",1.0f,1.0f,0f);
		float[] fireworks_delay = {0,0.3f,0.6f};
		
		Vector3[] positions = { new Vector3(350f,500f,0f),
								new Vector3(-350f,500f,0f),
								new Vector3(0,550f,0f)};

		if(_fireWorkPrefab != null)
		{
			for(int i = 0; i<fireworks_delay.Length;++i)
			{
				// A per-iteration copy is needed because a lambda capturing the shared loop
				// variable i would read 3 when it runs, past the end of positions.
				int indexCopie = i;

				DOVirtual.DelayedCall(fireworks_delay[i],() => LaunchFireWorks(positions[indexCopie]))
							.SetId("FireWorksCaller");
			}
		}

        FrameRateController.Instance.DeclareActivity(5.0f);
	}
	/// <summary>
	/// Clears the tutorial wait flag and removes its own listener, so further taps do nothing. It
	/// kills the timed call, completes pending firework calls and kills this object's tweens, then
	/// schedules CallNewMenu after 0.2 s under the same id.
	/// </summary>
	void LeaveScoreCardMenu()
    {
		_waitManualLeaveCalled = false;
		gameObject.GetComponent<Button>().onClick.RemoveListener(LeaveScoreCardMenu);
		
		DOTween.Kill("DelayCallOfMenu");
		DOTween.Kill("FireWorksCaller",true);

		Utils.KillAllTweens(this,true);
		Utils.KillAllTweens(gameObject,true);
		Utils.KillAllTweens(gameObject.transform,true);
		if(_nextMenuTweener != null)
		{
			_nextMenuTweener.Kill();
		}

		_nextMenuTweener = DOVirtual.DelayedCall(0.2f,CallNewMenu)
		.SetId("DelayCallOfMenu");
	}
	/// <summary>
	/// On the first tap the listener is swapped so the next tap leaves. A live timed call within
	/// its first 2.5 s is kept; otherwise it is replaced by a 1 s call. All tweens on this object,
	/// the rows and the score tweens are then completed, so the counters jump to their totals and
	/// crediting callbacks run now.
	/// </summary>
	void Skip()
    {
		gameObject.GetComponent<Button>().onClick.RemoveListener(Skip);
		gameObject.GetComponent<Button>().onClick.AddListener(LeaveScoreCardMenu);

		GameObject[] slides = new GameObject[]{_goldLine,_commonLootLine,_rareLootLine,_treasureLine,_unlocksLine};

		if(_nextMenuTweener != null && _nextMenuTweener.IsActive() && _nextMenuTweener.Elapsed(true) <= TimeToReadMenu)
		{
			_nextMenuTweener.Play();
		}
		else
		{
			if(_nextMenuTweener != null)
			{
				_nextMenuTweener.Kill();
			}
			_nextMenuTweener = DOVirtual.DelayedCall(1.0f,CallNewMenu)
				.SetId("DelayCallOfMenu");
		}

		List<Tween> allTweens = new List<Tween>();
		allTweens = DOTween.TweensByTarget(this,false);
		if(allTweens != null && allTweens.Count > 0 )
        {
			foreach(Tweener mover in allTweens)
			{
				if( mover.Equals(_nextMenuTweener))
					continue;
				
				mover.Play();
				mover.Complete();
			}
		}
		
		foreach(GameObject go in slides)
		{
			DOTween.Play(go.transform);
			DOTween.Complete(go.transform,false);
		}

		foreach(Tweener t in scoreTweeners)
		{
			t.Complete ();
		}
	}

	public override bool NeedHeader { get { return true; } }
	public override bool NeedFooter { get { return false; } }

	/// <summary>
	/// Calls back at once with null, with nothing to undo first.
	/// </summary>
	public override void GoBackAction (CallbackInvoker.EventCallback callBAck)
	{
		callBAck(null);
	}

	MissionRecord _missionRecord;
	GameObject _goldLine;
	GameObject _commonLootLine;
	GameObject _rareLootLine;
	GameObject _treasureLine;
	GameObject _unlocksLine;
	GameObject _panel;
	Image _redBanner;

	[SerializeField]
	Sprite _winningBanner;
	[SerializeField]
	Sprite _losingBanner;

	LocalizedTextField _title;
	LocalizedTextField _dungeonName;
	Text _goldText;
	Text _commonLootText;
	Text _rareLootText;
	Text _xpText;
	Text _treasureLootTitle;
	Text _treasureLootText;
	Text _unlocksTitle;
	Text _unlocksText;

	[SerializeField]
	GameObject _fireWorkPrefab;

	PopUpGeneric _loadingPopup;
	
	/// <summary>
	/// The pending delayed CallNewMenu. Skip and LeaveScoreCardMenu replace it; the tutorial close
	/// and a level-up kill it.
	/// </summary>
	Tween _nextMenuTweener;
	/// <summary>
	/// True selects 0.2 s timings; in this class it is only ever set to false, by Start.
	/// </summary>
	bool _quickAnim = true;

	bool _isTreasure = false;
	bool _isUnlocks = false;

	Image _treasureImage;
	Texture2D _texture;

	/// <summary>
	/// The last value shown by each counter, compared in the setters to skip redundant text
	/// updates.
	/// </summary>
	long _gold = 0;
	long _commonLoot = 0;
	long _rareLoot = 0;
	long _xp = 0;

	/// <summary>
	/// Set while a first-time tutorial is open, so the timed CallNewMenu returns early.
	/// </summary>
	bool _waitManualLeaveCalled = false;

	/// <summary>
	/// Slide and counter tweens from animateScore, which Skip completes.
	/// </summary>
	System.Collections.Generic.List<Tweener> scoreTweeners = new System.Collections.Generic.List<Tweener>();
}
