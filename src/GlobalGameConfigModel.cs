/*
 * Holds game-wide tuning values that Json.NET reads from JSON. Each field binds to the key in its
 * JsonProperty attribute, not to its own name, and several keys differ from their field names. A
 * field with an initializer keeps that value when its key is absent. Lists, arrays and objects
 * without one stay null, and numbers without one stay zero. DailyChallenge, Difficulty, VIPLevel
 * and PvPLeague appear as nested entries. With no methods, nothing here checks ranges, array
 * lengths or how related fields fit together.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class GlobalGameConfigModel
{
    /// <summary>
    /// The defaults put the hide threshold, 2, one below the unlock threshold, 3.
    /// </summary>
    [JsonProperty("unlockEventsAtCampaign")]
    public int UnlockEventsAtCampaign = 3;
    [JsonProperty("hideEventUntilCampaignNumber")]
    public int HideEventUntilCampaignNumber = 2;
    /// <summary>
    /// There is no initializer, so a config without tutorialTeam leaves this null; the same holds
    /// for every list and array below that has no initializer.
    /// </summary>
    [JsonProperty("tutorialTeam")]
    public List<PlayerMonster> TutorialTeam;
	/// <summary>
	/// Each NPCMonster default is built whenever a GlobalGameConfigModel is constructed. The three
	/// tutorial loot entries share the arguments 1, 0 and MonsterStarGrowthModel.HPAndDP and differ
	/// only in the name string.
	/// </summary>
	[JsonProperty("tutorialCommonLoot")]
	public NPCMonster TutorialCommonLoot = new NPCMonster("MushroomWood", 1, 0, MonsterStarGrowthModel.HPAndDP);
	[JsonProperty("tutorialRareLoot")]
	public NPCMonster TutorialRareLoot = new NPCMonster("CrabWater", 1, 0, MonsterStarGrowthModel.HPAndDP);
	[JsonProperty("tutorialBonusLoot")]
	public NPCMonster TutorialBonusLoot = new NPCMonster("FairyFire", 1, 0, MonsterStarGrowthModel.HPAndDP);
    [JsonProperty("tutorialAbilityMonster")]
    public string TutorialAbilityMonster;
    [JsonProperty("tutorialSmallAbilityCounter")]
    public int TutorialSmallAbilityCounter = 5;
    [JsonProperty("tutorialBigAbilityCounter")]
    public int TutorialBigAbilityCounter = 10;
    [JsonProperty("tutorialMonstersDP")]
    public float TutorialMonstersDP = 100;
    [JsonProperty("tutorialTotalHP")]
    public int TutorialTotalHP = 2000;
    /// <summary>
    /// The JSON key is supportLinks, not goTos.
    /// </summary>
    [JsonProperty("supportLinks")]
    public List<SuppotGoTo> GoTos;
    /// <summary>
    /// By default fast is the smallest ratio at 0.5, normal is 1 and slow is 2.
    /// </summary>
    [JsonProperty("xpGrowthRatioFast")]
    public float XPGrowthRatioFast = 0.5f;
    [JsonProperty("xpGrowthRatioSlow")]
    public float XPGrowthRatioSlow = 2;
    [JsonProperty("xpGrowthRatioNormal")]
    public float XPGrowthRatioNormal = 1;
    /// <summary>
    /// This is a jagged array, so each row is its own array and rows may differ in length; nothing
    /// here checks its shape.
    /// </summary>
    [JsonProperty("attackMatrix")]
	public float[][] AttackMatrix;
    /// <summary>
    /// The levels arrays have no defaults, and nothing here ties their lengths to each other.
    /// </summary>
    [JsonProperty("levelsXp")]
	public int[] LevelsXp;
    [JsonProperty("levelsFriendsLimit")]
    public int[] LevelsFriendsLimit;
    [JsonProperty("levelsEnergyMax")]
	public int[] LevelsEnergyMax;
    [JsonProperty("levelsMonsterCost")]
	public int[] LevelsMonsterCost;
    [JsonProperty("levelsNumMonsters")]
	public int[] LevelsNumMonsters;
    [JsonProperty("criticalRate")]
	public float CriticalRate;
    [JsonProperty("criticalDamage")]
	public float CriticalDamage;
    [JsonProperty("attackLuckMin")]
	public float AttackLuckMin;
    [JsonProperty("attackLuckMax")]
	public float AttackLuckMax;
	/// <summary>
	/// The generic argument sets the key type: int for the two star tables, and string for the six
	/// tables after them.
	/// </summary>
	[JsonProperty("fusionStarBonus")]
	public IndexedFloatPair<int>[] FusionStarBonus;
	[JsonProperty("sellStarBonus")]
	public IndexedFloatPair<int>[] SellStarBonus;
	[JsonProperty("fusionRarityXPGainRatio")]
	public IndexedFloatPair<string>[] FusionRarityXPGainRatio;
	[JsonProperty("fusionCostPerRarity")]
	public IndexedFloatPair<string>[] FusionCostPerRarity;
	[JsonProperty("fusionRarityBonus")]
	public IndexedFloatPair<string>[] FusionRarityBonus;
	[JsonProperty("fusionAbilityTransfer")]
	public IndexedFloatPair<string>[] FusionAbilityTransfer;
	[JsonProperty("starEvoCostPerTargetRarity")]
	public IndexedFloatPair<string>[] StarEvoCostPerTargetRarity;
	[JsonProperty("sellRarityBasePrice")]
	public IndexedFloatPair<string>[] SellRarityBasePrice; 
	/// <summary>
	/// Starting and after-tutorial amounts are separate values, 300 and 200 by default.
	/// </summary>
	[JsonProperty("initialHCAmount")]
	public int InitialHCAmount = 300;
	[JsonProperty("hcAmountAfterTutorial")]
	public int HCAmountAfterTutorial = 200;
	[JsonProperty("initialSCAmount")]
	public int InitialSCAmount = 10000;
	[JsonProperty("maxPurchasableSlots")]
	public int MaxPurchasableSlots = 500;
	/// <summary>
	/// Both rates are floats, so fractional per-hour amounts load without rounding.
	/// </summary>
	[JsonProperty("energyPerHours")]
    public float EnergyPerHours = 100;
    [JsonProperty("fightTokenPerHour")]
    public float FightTokenPerHour = 5;
	[JsonProperty("fusionTargetCostPerLevel")]
	public int FusionTargetCostPerLevel = 80;
	/// <summary>
	/// The field name and JSON key differ, so a config sets FusionSameElementBonus through
	/// fusionAttributeBonus.
	/// </summary>
	[JsonProperty("fusionAttributeBonus")]
	public float FusionSameElementBonus = 1.2f;
	[JsonProperty("starPowerBoost")]
	public float StarPowerBoost = 1.15f;
	[JsonProperty("starHighBoost")]
	public float StarHighBoost = 1.12745f;
	[JsonProperty("strongerStarProba")]
	public float StrongerStarProba = 0.2f;
	[JsonProperty("tougherStarProba")]
	public float TougherStarProba = 0.2f;
	/// <summary>
	/// This is set through the key fusionMonsterBonus, not a name matching the field.
	/// </summary>
	[JsonProperty("fusionMonsterBonus")]
	public float FusionSameMonsterBonus = 2.8f;
	/// <summary>
	/// Both this array and FusionSuccessBonus default to two entries, and nothing keeps a config's
	/// two arrays the same length.
	/// </summary>
	[JsonProperty("fusionSuccessProbas")]
	public float[] FusionSuccessProbas = new float[] {0.2f, 0.05f};
	[JsonProperty("fusionSuccessBonus")]
	public float[] FusionSuccessBonus = new float[] {1.5f, 2.0f};
	[JsonProperty("hourBetweenNewsDisplay")]
	public float HourBetweenNewsDisplay = 30 * 60;
	[JsonProperty("hourBetweenMessages")]
	public int HourBetweenMessages = 24;
    /// <summary>
    /// The key is singular hourBetweenAllyUse, while the field is plural.
    /// </summary>
    [JsonProperty("hourBetweenAllyUse")]
    public int HoursBetweenAllyUse = 24;
	[JsonProperty("maxRemovedFriendInHistoric")]
	public int MaxRemovedFriendInHistoric = 30;
	[JsonProperty("maxAddFriendByDay")]
	public int MaxAddFriendByDay = 10;
	/// <summary>
	/// The key useFriendCoinBonus sets UseFriendSelfCoinBonus.
	/// </summary>
	[JsonProperty("useFriendCoinBonus")]
	public int UseFriendSelfCoinBonus = 10;
	[JsonProperty("inviteFriendCoinBonus")]
	public int InviteFriendCoinBonus = 200;
	/// <summary>
	/// The key countOfHoursBeforeAutoUnfriendPending sets this lower-case field, and its default is
	/// 96.
	/// </summary>
	[JsonProperty("countOfHoursBeforeAutoUnfriendPending")]
	public float autoUnfriendPending = 96;
	[JsonProperty("minNbSlotBeforeNotify")]
	public int MinNbSlotBeforeNotify = 3;
	    
	[JsonProperty("hoursBetweenRatingDisplay")]
	public int HoursBetweenRatingDisplay = 24;
	[JsonProperty("minDungeonsInSessionForRating")]
	public int MinDungeonsInSessionForRating = 4;
	[JsonProperty("scheduledLocalNotifications")]
	public List<ScheduledLocalNotif> ScheduledLocalNotifications;
	[JsonProperty("minimumRatingForStore")]
	public int MinimumRatingForStore = 5;
	/// <summary>
	/// Set through the key enlistedNeeded, the four default thresholds 5, 10, 15 and 20 rise in
	/// steps of 5.
	/// </summary>
	[JsonProperty("enlistedNeeded")]
	public int[] EnlistedNeededForRewardLevel = new int[] {5, 10, 15, 20};
	    
	[JsonProperty("enlistNumPotions")]
	public int EnlistNumPotions = 5;
	[JsonProperty("enlistHCPrize1")]
	public int EnlistHCPrize1 = 15;    
	[JsonProperty("enlistHCPrize2")]
	public int EnlistHCPrize2 = 30;    
	[JsonProperty("enlistUnitPrize")]
	public NPCMonster EnlistUnitPrize = new NPCMonster("LegendaryKnightLight", 1, 0, MonsterStarGrowthModel.HPAndDP); 

    [JsonProperty("dailyChallenges")]
    public List<DailyChallenge> DailyChallenges;

	[JsonProperty("lootDisparity")]
	public float LootDisparity = 0.5f;
	/// <summary>
	/// These three are ints, unlike the float probabilities above, and their defaults 25, 18 and 22
	/// sum to 65.
	/// </summary>
	[JsonProperty("starboxProba")]
	public int StarboxProba = 25;
	[JsonProperty("redCristalProba")]
	public int RedCristalProba = 18;
	[JsonProperty("greenCristalProba")]
	public int GreenCristalProba = 22;

	/// <summary>
	/// Both bonus lists have no initializer and stay null when their keys are absent.
	/// </summary>
	[JsonProperty("levelUpBonusPerLevel")]
	public List<Valuable> LevelUpBonusPerLevel;
	[JsonProperty("dailyBonusPerConsecutiveDays")]
	public List<Valuable> DailyBonusPerConsecutiveDays;
	    
	    //Website address
	[JsonProperty("TWITTER_ADDRESS")]
	public string TWITTER_ADDRESS = "http://twitter.com/intent/tweet";
	[JsonProperty("TWITTER_RESOURCES_URL")]
	public string TWITTER_RESOURCES_URL = "https://www.facebook.com/SyviLia";
	[JsonProperty("SUPPORT_ADDRESS")]
	public string SUPPORT_ADDRESS = "http://www.support-site.example/support/";
	[JsonProperty("SUPPORT_ANONYMOUS_ACCESS")]
	public string SUPPORT_ANONYMOUS_ACCESS = "YOUR_SUPPORT_ACCESS_KEY";
	    
	[JsonProperty("achievements")]
	public List<Achievement> Achievements;
	[JsonProperty("questThreads")]
	public List<QuestThread> QuestThreads;

    [JsonProperty("ratingReward")]
    public Valuable RatingReward;
    [JsonProperty("autoGiftReward")]
    public Valuable autoGiftReward;
	/// <summary>
	/// Each VIPLevel carries its own VIPPointsRequired, and this array is neither sorted nor
	/// validated here.
	/// </summary>
	[JsonProperty("vipLevels")]
	public VIPLevel[] VIPLevels;
	[JsonProperty("vipPointsPerDollar")]
	public float VipPointsPerDollar = 1;
	[JsonProperty("specialGift")]
	public Gift SpecialGift;
		    
	/// <summary>
	/// Each raid min/max pair defaults with the minimum below the maximum: gold and XP run 0.5 to
	/// 0.7, and drops run 0.6 to 2.
	/// </summary>
	[JsonProperty("raidMinGoldPercent")]
	public float RaidMinGoldPercent = 0.5f;
	[JsonProperty("raidMaxGoldPercent")]
	public float RaidMaxGoldPercent = 0.7f;
	[JsonProperty("raidMinXPPercent")]
	public float RaidMinXPPercent = 0.5f;
	[JsonProperty("raidMaxXPPercent")]
	public float RaidMaxXPPercent = 0.7f;

	[JsonProperty("raidMinDrops")]
	public float RaidMinDrops = 0.6f;
	[JsonProperty("raidMaxDrops")]
	public float RaidMaxDrops = 2f;
	[JsonProperty("rigLootDropAfterAttempt")]
	public int RigLootDropAfterAttempt = 6;
	    
	// Difficulties
	[JsonProperty("difficulties")]
	public List<Difficulty> DifficultyModes = new List<Difficulty>();
	    
	// PvP
	[JsonProperty("pvpLeagues")]
	public PvPLeague[] PvPLeagues;
	    
	/// <summary>
	/// Clearing a campaign and fully completing it have separate diamond amounts, each 15 by
	/// default.
	/// </summary>
	[JsonProperty("campaignClearDiamonds")]
	public int CampaignClearDiamonds = 15;
	[JsonProperty("campaignFullyCompleteDiamonds")]
	public int CampaignFullyCompleteDiamonds = 15;
	/// <summary>
	/// By default PvP needs level 10 and each fight costs 1.
	/// </summary>
	[JsonProperty("minPvPLevel")]
	public int MinPvPLevel = 10;
	[JsonProperty("pvPFightCost")]
	public int PvPFightCost = 1;
}
