using System;
using System.Collections.Generic;
using UnityEngine;
using JsonProperty = Newtonsoft.Json.JsonPropertyAttribute;
using JsonIgnore = Newtonsoft.Json.JsonIgnoreAttribute;

/// <summary>
/// All progression related variables are stored here
/// This contains all the core of the player progression
/// The different parts are divided in various subdivisions as sub classes
/// </summary>
public class CompressedProgressionData
{

    [JsonProperty("playerPVPProfile")]
    public RankedPlayer PlayerPVPProfile;
    /// <summary>
    /// Holds monster uids. Null counts as no defence team, both for team checks and for the inn
    /// notification.
    /// </summary>
    [JsonProperty("pvpDefTeam")]
    public int[] PvPTeam;

    [JsonProperty("fightTokensCheckPoint")]
    public float FightTokensCheckPoint;

    /// <summary>
    /// Reference Date for fight tokens time counting
    /// </summary>
    [JsonProperty("fightTokensTimeSecured")]
    public NonRewindableTimeStamp FightTokensTimeSecured = new NonRewindableTimeStamp(DateTime.MinValue);

    #region NonSaved fields
    /// <summary>
    /// Var that flags when a synchro result in id changes
    /// </summary>
    [JsonProperty("hasNewIds")]
    public bool HasNewIds;
    /// <summary>
    /// Smartphone device name
    /// </summary>
    [JsonProperty("deviceName")]
    public string DeviceName;
    /// <summary>
    /// OS
    /// </summary>
    [JsonProperty("operatingSystem")]
    public string OperatingSystem;
    /// <summary>
    /// Total system memory available
    /// </summary>
    [JsonProperty("systemMemorySize")]
    public int SystemMemorySize;
    #endregion

    // ********* GENERAL VARIABLES and CYPHERING *********
    [JsonProperty("dac")]
    public int DAC;

    [JsonProperty("didFirstSync")]
    public bool DidFirstSync = false;

    // ********* TIME *********

    /// <summary>
    /// Save the time of the next date to reward the player for playing everyday;
    /// </summary>
    [JsonProperty("dateOfNextReward")]
    public DateTime DateOfNextReward = DateTime.MinValue;

    /// <summary>
    /// Save the time of the last time a daily reward has been consumed;
    /// </summary>
    [JsonProperty("lastTimeRewarded")]
    public DateTime LastTimeRewarded = DateTime.MinValue;

    // ********* COMPRESSED DATA *********
    /// <summary>Reference Id belonging to the DataBase</summary>  
    [JsonProperty("vRef")]
    public int VRef;
    /// <summary>To Recalculate</summary>  
    [JsonProperty("red")]
    public int Red;



    // ********* SETTINGS *********
    [JsonProperty("console")]
    public bool ConsoleEnabled = false;

    [JsonProperty("logs")]
    public bool LogsEnabled = false;

    /// <summary>
    /// The structure containing all the modifiable settings by the player
    /// </summary>
    [JsonProperty("settings")]
    public SettingModel Settings;

    /// <summary>
    /// The hash of the login that the save belongs to (the legacy Parse sync checks it).
    /// </summary>
    [JsonProperty("linker")]
    public string Linker;

    /// <summary>
    /// Time reference for the amount of energy seen
    /// </summary>
    [JsonProperty("energyCheckPoint")]
    public float EnergyCheckPoint;

    /// <summary>
    /// the amount in a row of daily reward claimed by the player
    /// </summary>
    [JsonProperty("dailyChain")]
    public int DailyChain;

    /// <summary>
    /// to know if an update of the version should be sent
    /// </summary>
    [JsonProperty("lastApplicationVersion")]
    public string LastApplicationVersion;

    /// <summary>
    /// to influence the outcome of the rating pop
    /// </summary>
    [JsonProperty("dungeonsDoneInCurrentSession")]
    public int DungeonsDoneInCurrentSession = 0;
    /// <summary>
    /// last version the player acesssed the app store to rate the game
    /// </summary>
    [JsonProperty("lastRatedVersion")]
    public string LastRatedVersion;
    /// <summary>
    /// the enlist reward level currently achieved
    /// </summary>
    [JsonProperty("enlistLvl")]
    public int EnlistRewardLevel;
    /// <summary>
    /// the difficulty the seen by the player
    /// </summary>
    [JsonProperty("seenDiff")]
    public int SeenDifficulty;
    /// <summary>
    /// the current difficulty selected by the player
    /// </summary>
    [JsonProperty("selectedDiff")]
    public int SelectedDifficulty;

    /// <summary>
    /// the index of the current team selected by the player for the adventure
    /// </summary>
    [JsonProperty("currentteam")]
    public int CurrentTeam;

    /// <summary>
    /// Game version of last load of data
    /// </summary>
    [JsonProperty("version")]
    public string Version = "unknown";
    /// <summary>
    /// Maximum reachable experience
    /// </summary>
    [JsonProperty("xpMax")]
    public SecureValue<Int64> XpMax = 30000L;
    /// <summary>
    /// current player experience
    /// </summary>
    [JsonProperty("xp")]
    public SecureValue<Int64> Xp = 0L;
    /// <summary>
    /// call historic (dates of call) for each day of play
    /// </summary>
    [JsonProperty("historic")]
    public List<System.DateTime> Historic = new List<DateTime>();
    /// <summary>
    /// All convertions/packs bought by this player on this phone
    /// </summary>
    [JsonProperty("iapsRecs")]
    public List<IAPRec> IapsRecs = new List<IAPRec>();
    
    /// <summary>
    /// Date of the player device at login
    /// </summary>
    [JsonProperty("SessionRef")]
    public DateTime SessionRefence = System.DateTime.UtcNow;
    /// <summary>
    /// Backgroung identifier of last played mission type
    /// </summary>
    [JsonProperty("lastBG")]
    public String LastLoadedBG = "MedievalBG";
    /// <summary>
    /// count of wanted team columns in last played mission due to special elements
    /// </summary>
    [JsonProperty("lastCols")]
    public Int32 LastLoadedColums = 1;

    // ********* FRIENDS *********

    /// <summary>
    /// Maximum count of friends
    /// </summary>
    [JsonProperty("friendsMax")]
    public SecureValue<Int64> FriendsMax = 5L;

    /// <summary>
    /// Friend invitations never accepted/rejected yet (might have become a friend in the meantime, caution!)
    /// </summary>
    [JsonProperty("pendingInvites")]
    public List<Ally> PendingInvites = new List<Ally>();
    /// <summary>
    /// definition of the friends list of the plaer
    /// </summary>
    [JsonProperty("friends")]
    public List<Ally> Friends = new List<Ally>();
    /// <summary>
    /// list of friends history (set of friends the player agreed to play with at least once)
    /// </summary>
    [JsonProperty("friendHistoric")]
    public List<string> FriendHistoric = new List<string>();

    /// <summary>
    /// last friend invitation (time-wise) validityChecker
    /// </summary>
    [JsonProperty("lastFriendAddDate")]
    public DateTime LastAddedFriendByCodeDate = DateTime.MinValue;
    /// <summary>
    /// Limit count of friends that coud be gained at the same day
    /// </summary>
    [JsonProperty("nbFriendAddToday")]
    public SecureValue<Int64> NumberFriendAddedByCodeToday = 0L;

