/*
 * Drives one dungeon entry in a campaign detail list. It fills in the title banner, energy cost,
 * chest count, loot slots, bonus loot and status flags from a dungeon definition and the player's
 * progress on it, and it handles the start and raid buttons. The start path stores the chosen
 * dungeon in the campaign manager, loads it and opens ally selection, first showing a
 * monster-box-full popup when needed. The raid path checks energy and raid tickets and opens a
 * raid popup; on validation it spends energy and tickets, rolls gold, XP and drop counts from the
 * dungeon's economy data, and jumps to the score card menu with a ready mission record. Tween
 * helpers stamp the cleared or completed flag and play a shine during menu transitions.
 */
using System;
using Amazing.Maze_Generator;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class CampaignDetailMenuItemScript : IListItem
{
	[SerializeField]
	private Material _shiningMaterial;

	private DungeonDefinition _dungeonDefinition;

	private MazeProgression _mazeProgression;

	private GameObject _panel;

	private LocalizedTextField _title;

	private Image _titleBanner;

	private DungeonThumbnailScript _dungeonThumbnail;

	private Text _chestCompletion;

	private Text _stepCounter;

	private GridLayoutGroup _lootGrid;

	private MenuMonsterCardScript _bonusLootCard;

	private GameObject _bonusCardSlot;

	private GameObject _bonusLootLock;

	private GameObject _newFlag;

	private GameObject _clearedFlag;

	private GameObject _completedFlag;

	private Button _startDungeonButton;

	private Button _raidDungeonButton;

	private UIParticles _particle;

	/// <summary>
	/// Number of runs in the current raid; replaced by the raid popup's choice before StartRaid
	/// reads it.
	/// </summary>
	private int _raidCount = 1;

	public DungeonDefinition DungeonDefinition
	{
		get
		{
			return this._dungeonDefinition;
		}
		set
		{
			this._dungeonDefinition = value;
		}
	}

	public MazeProgression MazeProgression
	{
		get
		{
			return this._mazeProgression;
		}
		set
		{
			this._mazeProgression = value;
		}
	}

	public GameObject BonusCardSlot
	{
		get
		{
			return this._bonusCardSlot;
		}
	}

	public Button Button
	{
		get
		{
			return this._startDungeonButton;
		}
	}

	private void Awake()
	{
		// Children are resolved first because the listeners and the flag reset below need the
		// buttons and flags; all three flags start hidden.
		this.ResolveGameObjects();
		this._startDungeonButton.onClick.AddListener(new UnityEngine.Events.UnityAction(this.OnClick));
		this._raidDungeonButton.onClick.AddListener(new UnityEngine.Events.UnityAction(this.OnRaidClick));
		this.ToogleFlags(false, false, false);
	}

	/// <summary>
	/// Checks run in order: too little energy for one run opens the refill popup, no raid ticket
	/// opens the VIP popup, otherwise the dungeon becomes current and the raid popup gets this
	/// item's energy cost and dungeon id. StartRaid later reads the CurrentDungeon set here.
	/// </summary>
	private void OnRaidClick()
	{
		if (ProgressionManager.Instance.PlayerData.CurrentEnergy < this.EnergyCounter)
		{
			PopUpManager.Instance.PushPopup("RefillPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp);
		}
		else if (ProgressionManager.Instance.PlayerData.GetSpecialItemCount("RaidTicket") == 0L)
		{
			VIPLowStatusPopUp vIPLowStatusPopUp = PopUpManager.Instance.PushPopup("VIPLowStatusPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as VIPLowStatusPopUp;
			vIPLowStatusPopUp.Configure();
		}
		else
		{
			CampaignsDefinitionManager.Instance.CurrentDungeon = this.DungeonDefinition;
			RaidPopupScript raidPopupScript = PopUpManager.Instance.PushPopup("RaidPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as RaidPopupScript;
			raidPopupScript.Configure(this.EnergyCounter, this._dungeonDefinition.Id);
			raidPopupScript.PopUpValidated += new PopUpGeneric.CallbackHandler(this.RaidPopup_PopUpValidated);
		}
	}

	/// <summary>
	/// The popup reports the chosen number of raids. The inventory check gets 2 extra for each raid
	/// beyond the first: 1 raid passes 0, 4 raids pass 6.
	/// </summary>
	private void RaidPopup_PopUpValidated(object sender)
	{
		RaidPopupScript raidPopupScript = sender as RaidPopupScript;
		this._raidCount = raidPopupScript.NumRaids;
		if (ProgressionManager.Instance.IsMonsterInventoryNearlyFull((this._raidCount - 1) * 2))
		{
			MonsterBoxFullPopUp monsterBoxFullPopUp = PopUpManager.Instance.PushPopup("MonsterBoxFullPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as MonsterBoxFullPopUp;
			monsterBoxFullPopUp.Configure(new PopUpGeneric.CallbackHandler(this.HandleMonsterFullAccept), new PopUpGeneric.CallbackHandler(this.HandleMonsterfullRaidDecline));
		}
		else
		{
			this.StartRaid();
		}
	}

	/// <summary>
	/// Declining the monster-box warning still starts the raid; only accepting leaves for the
	/// monster menu.
	/// </summary>
	private void HandleMonsterfullRaidDecline(object param)
	{
		this.StartRaid();
	}

	/// <summary>
	/// Energy and tickets scale with the raid count: 3 raids at cost 8 remove 24 energy and add -3
	/// tickets. Progress is saved and synced before the rewards are rolled.
	/// </summary>
	private void StartRaid()
	{
		RefillEnergyPopUp.lastDungeonFoodNeed = this.EnergyCounter;
		ProgressionManager.Instance.PlayerData.RemoveEnergy(this._raidCount * this.EnergyCounter);
		ProgressionManager.Instance.PlayerData.AddSpecialItem("RaidTicket", -(long)this._raidCount);
		this.MazeProgression.LastPlayed = DateTime.UtcNow;
		this.MazeProgression.plays += this._raidCount;
		MazeScript.ExitWithSilverKey = false;
		if (CampaignsDefinitionManager.Instance.CurrentCampaign is EventDefinition)
		{
			EventDefinition eventDefinition = CampaignsDefinitionManager.Instance.CurrentCampaign as EventDefinition;
			ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("CompleteEventDungeon", this._raidCount, false, false);
			ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge(string.Format("CompleteEventDungeon_{0}_{1}", eventDefinition.Id, eventDefinition.difficulty), this._raidCount, false, true);
		}
		else
		{
			ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("CompleteCampaignDungeon", this._raidCount, false, false);
		}
		ProgressionManager.Instance.SaveProgressionToDisk(false);
		ProgressionManager.Instance.SyncCommunications();
		MenuManager.Instance.HeaderPanel.UpdateHeader(0.5f);
		// Depends on the CurrentDungeon set in OnRaidClick; its id locates the dungeon JSON whose
		// economy values drive the rewards.
		MenuManager.Instance.CurMazeId = CampaignsDefinitionManager.Instance.CurrentDungeon.Id;
		string dungeonJsonPath = CampaignsDefinitionManager.Instance.CurrentCampaign.GetDungeonJsonPath(MenuManager.Instance.CurMazeId);
		CompactMazeRepresentation mazeRepresentation = FileManager.Instance.GetJSONObject<CompactMazeRepresentation>(dungeonJsonPath, true, false);
		Difficulty applicableDifficulty = GlobalGameConfigManager.Instance.ApplicableDifficulty;
		// Each reward is raid count times the dungeon's per-fight value times the difficulty
		// multiplier times one random factor between the config's min and max, truncated to long.
		// For example, 2 raids, fightsGold 100, scMul 1.5 and factor 0.8 give 240 gold.
		long goldAmount = (long)((float)this._raidCount * mazeRepresentation.Economy.fightsGold * applicableDifficulty.scMul * UnityEngine.Random.Range(GlobalGameConfigManager.Instance.GameConfig.RaidMinGoldPercent, GlobalGameConfigManager.Instance.GameConfig.RaidMaxGoldPercent));
		long xpGain = (long)((float)this._raidCount * mazeRepresentation.Economy.fightsXP * applicableDifficulty.xpMul * UnityEngine.Random.Range(GlobalGameConfigManager.Instance.GameConfig.RaidMinXPPercent, GlobalGameConfigManager.Instance.GameConfig.RaidMaxXPPercent));
		// Ceil(x - 0.5) rounds to the nearest whole drop, with halves going down: 2.5 gives 2, 2.6
		// gives 3.
		long commonDrops = (long)Mathf.Ceil((float)this._raidCount * mazeRepresentation.Economy.fightsCommonDrop * applicableDifficulty.lootsMul * UnityEngine.Random.Range(GlobalGameConfigManager.Instance.GameConfig.RaidMinDrops, GlobalGameConfigManager.Instance.GameConfig.RaidMaxDrops) - 0.5f);
		long rareDrops = (long)Mathf.Ceil((float)this._raidCount * mazeRepresentation.Economy.fightsRareDrop * applicableDifficulty.lootsMul * UnityEngine.Random.Range(GlobalGameConfigManager.Instance.GameConfig.RaidMinDrops, GlobalGameConfigManager.Instance.GameConfig.RaidMaxDrops) - 0.5f);
		// Caps total drops at 20 by cutting common drops first: 15 common and 8 rare become 12 and
		// 8. With 3 common and 25 rare, common becomes 0 and rare is capped to 20 below.
		if (commonDrops + rareDrops > 20L)
		{
			commonDrops = Math.Max(0L, 20L - rareDrops);
		}
		if (rareDrops > 20L)
		{
			rareDrops = 20L;
		}
		MissionRecord currentMissionRecord = new MissionRecord(goldAmount, commonDrops, rareDrops, true, null, CampaignsDefinitionManager.Instance.CurrentDungeon, null, null, null, (int)xpGain);
		currentMissionRecord.DungeonReturnFlowPassed = false;
		MenuManager.Instance.CurrentMissionRecord = currentMissionRecord;
		AnalyticsManager.Instance.TrackDesign("RaidDungeon", (float)this._raidCount, new string[]
		{
			"dungeon",
			MenuManager.Instance.CurMazeId ?? "unknown"
		});
		SoundManager.instance.PlayMusic("Fanfare", false, 1f, 0.2f, 0f, false);
		MenuManager.Instance.GotoMenu("ScoreCardMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
	}

	/// <summary>
	/// Starting needs at least one run's energy, but no energy is removed here. Both buttons are
	/// disabled first so a second tap can't start another load while the dungeon loads and menus
	/// change.
	/// </summary>
	private void OnClick()
	{
		if (ProgressionManager.Instance.PlayerData.CurrentEnergy >= this.EnergyCounter)
		{
			this._startDungeonButton.enabled = false;
			this._raidDungeonButton.enabled = false;
			CampaignsDefinitionManager.Instance.CurrentDungeon = this.DungeonDefinition;
			CampaignsDefinitionManager.Instance.LoadDungeon(this.DungeonDefinition.Id, CampaignsDefinitionManager.Instance.CurrentCampaign, null);
			// With a near-full monster box the player picks the monster menu or goes on to ally
			// selection. Otherwise the loading popup appears only when the ally cache needs
			// syncing and the tutorial is complete.
			if (ProgressionManager.Instance.IsMonsterInventoryNearlyFull(0))
			{
				MonsterBoxFullPopUp monsterBoxFullPopUp = PopUpManager.Instance.PushPopup("MonsterBoxFullPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as MonsterBoxFullPopUp;
				monsterBoxFullPopUp.Configure(new PopUpGeneric.CallbackHandler(this.HandleMonsterFullAccept), new PopUpGeneric.CallbackHandler(this.HandleMonsterfullDecline));
			}
			else
			{
				if (AlliesCacheManager.Instance.CacheNeedsSync() && TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
				{
					LoadingPopUp loadingPopUp = (LoadingPopUp)PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp);
					loadingPopUp.Configure("loading_screen");
				}
				MenuManager.Instance.PushMenu("AllySelectionMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
			}
		}
		else
		{
			PopUpManager.Instance.PushPopup("RefillPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp);
		}
	}

	/// <summary>
	/// Used by both the start and raid flows; it leaves for the monster menu without starting
	/// anything.
	/// </summary>
	private void HandleMonsterFullAccept(object sender)
	{
		MenuManager.Instance.GotoMenu("MonsterMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
	}

	private void HandleMonsterfullDecline(object sender)
	{
		MenuManager.Instance.PushMenu("AllySelectionMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
	}

	/// <summary>
	/// Guarded by _title so it runs once. Both Awake and ConfigureItem call it, so an item
	/// configured before Awake still has its references. The bonus loot card is created here once
	/// and moved into its slot at its current size.
	/// </summary>
	public void ResolveGameObjects()
	{
		if (this._title == null)
		{
			this._panel = base.transform.FindChild("Panel").gameObject;
			this._title = Utils.FindComponent<LocalizedTextField>(this._panel, "Title/Text");
			this._titleBanner = Utils.FindComponent<Image>(this._panel, "Title");
			this._chestCompletion = Utils.FindComponent<Text>(this._panel, "ChestCompletion/Text");
			this._stepCounter = Utils.FindComponent<Text>(this._panel, "StartDungeonButton/StepsCounter/Text");
			this._particle = Utils.FindComponent<UIParticles>(this._panel, "Particles");
			this._lootGrid = Utils.FindComponent<GridLayoutGroup>(this._panel, "LootGrid");
			this._dungeonThumbnail = Utils.FindComponent<DungeonThumbnailScript>(this._panel, "DungeonThumbnail");
			this._bonusCardSlot = this._panel.transform.FindChild("BonusLootSlot/CardSlot").gameObject;
			this._bonusLootLock = this._panel.transform.FindChild("BonusLootSlot/Lock").gameObject;
			this._bonusLootCard = MenuMonsterCardScript.Instantiate(null, true, null, true, false);
			Utils.KeepSizeButChangeParent(this._bonusLootCard.transform, this._bonusCardSlot.transform, Vector3.zero);
			this._newFlag = this._panel.transform.FindChild("NewFlag").gameObject;
			this._clearedFlag = this._panel.transform.FindChild("ClearedFlag").gameObject;
			this._completedFlag = this._panel.transform.FindChild("CompletedFlag").gameObject;
			this._startDungeonButton = Utils.FindComponent<Button>(this._panel, "StartDungeonButton");
			this._raidDungeonButton = Utils.FindComponent<Button>(this._panel, "RaidButton");
		}
	}

	/// <summary>
	/// Stores the inputs before resolving children; if either is null, only the references get
	/// resolved. The banner takes the boss element's colour, or white when there is no index or no
	/// boss is found.
	/// </summary>
	public void ConfigureItem(MazeProgression progress, DungeonDefinition dungeon, bool showCleared, bool raidable)
	{
		this.MazeProgression = progress;
		this.DungeonDefinition = dungeon;
		this.ResolveGameObjects();
		if (progress != null && dungeon != null)
		{
			Color bannerColor = Color.white;
			if (dungeon.DungeonIndex != null)
			{
				MonsterDefinition monster = MonsterDefinitionManager.Instance.GetMonster(dungeon.DungeonIndex.BossId, true);
				if (monster != null)
				{
					bannerColor = Utils.ColorFromElement(monster.Element, false);
				}
			}
			this.SetTitle(dungeon.Caption, bannerColor);
			this.EnergyCounter = this.DungeonDefinition.EnergyForCurrentDifficulty;
			if (this.DungeonDefinition.DungeonIndex != null)
			{
				this.SetChestCounter(this.MazeProgression.OpenedChests.Count, this.DungeonDefinition.DungeonIndex.ChestNb);
				// Raiding is offered only when the caller allows it and every chest is open, such
				// as 5 of 5. With no dungeon index, the button's state is left unchanged.
				this._raidDungeonButton.gameObject.SetActive(raidable && this.MazeProgression.OpenedChests.Count >= this.DungeonDefinition.DungeonIndex.ChestNb);
			}
			this.ConfigureLootPanel();
			// The lock shows while progress.BonusLoot is false.
			this.SetBonusLootLocked(dungeon.GetBonusLoot(-1), !progress.BonusLoot);
			this._dungeonThumbnail.ConfigureThumbnail(this._dungeonDefinition, progress, 0.45f);
			// The cleared and completed flags show only when showCleared is true.
			this.ToogleFlags(progress.IsNew(), progress.Cleared && showCleared, progress.IsCompleted(this._dungeonDefinition) && showCleared);
		}
	}

	public void SetTitle(string title, Color bannerColor)
	{
		if (this._title != null)
		{
			this._title.LocalizedText = title;
		}
		this._titleBanner.color = bannerColor;
	}

	/// <summary>
	/// The label is the only place the energy cost is stored. The setter writes the number as text
	/// and the getter parses it back, so the text must hold an integer when read or int.Parse
	/// throws.
	/// </summary>
	public int EnergyCounter
	{
		get
		{
			return int.Parse(this._stepCounter.text);
		}
		set
		{
			this._stepCounter.text = value.ToString();
		}
	}

	private void SetChestCounter(int CurrentOpened, int TotalChest)
	{
		this._chestCompletion.text = CurrentOpened + " / " + TotalChest;
	}

	/// <summary>
	/// Each slot is a new prefab instance added to the grid. A known monster shows as a card at 0.8
	/// scale with both placeholders hidden; otherwise the rare or common placeholder shows. The
	/// grid's cell size is taken from the slot so cells match the prefab.
	/// </summary>
	private void SetSlotItem(bool rare, NPCMonster monster)
	{
		GameObject lootSlot = Utils.InstantiatePrefab("ScreenPrefabs/CampaignDetailMenuItemLootSlot");
		GameObject unknownRare = lootSlot.transform.FindChild("UnknownRare").gameObject;
		GameObject unknownCommon = lootSlot.transform.FindChild("UnknownCommon").gameObject;
		if (monster != null)
		{
			MenuMonsterCardScript menuMonsterCardScript = MenuMonsterCardScript.Instantiate(null, true, null, true, false);
			menuMonsterCardScript.SetMonster(monster, false, false);
			menuMonsterCardScript.transform.localScale = new Vector3(0.8f, 0.8f, 1f);
			menuMonsterCardScript.transform.SetParent(lootSlot.transform);
			menuMonsterCardScript.transform.localPosition = Vector3.zero;
			unknownRare.SetActive(false);
			unknownCommon.SetActive(false);
		}
		else
		{
			unknownRare.SetActive(rare);
			unknownCommon.SetActive(!rare);
		}
		lootSlot.SetActive(true);
		this._lootGrid.cellSize = (lootSlot.transform as RectTransform).sizeDelta;
		lootSlot.transform.SetParent(this._lootGrid.transform);
	}

	/// <summary>
	/// The definition arrays set the slot count, and the progression flag at the same index decides
	/// whether the monster is revealed, so the progression arrays must be at least as long. This
	/// method adds slots without removing earlier ones.
	/// </summary>
	private void ConfigureLootPanel()
	{
		for (int i = 0; i < this._dungeonDefinition.CommonLoot.Length; i++)
		{
			this.SetSlotItem(false, (!this.MazeProgression.CommonLoot[i]) ? null : this._dungeonDefinition.CommonLoot[i]);
		}
		for (int j = 0; j < this._dungeonDefinition.RareLoot.Length; j++)
		{
			this.SetSlotItem(true, (!this.MazeProgression.RareLoot[j]) ? null : this._dungeonDefinition.RareLoot[j]);
		}
	}

	private void SetBonusLootLocked(NPCMonster monster, bool locked)
	{
		this._bonusLootCard.SetMonster(monster, false, false);
		this._bonusLootLock.SetActive(locked);
	}

	/// <summary>
	/// Stamps the completed flag if the dungeon is completed, otherwise the cleared flag. The
	/// flag's scale is saved, set to 3x, and its tweens are killed so an earlier stamp can't fight
	/// the new one. After the delay the flag appears and shrinks back over 0.3 s, then the item
	/// bumps. The return value is when all motion ends: a delay of 1 gives 1.6.
	/// </summary>
	public float AnimCleared(float delay = 0f)
	{
		GameObject targetFlag = null;
		if (this._mazeProgression.IsCompleted(this._dungeonDefinition))
		{
			targetFlag = this._completedFlag;
		}
		else
		{
			targetFlag = this._clearedFlag;
		}
		Vector3 localScale = targetFlag.transform.localScale;
		float stampDuration = 0.3f;
		targetFlag.SetActive(false);
		targetFlag.transform.localScale = new Vector3(3f, 3f, 0f);
		Utils.KillAllTweens(targetFlag.transform, false);
		DOVirtual.DelayedCall(delay, delegate
		{
			this.ActivateClearFlag(targetFlag);
		}, true);
		DOVirtual.DelayedCall(delay + stampDuration, new TweenCallback(this.BumpInitScale), true);
		targetFlag.transform.DOScale(localScale, stampDuration).SetEase(Ease.OutQuad).SetDelay(delay);
		return stampDuration + delay + 0.3f;
	}

	/// <summary>
	/// Plays the stamp sound and springs the whole item from 0.95 back to full size.
	/// </summary>
	public void BumpInitScale()
	{
		SoundManager.instance.PlaySound("Sound/SoundFX/level_stamp", 1f, 1f, 0f);
		base.transform.localScale = new Vector3(0.95f, 0.95f, 1f);
		base.transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack).OnComplete(new TweenCallback(this.RemoveShine));
	}

	public void RemoveShine()
	{
	}

	public void ActivateClearFlag(GameObject target)
	{
		target.SetActive(true);
	}

	/// <summary>
	/// Null checks allow calls before children are resolved. The cleared flag is hidden whenever
	/// the completed flag shows, so at most one of the two is visible.
	/// </summary>
	public void ToogleFlags(bool NewFlagState, bool clearedFlagState, bool completedFlagState)
	{
		if (this._newFlag != null)
		{
			this._newFlag.SetActive(NewFlagState);
		}
		if (this._clearedFlag != null)
		{
			this._clearedFlag.SetActive(clearedFlagState && !completedFlagState);
		}
		if (this._completedFlag != null)
		{
			this._completedFlag.SetActive(completedFlagState);
		}
	}

	/// <summary>
	/// Returns only the delay; the particle emission it schedules goes on past that time.
	/// </summary>
	public float PlayShiningEffect(float delay = 0f)
	{
		DOVirtual.DelayedCall(delay, new TweenCallback(this.ShineEffect), true);
		return delay;
	}

	private void ShineEffect()
	{
		SoundManager.instance.PlaySound("Sound/SoundFX/level_arrive", 1f, 1f, 0f);
		this._particle.IsEmitting = true;
	}
	
	/// <summary>
	/// Looks up Panel on each call instead of using the cached field, so it works before
	/// ResolveGameObjects.
	/// </summary>
	public override GameObject GetMovablePanel()
	{
		return base.transform.FindChild("Panel").gameObject;
	}
}