    // ********* NEWS *********
    /// <summary>
    /// Last Date where news have appeared
    /// </summary>
    [JsonProperty("lastNews")]
    public DateTime LastNewsAppeared = DateTime.MinValue;
    /// <summary>
    /// History of last news the player read
    /// </summary>
    [JsonProperty("lastNewsSeen")]
    public List<string> LastNewsSeen = new List<string>();

    // ********* DYNAMICAL *********

    /// <summary>
    /// History of promotionnal gifts (not reload after restart because versioning control)
    /// </summary>
    [JsonProperty("redeemedGiftList")]
    public List<RedeemedPromotionalGiftPrint> redeemedGiftList = new List<RedeemedPromotionalGiftPrint>();

    /// <summary>
    /// Reference Date for energy time counting
    /// </summary>
    [JsonProperty("energyTimeSecured")]
    public NonRewindableTimeStamp EnergyTimeSecured = new NonRewindableTimeStamp(DateTime.MinValue);

    /// <summary>
    /// Maximum energy capacity
    /// </summary>
    [JsonProperty("energyMaximum")]
    public SecureValue<Int64> EnergyMaximum = 300L;

    /// <summary>
    /// Structure of player quests and achievements
    /// </summary>
    [JsonProperty("challenges")]
    public ChallengeModel Challenges = new ChallengeModel();

    /// <summary>
    /// Date for last daily reward acquisition
    /// </summary>
    [JsonProperty("lastDayly")]
    public DateTime LastDailyReward = DateTime.MinValue;

    [JsonProperty("lastRatingDate")]
    public DateTime LastRatingDate = DateTime.UtcNow;

    [JsonProperty("lastRatedGrade")]
    public int LastRatedGrade = -1;

    /// <summary>
    /// List of granted friend invitations
    /// </summary>
    [JsonProperty("enlistedPlayer")]
    public List<EnlistedPlayer> EnlistedPlayers = new List<EnlistedPlayer>();

    /// <summary>
    /// Empty by default, and IsIdConvertable ignores empty ids, so no remapping is requested for
    /// it.
    /// </summary>
    [JsonProperty("enlistReferer")]
    public string EnlistReferer = string.Empty;

    /// <summary>
    /// Last count of player that had enlisted the main player command
    /// </summary>
    [JsonProperty("lastEnlistNumberSeen")]
    public int LastEnlistNumberSeen = -1;//-1 to know if we should directly show the popup

    #region Inventories

    /// <summary>
    /// Allowed energy containers purchased but not consumed yet
    /// </summary>
    [JsonProperty("energyRefillLeft")]
    public SecureValue<Int64> EnergyRefillLeft = 0L;

    /// <summary>
    /// One time promotions already purchased by the player
    /// </summary>
    [JsonProperty("oneTimePromotionPurchased")]
    public List<string> OneTimePromotionPurchased = new List<string>();

    /// <summary>
    /// List of special items (case of the inventory slider)
    /// </summary>
    [JsonProperty("items")]
    public List<SpecialInventoryItem> SpecialItemsInventory = new List<SpecialInventoryItem>();

    /// <summary>
    /// List of owned monsters
    /// </summary>
    [JsonProperty("monsters")]
    public List<PlayerMonster> MonstersInventory = new List<PlayerMonster>();

    /// <summary>
    /// List of last sold monsters
    /// </summary>
    [JsonProperty("monstersTrash")]
    public List<TrashedMonster> MonstersTrash = new List<TrashedMonster>();

    /// <summary>
    /// List of owned monsters definition (monsters owned at least one times)
    /// </summary>
    [JsonProperty("bestiary")]
    public HashSet<string> MonstersBestiary = new HashSet<string>();

    /// <summary>
    /// Maximum allowed size of monster inventory
    /// </summary>
    [JsonProperty("maxMonsterSlot")]
    public SecureValue<Int64> MaxMonstersSlot = 45L;

    /// <summary>
    /// One time purchased slot extension (permanent)
    /// </summary>
    [JsonProperty("purchasedMonsterSlot")]
    public SecureValue<Int64> PurchasedMonsterSlot = 0L;
    /// <summary>
    /// Monster count ; each owned monster have a unique id
    /// </summary>
    [JsonProperty("lastId")]
    public int lastMonsterUid = 1;

    #endregion
    /// <summary>
    /// Save previously validated and redeemed global messages, avoid to compute multiple time Globalmessages
    /// </summary>
    [JsonProperty("redeemedGlobalMsgs")]
    public List<int> RedeemedGlobalMsgs = new List<int>();
    /// <summary>
    /// List of non read events in the inbox
    /// </summary>
    [JsonProperty("receivedInbox")]
    public InboxModel ReceivedInbox = new InboxModel();
    /// <summary>
    /// The playerInbox of each message is remapped by UpdateIds.
    /// </summary>
    [JsonProperty("playerOutbox")]
    public OutboxModel Outbox = new OutboxModel();
    /// <summary>
    /// List of seen events definition to filter new event in the announce popup
    /// </summary>
    [JsonProperty("seenEvents")]
    public List<string> SeenEvents = new List<string>();

    /// <summary>
    /// List of already seen promotions (facebook like and subscribe for this version)
    /// </summary>
    [JsonProperty("seenPromos")]
    public List<string> SeenPromotions = new List<string>();

    #region dungeons
    /// <summary>
    /// completion of normal chapters
    /// </summary>
    [JsonProperty("chapters")]
    public List<ChapterProgression> PVEChaptersNormal = new List<ChapterProgression>();
    /// <summary>
    /// completion of Elite (normal difficulty chapters)
    /// </summary>
    [JsonProperty("chaptersElite")]
    public List<List<ChapterProgression>> PVEChaptersElite = new List<List<ChapterProgression>>();
    /// <summary>
    /// Last difficulty the player may have unlocked (WIP never used so far)
    /// </summary>
    [JsonProperty("unlockedDiff")]
    public SecureValue<Int64> UnlockedDifficulties = 0L;

    /// <summary>
    /// List of campaigns complete and in progress started from an event (DLC)
    /// </summary>
    [JsonProperty("events")]
    public List<EventProgression> PVEEvents = new List<EventProgression>();
    #endregion

    #region teams

    /// <summary>
    /// Sort favorite filter of the team selection page
    /// </summary>
    [JsonProperty("favoriteSorting")]
    public MonsterSortingType FavoriteSorting = MonsterSortingType.cost;

    /// <summary>
    /// Player defined team for default and PvP
    /// </summary>
    [JsonProperty("teams")]
    public TeamDefinition[] MonstersTeams = new TeamDefinition[10];
    #endregion

    #region monetization and shop
    /// <summary>
    /// Maximum team cost filter cost
    /// </summary>
    [JsonProperty("maxcost")]
    public int MaxCost = 60;
    /// <summary>
    /// Flag to know the player currently pass the tutorial (points the last reached)
    /// </summary>
    [JsonProperty("tutoStep")]
    public TutorialStep CurrentTutorialStep = TutorialStep.FirstDungeon;

    [JsonProperty("tutoSubStep")]
    public int CurrentTutorialSubStep = 0;
    #endregion

    [JsonProperty("ftTutos")]
    public List<string> FirstTimeTutos = new List<string>();

    [JsonProperty("evtsUnlockDate")]
    public DateTime EventsUnlockDate = DateTime.MinValue;

    /// <summary>
    /// Newtonsoft.Json uses this constructor, so fields absent from the JSON keep their initial
    /// values.
    /// </summary>
    public CompressedProgressionData()
    {

    }

    /// <summary>
    /// Ids with no entry in the map are returned unchanged.
    /// </summary>
    private string replaceId(string id, Dictionary<string, string> idsDict)
    {
        string returnValue;
        if (idsDict.TryGetValue(id, out returnValue))
        {
            return returnValue;
        }
        else
        {
            return id;
        }
    }

    /// <summary>
    /// True only for non-empty ids that do not parse as a 64-bit integer. A purely numeric id
    /// returns false, and one with letters returns true.
    /// </summary>
    private bool IsIdConvertable(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }

        long result;
        return !long.TryParse(id, out result);
    }

	/// <summary>
	/// Rewrites stored player ids from old to new after a sync. Each oldId must appear once in
	/// idsmap, because Dictionary.Add throws on a duplicate key.
	/// </summary>
	public void UpdateIds(List<IdMap> idsmap)
    {
        Dictionary<string, string> idsDict = new Dictionary<string, string>();

        foreach (IdMap idMapItem in idsmap)
        {
            idsDict.Add(idMapItem.oldId, idMapItem.newId);
        }

        foreach (Ally Invitation in PendingInvites)
        {
            Invitation.objectId = this.replaceId(Invitation.objectId, idsDict);
            Invitation.playerId = this.replaceId(Invitation.playerId, idsDict);
            Invitation.playerInbox = this.replaceId(Invitation.playerInbox, idsDict);
        }

        foreach (Ally Friend in Friends)
        {
            Friend.objectId = this.replaceId(Friend.objectId, idsDict);
            Friend.playerId = this.replaceId(Friend.playerId, idsDict);
            Friend.playerInbox = this.replaceId(Friend.playerInbox, idsDict);
        }

        // Strings can't be changed in place and the list can't be assigned while being enumerated,
        // so a rebuilt list in the same order replaces it.
        List<string> newFriendHistoric = new List<string>();
        foreach (string friendId in FriendHistoric)
        {
            newFriendHistoric.Add(this.replaceId(friendId, idsDict));
        }
        FriendHistoric = newFriendHistoric;

        foreach (EnlistedPlayer EnlistedPlayer in EnlistedPlayers)
        {
            EnlistedPlayer.uid = this.replaceId(EnlistedPlayer.uid, idsDict);
        }

        if (this.IsIdConvertable(this.EnlistReferer))
        {
            this.EnlistReferer = this.replaceId(this.EnlistReferer, idsDict);
        }

        foreach (MessageModel message in ReceivedInbox.Messages)
        {
            // Messages without a sender carry no ids and are skipped.
            if (message.Sender != null)
            {
                message.Sender.objectId = this.replaceId(message.Sender.objectId, idsDict);
                message.Sender.playerId = this.replaceId(message.Sender.playerId, idsDict);
                message.Sender.playerInbox = this.replaceId(message.Sender.playerInbox, idsDict);
            }
        }

        foreach (MessageToSend message in Outbox.Messages)
        {
            message.playerInbox = this.replaceId(message.playerInbox, idsDict);
        }

    }   

    [JsonIgnore]
    public int CurrentVIPLevel
    {
        get
        {
            // Level 0 is the base level and its threshold is never checked. Thresholds are read as
            // ascending.
            VIPLevel[] levels = GlobalGameConfigManager.Instance.GameConfig.VIPLevels;

            long playerVIPPoints = GetSpecialItemCount("VIPPoint");

            if (levels != null && levels.Length > 0)
            {
                for (int i = 1; i < levels.Length; i++)
                {
                    // Returns the last level whose requirement the points meet. Example:
                    // requirements 0, 100, 500 with 250 points gives level 1. 600 points gives 2.
                    if(playerVIPPoints < levels[i].VIPPointsRequired)
                    {
                        return i - 1;
                    }
                }

                return levels.Length - 1;
            }

            // A null or empty level table always yields level 0.
            return 0;
        }
    }


    // ********* ENERGY ATTEMPT *********
    [JsonIgnore]
    public float CurrentFloatEnergy
    {
        get
        {
            // Energy is the stored checkpoint plus the regeneration since the timestamp, clamped
            // to [0, EnergyMaximum]. Example: checkpoint 10, 3 hours at 5 per hour gives 25.
            float energyRegenPerHour = GlobalGameConfigManager.Instance.GameConfig.EnergyPerHours;
            float energy = (float)(EnergyCheckPoint + EnergyTimeSecured.Elapsed.TotalHours * energyRegenPerHour);
            return Mathf.Clamp(energy, 0, (float)(long)EnergyMaximum);
        }
        set
        {
            // The setter folds the regenerated amount into the checkpoint by restarting the clock.
            // Read the current value before writing a new one.
            EnergyCheckPoint = value;
            EnergyTimeSecured.UpdateStartDate(DateTime.UtcNow);
        }
    }

    [JsonIgnore]
    public Int64 CurrentEnergy
    {
        get
        {
            return (Int64)CurrentFloatEnergy;
        }
        set
        {
            EnergyCheckPoint = value;
            EnergyTimeSecured.UpdateStartDate(DateTime.UtcNow);
        }
    }
    [JsonIgnore]
    public TimeSpan TimeRemainingToFill
    {

        get
        {
            float energyRegenPerHour = GlobalGameConfigManager.Instance.GameConfig.EnergyPerHours;

            // Missing energy divided by the hourly rate. Example: maximum 300, current 270, 10 per
            // hour gives 3 hours. A full bar gives zero.
            float missingEnergy = EnergyMaximum - CurrentFloatEnergy;

            return new TimeSpan(new DateTime(0).AddHours(missingEnergy / energyRegenPerHour).Ticks - new DateTime(0).Ticks);
        }
    }


    /// <summary>
    /// A simple set of shortcuts to Add() or Remove() in energy
    /// </summary>
    public void RemoveEnergy(int units)
    {
        AddEnergy(units * -1);
    }

    /// <summary>
    /// This function is very useful is you want to add between a range of value ; Adding a positive number will add energy ; adding a negative will remove energy
    /// </summary>
    public void AddEnergy(Int64 units)
    {
        // Reads the live value, regeneration included, before the setter resets the clock.
        // Example: 280 + 50 with a maximum of 300 stores 300, and any excess is lost.
        float oldEnergy = CurrentFloatEnergy;
        float newValue = oldEnergy + units;


        if (newValue > (Int64)EnergyMaximum)
            newValue = (Int64)EnergyMaximum;
        if (newValue < 0f)
            newValue = 0f;

        //Add the current float to the checkPoint
        CurrentFloatEnergy = newValue;

    }

    // ********* MONSTER INVENTORY *********

    [JsonIgnore]
    public Int64 TotalMonsterSlot
    {
        get
        {
            return (Int64)MaxMonstersSlot + (Int64)PurchasedMonsterSlot;
        }
    }

    [JsonIgnore]
    public Int64 NbRemainingSlot
    {
        get
        {
            // Base slots plus purchased slots minus owned monsters. Example: 45 + 5 - 48 gives 2.
            // The result goes negative when the inventory is over the limit.
            return (Int64)MaxMonstersSlot + (Int64)PurchasedMonsterSlot - MonstersInventory.Count;
        }
    }

    // ********* PVE PART *********
    public void SetEventSeen(string eventId, bool seen)
    {
        // Keeps at most one entry per event. seen true adds it when absent, and false removes it.
        // CampaignsUpdated is always called, even when nothing changed.
        bool alreadyInList = false;
        for (int i = 0; i < SeenEvents.Count; i++)
        {
            if (eventId == SeenEvents[i])
            {
                alreadyInList = true;
                if (!seen)
                {
                    SeenEvents.RemoveAt(i);
                }
                break;
            }
        }

        if (!alreadyInList)
        {
            if (seen)
                SeenEvents.Add(eventId);
        }

        CampaignsDefinitionManager.Instance.CampaignsUpdated();
    }

    public bool HasPromotionBeSeen(string id)
    {
        return SeenPromotions.Contains(id);
    }

    /// <summary>
    /// Used to display the status of promotions (to manage notifications)
    /// </summary>
    public void MarkPromotionAsSeen(string id)
    {
        // Null or empty ids are ignored and duplicates are not stored.
        if (!string.IsNullOrEmpty(id) && !SeenPromotions.Contains(id))
        {
            SeenPromotions.Add(id);
        }
    }

    /// <summary>
    /// Keeps only ids of offers and gachas whose promotion is active now. Seen marks for ended
    /// promotions are forgotten.
    /// </summary>
    public void CleanupSeenPromotions()
    {
        HashSet<string> activePromotions = new HashSet<string>();

        foreach(Offer offer in OfferManager.Instance.GetAllOffers())
        {
            if (offer.Promotion != null && offer.Promotion.IsActive(offer.ContentId))
            {
                activePromotions.Add(offer.ContentId);
            }
        }

        foreach(GachaModel gacha in GachaManager.Instance.GachasModel.gachas)
        {
            if (gacha.Promotion != null && gacha.Promotion.IsActive(gacha.ContentId))
            {
                activePromotions.Add(gacha.ContentId);
            }
        }

        for (int i = 0; i < SeenPromotions.Count; i++)
        {
            if (!activePromotions.Contains(SeenPromotions[i]))
            {
                // The i-- keeps the element that shifts into slot i from being skipped.
                SeenPromotions.RemoveAt(i--);
            }
        }
    }

    #region Campaign and Chapter Progression

    /// <summary>
    /// Simple shortcut to retrieve the current difficulty chapter progression
    /// </summary>
    /// <returns></returns>
    public List<ChapterProgression> GetSelectedChapterProgression(int difficulty = -1)
    {
        // -1 selects the player's currently selected difficulty.
        if (difficulty == -1)
        {
            return GetChapterProgression(SelectedDifficulty);
        }

        return GetChapterProgression(difficulty);
    }

    /// <summary>
    /// Returns the fixed campaign progression
    /// </summary>
    /// <returns></returns>
    public List<ChapterProgression> GetChapterProgression(int difficulty)
    {
        // Difficulty 0 is the normal list, and difficulty n is PVEChaptersElite[n - 1]. Missing
        // elite lists up to n are created first, each seeded with one chapter holding one campaign
        // holding one dungeon. Example: difficulty 3 with one elite list appends two lists.
        if (difficulty > 0)
        {
            while (PVEChaptersElite.Count < difficulty)
            {
                List<ChapterProgression> newWorldProgress = new List<ChapterProgression>();
                ChapterProgression chapterProgress = new ChapterProgression();
                CampaignProgression campaignProgress = new CampaignProgression();
                MazeProgression mazeProgress = new MazeProgression();


                newWorldProgress.Add(chapterProgress);
                chapterProgress.Campaigns.Add(campaignProgress);
                campaignProgress.Dungeons.Add(mazeProgress);

                PVEChaptersElite.Add(newWorldProgress);
            }
        }
        if (difficulty == 0)
            return PVEChaptersNormal;

        int index = difficulty - 1;

        if (index >= PVEChaptersElite.Count)
            return null;
        return PVEChaptersElite[difficulty - 1];

    }

    /// <summary>
    /// Matches with IndexOf, so the campaign's Equals decides.
    /// </summary>
    public ChapterProgression GetChapterProgressionByCampaign(CampaignProgression camp, int difficulty)
    {
        foreach (ChapterProgression ch in GetChapterProgression(difficulty))
        {
            if (ch.Campaigns.IndexOf(camp) != -1)
                return ch;
        }
        return null;
    }

    #endregion
    #region Campaign Events

    /// <summary>
    /// Linear search by event id. With create set, a new progression is added, seeded with its
    /// first dungeon so that dungeon is playable. Otherwise a missing event returns null.
    /// </summary>
    public EventProgression GetEventProgression(string eventId, bool create = false)
    {
        foreach (EventProgression prog in PVEEvents)
        {
            if (prog.eventId == eventId)
                return prog;
        }
        if (create)
        {
            EventProgression ret = new EventProgression(CampaignsDefinitionManager.Instance.FindEvent(eventId));

            ret.Dungeons.Add(new MazeProgression());

            ret.eventId = eventId;
            PVEEvents.Add(ret);
            return ret;
        }
        return null;
    }
    #endregion

    #region Monsters Inventory

    /// <summary>
    /// HashSet.Add returns false for a species already known, so the challenge only updates on a
    /// new species and reports the total count.
    /// </summary>
    public bool AddMonsterToBestiary(string monsterId, bool UpdateAchievement = true)
    {
        if (MonstersBestiary.Add(monsterId))
        {
            if (UpdateAchievement)
            {
                ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge(GameConfigChallenge.ChallengeType.BestiaryObtained.ToString(), MonstersBestiary.Count);
            }
            return true;
        }
        else
            return false;
    }


    /// <summary>
    /// Add a monster to the inventory
    /// Will be refused in case of full inventory ; Will be allowed on slot unlocked inventory
    /// You should call  "RemoveOneMonsterSlot()" before
    /// </summary>
    /// <returns>
    /// Successfull at true
    /// Failed as false
    /// </returns>
    public bool AddMonster(NPCMonster monster, bool updateAchievement = true)
    {
        PlayerMonster pm = new PlayerMonster(monster);
        return AddMonster(pm, updateAchievement);
    }

    /// <summary>
    /// Add a monster to the inventory
    /// Will be refused in case of full inventory ; Will be allowed on slot unlocked inventory
    /// You should call  "RemoveOneMonsterSlot()" before
    /// </summary>
    /// <returns>
    /// Successfull at true
    /// Failed as false
    /// </returns>
    public bool AddMonster(PlayerMonster monster, bool updateAchievement = true)
    {

        // Refused when the inventory already holds TotalMonsterSlot monsters. Nothing is changed
        // in that case.
        if (MonstersInventory.Count >= TotalMonsterSlot)
        {
            return false;
        }

        // Post-increment hands out the next uid and advances the counter. Removed monsters never
        // free their uid, so ids stay unique. The first monster gets 1.
        monster.Id = lastMonsterUid++;

        monster.ObtainedDate = DateTime.UtcNow;

        AddMonsterToBestiary(monster.MonsterId, updateAchievement);
        MonstersInventory.Add(monster);

        ProgressionManager.Instance.CallBoxUpdated();

        return true;
    }

    /// <summary>
    /// To Be Used instead of RemoveMonsterFromInventory or CompletelyAbsorbMonster for menu usage
    /// </summary>
    /// <param name="monster"></param>
    /// <param name="saveToTrash"></param>
    /// <returns></returns>
    public bool RemoveMonster(PlayerMonster monster, bool saveToTrash = true)
    {
        // Returns false and trashes nothing when the monster isn't in the inventory.
        if (MonstersInventory.Remove(monster))
        {
            ProgressionManager.Instance.CallBoxUpdated();
            // Only monsters of rarity MythicA or above that have an ability are kept in the trash.
            if (saveToTrash && (int)monster.Definition.Rarity >= (int)MonsterRarity.MythicA && !string.IsNullOrEmpty(monster.Definition.Ability))
            {
                MonstersTrash.Add(new TrashedMonster(monster));
                // The trash holds at most 10 entries, and the oldest are dropped first.
                while (MonstersTrash.Count > 10)
                {
                    MonstersTrash.RemoveAt(0);
                }
            }
            return true;
        }
        return false;
    }
    

    #endregion

    #region Inventory

    #region Special Items Inventory

    /// <summary>
    /// Return the counter for the Item with id = itemId chosen by the player
    /// </summary>
    /// <param name="item">ChestSpecialItem Enum from ConvertionShop</param>
    /// <returns>Count of item</returns>
    public long GetSpecialItemCount(ChestSpecialItem item)
    {
        return GetSpecialItemCount(item.ToString());
    }
	
    /// <summary>
    /// Return the counter for the Item with id = itemId chosen by the player
    /// </summary>
    /// <param name="itemId">Id of the item</param>
    /// <returns>Count of item</returns>
	public long GetSpecialItemCount(string itemId)
    {
        //Find the slot we are looking for
        SpecialInventoryItem sloot = GetSpecialItemInventorySlot(itemId);

        if (sloot != null)
            return sloot.Count;

        // An item with no slot counts as 0.
        return 0;
    }

    /// <summary>
    /// A result of zero or below removes an existing slot. When no slot exists, one is created with
    /// the amount as given.
    /// </summary>
    public void SetSpecialItemCount(string itemId, Int64 amount)
    {
        //Find the slot we are looking for
        SpecialInventoryItem sloot = GetSpecialItemInventorySlot(itemId);

        if (sloot != null)
        {
            sloot.Count = amount;
            if (sloot.Count <= 0)
            {
                SpecialItemsInventory.Remove(sloot);
            }
        }
        else
        {
            sloot = new SpecialInventoryItem(itemId);
            sloot.Count = amount;
            SpecialItemsInventory.Add(sloot);
        }
    }

    public void AddSpecialItem(ChestSpecialItem item, Int64 count = 1)
    {
        AddSpecialItem(item.ToString(), count);
    }

    /// <summary>
    /// Method that permit to add/remove item in the player inv
    /// </summary>
    /// <param name="itemId">item id wanted</param>
    /// <param name="count">count <0 = remove item else add</param>
    public void AddSpecialItem(string itemId, Int64 count = 1)
    {

        //Find the slot we are looking for
        SpecialInventoryItem sloot = GetSpecialItemInventorySlot(itemId);
        
        // A count that drops to zero or below removes the slot. When no slot exists, one is
        // created with count as given, whatever its sign.
        if (sloot != null)
        {
            sloot.Count += count;
            if (sloot.Count <= 0)
            {
                SpecialItemsInventory.Remove(sloot);
            }
        }
        else
        {
            sloot = new SpecialInventoryItem(itemId);
            sloot.Count = count;
            SpecialItemsInventory.Add(sloot);
        }
    }

    
    /// <summary>
    /// Find the Object with the specified ID in the player's inventory.
    /// </summary>
    /// <param name="itemId">The id of the seeked item.</param>
    /// <returns></returns>
    public SpecialInventoryItem GetSpecialItemInventorySlot(string itemId)
    {
        // Linear scan returning the first slot with this id.
        for (int i = 0; i < SpecialItemsInventory.Count; i++)
        {
            SpecialInventoryItem slot = SpecialItemsInventory[i];
            if (slot.Id == itemId)
            {
                return slot;
            }
        }
        return null;
    }

    #endregion

    #endregion

    #region Campaign Unlocking
    /// <summary>
    /// Maps the last progression entry at each level to its definition. Example: 2 chapters, with 3
    /// campaigns in the last and 4 dungeons in its last campaign, gives
    /// AllChapters[1].Campaigns[2].Dungeons[3]. Every level must be non-empty.
    /// </summary>
    public string GetLastUnlockedDungeonID(int difficulty)
    {
        List<ChapterProgression> chapters = GetChapterProgression(difficulty);
        int chapID = chapters.Count;
        int campID = chapters[chapID - 1].Campaigns.Count;
        int dunID = chapters[chapID - 1].Campaigns[campID - 1].Dungeons.Count;

        return CampaignsDefinitionManager.Instance.AllChapters[chapID - 1].Campaigns[campID - 1].Dungeons[dunID - 1].Id;
    }

    /// <summary>
    /// Advances progression by one dungeon once the current one is cleared, filling the out
    /// parameters with what was unlocked. All three stay null when nothing was unlocked. Event
    /// campaigns use their EventProgression; everything else uses the story chapters of the given
    /// difficulty.
    /// </summary>
    public void UnlockNextDungeon(out DungeonDefinition dungeonUnlocked, out CampaignDefinition campaignUnlocked, out ChapterDefinition chapterUnlock, int difficulty)
    {
        dungeonUnlocked = null;
        campaignUnlocked = null;
        chapterUnlock = null;

        CampaignsDefinitionManager curCampDefMng = CampaignsDefinitionManager.Instance;

        if (curCampDefMng.CurrentCampaign != null && curCampDefMng.CurrentCampaign is EventDefinition)
        {
            MazeProgression curdungeonProg = ProgressionManager.Instance.GetCurrentMazeProgression();

            if (curdungeonProg.Cleared)
            {
                string eventId = (curCampDefMng.CurrentCampaign as EventDefinition).Id;
                EventProgression evtProg = GetEventProgression(eventId, true);

                int dungeonIndex = evtProg.Dungeons.IndexOf(curdungeonProg);

                // Acts only when the cleared dungeon is the last progression entry. A dungeon
                // replayed from earlier in the event unlocks nothing.
                if (dungeonIndex >= evtProg.Dungeons.Count - 1)
                {
                    // The last dungeon of the event definition is cleared, so completion is
                    // tracked and no progression entry is added.
                    if (dungeonIndex == curCampDefMng.CurrentCampaign.Dungeons.Count - 1)
                    {
                        AnalyticsManager.Instance.TrackDesign("EventComplete","Id", eventId);

                        //Event completed
                        return;
                    }

                    curdungeonProg = new MazeProgression();
                    evtProg.Dungeons.Add(curdungeonProg);

                    dungeonUnlocked = curCampDefMng.CurrentCampaign.Dungeons[dungeonIndex + 1];
                    return;
                }
            }
        }
        else
        {
            ChapterProgression chapterProg = null;
            int chapId = 0;
            List<ChapterProgression> chaptersOfDifficulty = GetChapterProgression(difficulty);

            // Empty levels are seeded so the last-index lookups below always find an entry.
            if (chaptersOfDifficulty.Count == 0)
            {
                chapterProg = new ChapterProgression();
                chaptersOfDifficulty.Add(chapterProg);
            }
            else
            {
                chapId = chaptersOfDifficulty.Count - 1;
                chapterProg = chaptersOfDifficulty[chapId];
            }

            CampaignProgression campaignProg = null;
            int campId = 0;
            if (chapterProg.Campaigns.Count == 0)
            {
                campaignProg = new CampaignProgression();
                chapterProg.Campaigns.Add(campaignProg);
            }
            else
            {
                campId = chapterProg.Campaigns.Count - 1;
                campaignProg = chapterProg.Campaigns[campId];
            }

            MazeProgression curdungeonProg = null;
            int dunId = 0;
            if (campaignProg.Dungeons.Count == 0)
            {
                curdungeonProg = new MazeProgression();
                campaignProg.Dungeons.Add(curdungeonProg);
            }
            else
            {
                dunId = campaignProg.Dungeons.Count - 1;
                curdungeonProg = campaignProg.Dungeons[dunId];
            }

            // The chapter, campaign and dungeon indices are the positions of the last progression
            // entries. Progression lists must mirror the definition order for these lookups to
            // match.
            if (curdungeonProg.Cleared)
            {
                ChapterDefinition curChapter = curCampDefMng.StoryCampaigns.GetChapter(chapId);
                CampaignDefinition curCampaign = curChapter.GetCampaign(campId);

                if (dunId >= curCampaign.Dungeons.Count - 1)
                {
                    if (campId >= curChapter.Campaigns.Count - 1)
                    {
                        if (difficulty == 0)
                        {
                            // Captured before the next chapter is appended below, so the delayed
                            // callback reports the chapter count as it is now. It runs one second
                            // later through DOTween.
                            int challengeValue = chaptersOfDifficulty.Count;
                            DG.Tweening.DOVirtual.DelayedCall(1f, () =>
                            {
                                ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge(GameConfigChallenge.ChallengeType.CompletedChapter.ToString(), challengeValue);
                            });
                        }

                        // On the final chapter nothing new is unlocked and execution falls
                        // through.
                        if (chapId < curCampDefMng.StoryCampaigns.chapters.Count - 1)
                        {
                            if (chapId == 0)
                            {
                                AnalyticsManager.Instance.LogAdjust("Reach_Chapter2", null, -1d);
                            }
                            if (chapId == 1)
                            {
                                AnalyticsManager.Instance.LogAdjust("Reach_Chapter3", null, -1d);
                            }
                            //Changing chapter
                            chapterProg = new ChapterProgression();
                            chaptersOfDifficulty.Add(chapterProg);

                            chapterUnlock = curCampDefMng.StoryCampaigns.GetChapter(chapId + 1);
                            campaignProg = new CampaignProgression();
                            chapterProg.Campaigns.Add(campaignProg);

                            campaignUnlocked = chapterUnlock.Campaigns[0];
                            curdungeonProg = new MazeProgression();
                            campaignProg.Dungeons.Add(curdungeonProg);

                            dungeonUnlocked = campaignUnlocked.Dungeons[0];
                            return;
                        }
                    }
                    else
                    {
                        if (chapId == 0)
                        {
                            // campId + 1 is the index of the campaign being reached, so campId 0
                            // logs reaching campaign 2.
                            if (campId + 1 == 1)
                            {
                                AnalyticsManager.Instance.LogAdjust("Reach_Campaign2_Chap1", null, -1d);
                            }
                            if (campId + 1 == 2)
                            {
                                AnalyticsManager.Instance.LogAdjust("Reach_Campaign3_Chap1", null, -1d);
                            }
                            if (campId + 1 == 3)
                            {
                                AnalyticsManager.Instance.LogAdjust("Reach_Campaign4_Chap1", null, -1d);
                            }
                        }
                        //Changing campaign
                        campaignProg = new CampaignProgression();
                        chapterProg.Campaigns.Add(campaignProg);

                        campaignUnlocked = curChapter.GetCampaign(campId + 1);
                        curdungeonProg = new MazeProgression();
                        campaignProg.Dungeons.Add(curdungeonProg);

                        dungeonUnlocked = campaignUnlocked.Dungeons[0];
                        return;
                    }
                }
                else
                {
                    // Next dungeon in the same campaign. Example: dunId 2 unlocks definition
                    // dungeon 3.
                    curdungeonProg = new MazeProgression();
                    campaignProg.Dungeons.Add(curdungeonProg);

                    dungeonUnlocked = curCampaign.Dungeons[dunId + 1];
                    return;
                }
            }
        }
        // Reached only when nothing was unlocked, because every unlocking path returns early
        // above.
        curCampDefMng.CampaignsUpdated();
    }
    #endregion


    /// <summary>
    /// Will use the last cached team if i omits to set the "id" parameter
    /// </summary>
    public TeamDefinition GetTeam(int i = -1)
    {
        // A negative index means the current team. If that team is incomplete, the first complete
        // team becomes CurrentTeam. If none is complete, CurrentTeam is kept as is. Every array
        // entry must be non-null.
        if (i < 0)
        {
            if (!MonstersTeams[CurrentTeam].IsComplete())
            {
                i = 0;
                for (;i<MonstersTeams.Length;i++)
                {
                    if (MonstersTeams[i].IsComplete())
                    {
                        CurrentTeam = i;
                        break;
                    }
                }
            }
            i = CurrentTeam;
        }
        return MonstersTeams[i];
    }

    public int IndexOfTeam(TeamDefinition team)
    {
        for (int i = 0; i < MonstersTeams.Length;i++)
        {
            if (MonstersTeams[i].Same(team))
            {
                return i;
            }
        }
        // Returns 0 when no team matches, which reads the same as the first team.
        return 0;
    }

    public bool IsMonsterInBestiary (PlayerMonster playerMonster)
    {
        return MonstersBestiary.Contains(playerMonster.MonsterId);
    }

    public bool IsMonsterInAnyTeams(PlayerMonster pm)
    {
        return IsMonsterInTeams(pm.Id) || IsMonsterInPvPTeam(pm.Id);
    }

    public bool IsMonsterInTeams(PlayerMonster pm)
    {
        return IsMonsterInTeams(pm.Id);
    }

    public bool IsMonsterInPvPTeam(PlayerMonster pm)
    {
        return IsMonsterInPvPTeam(pm.Id);
    }

    public bool IsMonsterInPvPTeam (int monsterUID)
    {
        if (PvPTeam == null)
        {
            return false;
        }
        else
        {
            foreach (int i in PvPTeam)
            {
                if (i == monsterUID)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public bool IsMonsterInInventory(string monsterID, bool ignoreFirstOccurence = false)
    {
        int count = 0;
        foreach (PlayerMonster pm in MonstersInventory)
        {
            if (pm.Definition.MonsterID == monsterID)
            {
                // With ignoreFirstOccurence set, at least two copies are needed.
                if (!ignoreFirstOccurence)
                    return true;

                count++;
                if (count > 1)
                    return true;
            }

        }
        return false;
    }

    public bool IsMonsterInTeams(int monster)
    {
        foreach (TeamDefinition teamd in MonstersTeams)
        {
            if (teamd.Monsters.Contains(monster))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Counts the copies each species needs, then checks them all. Example: A, A, B needs two A and
    /// one B. An empty list returns true.
    /// </summary>
    public bool IsMonsterSetInInventory(IEnumerable<string> monsterList, 
        bool excludeTeamMembers = false, string idToExclude = null)
    {
        Dictionary<string, int> necessity = new Dictionary<string, int>();
        
        foreach (string monsterID in monsterList)
        {
            if (necessity.ContainsKey(monsterID))
            {
                necessity[monsterID]++;
            }
            else
            {
                necessity.Add(monsterID, 1);
            }
        }

        bool result = true;
        
        foreach (string id in necessity.Keys)
        {
            result &= necessity[id] <= GetMonsterAmountInInventory(id, excludeTeamMembers, idToExclude);
        }

        return result;
    }

    public bool IsCampaignUnlocked(string campaignID, int difficulty)
    {

        List<ChapterProgression> chapterProgressions = GetChapterProgression(difficulty);

        int indexChapter = CampaignsDefinitionManager.Instance.StoryCampaigns.GetIndexOfChapterByCampaignID(campaignID);
        int indexCampaign = CampaignsDefinitionManager.Instance.StoryCampaigns.GetIndexOfCampaignByID(campaignID);


        // A campaign counts as unlocked once progression holds an entry at its chapter and
        // campaign positions. Unknown ids return false.
        if (indexChapter != -1 && indexCampaign != -1 && indexChapter < chapterProgressions.Count && indexCampaign < chapterProgressions[indexChapter].Campaigns.Count)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Counts owned copies of a species, optionally skipping monsters in any team. When idToExclude
    /// equals id, one copy is subtracted. Example: three copies of A with idToExclude "A" gives 2.
    /// </summary>
    private int GetMonsterAmountInInventory(string id, bool excludeTeamMembers = false, string idToExclude = null)
    {
        int amount = 0;
        bool firstTimeExclusionFlag = false;
        foreach (PlayerMonster pm in MonstersInventory)
        {
            if (pm.Definition.MonsterID == id)
            {
                if (!excludeTeamMembers || !IsMonsterInAnyTeams(pm))
                {
                    amount++;
                    if (idToExclude != null && !firstTimeExclusionFlag && pm.Definition.MonsterID == idToExclude)
                    {
                        firstTimeExclusionFlag = true;
                        amount--;
                    }
                }
            }
        }

        return amount;
    }

    public bool IsMonsterInInventory(PlayerMonster monster)
    {
        foreach (PlayerMonster pm in MonstersInventory)
        {
            // Matches by species, so this is true when any owned monster shares the definition,
            // even if this instance isn't owned.
            if (pm.Definition.MonsterID == monster.Definition.MonsterID)
                return true;
        }
        return false;
    }

    public PlayerMonster GetMonsterById(int id)
    {
        for (int i = 0; i < MonstersInventory.Count; i++)
        {
            PlayerMonster m = MonstersInventory[i];
            if (m.Id == id)
            {
                return m;
            }
        }
        return null;
    }

    public List<PlayerMonster> GetMonstersTeam(int id)
    {
        return MonstersTeams[id].GetMonstersTeam();
    }

    /// <summary>
    /// Looks up by objectId, not by playerId.
    /// </summary>
    public Ally GetAllyByAllyId(string Id)
    {
        foreach (var monster in Friends)
        {
            if (monster.objectId == Id)
                return monster;
        }
        return null;
    }

    /// <summary>
    /// The gift is recorded, credited and saved before cleanup. Cleanup drops entries whose endAt
    /// has passed, which can include the gift just added.
    /// </summary>
    public void RedeemPromotionalGift(PromotionalGiftModel giftmodel, bool autoClean = true)
    {
        Debug.Log("Adding gift :: " + giftmodel.objectId);

        redeemedGiftList.Add(giftmodel);

        OfferManager.Instance.CreditGift(giftmodel.gift);
        ProgressionManager.Instance.SaveProgressionToDisk(false);

        if (autoClean)
        {
            if (redeemedGiftList.Count > 0)
            {
                for (int i = 0; i < redeemedGiftList.Count; i++)
                {
                    if (redeemedGiftList[i].endAt < DateTime.UtcNow)
                    {
                        // The i-- keeps the element that shifts into slot i from being skipped.
                        redeemedGiftList.RemoveAt(i--);
                    }
                }
            }
        }
    }

    private DateTime GetDateFromNowAfterSecond(double seconds)
    {
        DateTime date = DateTime.Now;
        date = date.AddSeconds(seconds);

        // Local time, not UTC, truncated to whole seconds. Example: 10:00:00.750 plus 30 seconds
        // gives 10:00:30.
        return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
    }
    /// <summary>
    /// Mutates the caller's list: entries without a leader monster or nickname are removed from
    /// syncedFriends. ToArray copies allow removal while iterating.
    /// </summary>
    public void SyncFriends(List<Ally> syncedFriends)
    {
        bool removedFriend = false;
        foreach (Ally syncedFriend in syncedFriends.ToArray())
        {
            if (syncedFriend.leaderMonster == null ||
                syncedFriend.nickname == null)
            {
                removedFriend = true;
                syncedFriends.Remove(syncedFriend);
            }
        }
        foreach (Ally playerFriend in Friends.ToArray())
        {
            // Local friends absent from the synced list are dropped. Contains compares with Ally's
            // Equals. Synced friends not already local are not added here.
            if (!syncedFriends.Contains(playerFriend))
            {
                removedFriend = true;
                Friends.Remove(playerFriend);
            }
        }

        // update the others
        foreach (Ally syncedFriend in syncedFriends)
        {
            string objId = syncedFriend.objectId;
            Ally playerFriend = Friends.Find(x => x.objectId == objId);
            if (playerFriend != null)
            {
                // A banned friend is unfriended through FriendManager instead of being refreshed.
                if (syncedFriend.tag == "banned")
                {
                    FriendManager.Instance.Unfriend(playerFriend);
                }
                else
                {
                    playerFriend.updatedAt = syncedFriend.updatedAt;
                    playerFriend.nickname = syncedFriend.nickname;
                    playerFriend.playerId = syncedFriend.playerId;
                    playerFriend.leaderMonster = syncedFriend.leaderMonster;
                    playerFriend.level = syncedFriend.level;
                    playerFriend.playerInbox = syncedFriend.playerInbox;
                    playerFriend.tag = syncedFriend.tag;
                }
            }
        }

        // Any removal, whether incomplete server data or a missing friend, raises a warning
        // analytics event.
        if (removedFriend)
        {
            //report the bug ! human error ?
            AnalyticsManager.Instance.TrackErrorEvent(GameAnalyticsSDK.GAErrorSeverity.Warning, "rmv_friend", "A friend has been removed from a friend list");
        }
    }

    /// <summary>
    /// Players are deduplicated by playerId. Returns true only when a new entry was added.
    /// </summary>
    public bool EnlistPlayer(Ally sender)
    {
        bool found = false;
        foreach (EnlistedPlayer ep in EnlistedPlayers)
        {
            if (ep.uid == sender.playerId)
            {
                found = true;
            }
        }
        if (!found)
        {
            // Checked before the add, so this fires for the first enlisted player only.
            if (EnlistedPlayers.Count == 0)
            {
                AnalyticsManager.Instance.TrackDesign("FirstTimeEnlist");
            }

            EnlistedPlayer newEP = new EnlistedPlayer();
            newEP.name = LocalizationManager.AutoCaps(sender.nickname);
            newEP.uid = sender.playerId;
            EnlistedPlayers.Add(newEP);

            AnalyticsManager.Instance.TrackDesign("PlayerElisted", (float)EnlistedPlayers.Count, "count", EnlistedPlayers.Count.ToString());
            return true;
        }
        return false;
    }

    public string UnseenEnlistedPlayersNumber()
    {
        // -1 means the enlist list was never viewed, shown as "!". Otherwise the difference is
        // shown. Example: 7 enlisted and 5 last seen gives "2".
        if (LastEnlistNumberSeen == -1)
        {
            return "!";
        }
        return (EnlistedPlayers.Count - LastEnlistNumberSeen).ToString();
    }
    public string FBConnectNotSeenWarning()
    {
        // Shows "!" until "FB" is recorded in FirstTimeTutos.
        return FirstTimeTutos.Contains("FB") ? string.Empty : "!";
    }
    /// <summary>
    /// Counts today's news whose id is not in LastNewsSeen.
    /// </summary>
    public string UnseenNewsNumber()
    {
        int number = 0;
        var list = NewsManager.Instance.GetCurrentDailyNews();
        for (int i = 0; i < list.Count; i++)
        {
            if (!LastNewsSeen.Contains(list[i].id))
                number++;
        }
        return number.ToString();
    }
    /// <summary>
    /// Counts normal-difficulty campaigns whose cleared reward was given.
    /// </summary>
    public int NormalDifficultyCampaignsCompleteCount
    {
        get
        {
            int count = 0;
            List<ChapterProgression> chapterProgressions = GetChapterProgression(0);
            if (chapterProgressions == null)
                return 0;
            foreach (var pro in chapterProgressions)
            {
                foreach (var p in pro.Campaigns)
                {
                    if (p.ClearedRewardGiven)
                        count++;
                }
            }
            return count;
        }
    }

    public string QuestThreadClaimableNumber()
    {
        int number = 0;
        foreach (QuestProgression challenge in Challenges.QuestsInProgress)
        {
            if (challenge.IsClaimable)
            {
                number++;
            }
        }
        return number.ToString();
    }

    public void NotifyQuestCompletion()
    {
        foreach (QuestProgression challenge in Challenges.QuestsInProgress)
        {
            Challenges.NotifyIfReady(challenge);
        }
    }

    /// <summary>
    /// Inbox messages, plus claimable quests, plus one when there is no PvP defence team or the
    /// daily reward is due. Example: 2 messages, 1 claimable quest and a due reward gives "4".
    /// </summary>
    public string InnMenuNotificationNumber()
    {
        int number = 0;
        var list = InboxManager.Instance.GetInbox();
        if (list != null)
            number += list.Count; // messages
        foreach (QuestProgression challenge in Challenges.QuestsInProgress)
        {
            if (challenge.IsClaimable)
            {
                number++;
            }
        }
        if ((PvPTeam == null || PvPTeam.Length == 0) || DateTime.UtcNow > DateOfNextReward)
        {
            number++;
        }
        return number.ToString();
    }

    /// <summary>
    /// Gathers every stored id that IsIdConvertable accepts, to be sent for remapping. The HashSet
    /// drops duplicates across friends, invites, enlisted players and messages.
    /// </summary>
    public HashSet<string> GetOldIdsFromProgression()
    {
        HashSet<string> idsHashSet = new HashSet<string>();

        foreach (Ally Invitation in PendingInvites)
        {
            if (this.IsIdConvertable(Invitation.objectId))
            {
                idsHashSet.Add(Invitation.objectId);
            }
            if (this.IsIdConvertable(Invitation.playerId)) 
            {
                idsHashSet.Add(Invitation.playerId);
            }
            if (this.IsIdConvertable(Invitation.playerInbox)) 
            {
                idsHashSet.Add(Invitation.playerInbox);
            }
        }

        foreach (Ally Friend in Friends)
        {
            if (this.IsIdConvertable(Friend.objectId))
            {
                idsHashSet.Add(Friend.objectId);
            }
            if (this.IsIdConvertable(Friend.playerId)) 
            {
                idsHashSet.Add(Friend.playerId);
            }
            if (this.IsIdConvertable(Friend.playerInbox)) 
            {
                idsHashSet.Add(Friend.playerInbox);
            }
        }

        foreach (string friendId in FriendHistoric)
        {
            if (this.IsIdConvertable(friendId))
            {
                idsHashSet.Add(friendId);
            }
        }

        foreach (EnlistedPlayer EnlistedPlayer in EnlistedPlayers)
        {
            if (this.IsIdConvertable(EnlistedPlayer.uid))
            {
                idsHashSet.Add(EnlistedPlayer.uid);
            }
        }

        if (this.IsIdConvertable(this.EnlistReferer))
        {
            idsHashSet.Add(this.EnlistReferer);
        }


        foreach (MessageModel message in ReceivedInbox.Messages)
        {
            if (message.Sender != null)
            {
                if (this.IsIdConvertable(message.Sender.objectId))
                {
                    idsHashSet.Add(message.Sender.objectId);
                }
                if (this.IsIdConvertable(message.Sender.playerId))
                {
                    idsHashSet.Add(message.Sender.playerId);
                }
                if (this.IsIdConvertable(message.Sender.playerInbox))
                {
                    idsHashSet.Add(message.Sender.playerInbox);
                }
            }
        }

        foreach (MessageToSend message in Outbox.Messages)
        {
            if (this.IsIdConvertable(message.playerInbox))
            {
                idsHashSet.Add(message.playerInbox);
            }
        }

        return idsHashSet;
    }




}
