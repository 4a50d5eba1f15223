/*
 * Keeps the player's save model in memory and decides when it is read, rebuilt, written and reset.
 * LoadContent reads the save (or builds a default), trims progress lists to match the current
 * campaign and event definitions, updates session and analytics data, rebuilds quest threads, then
 * saves and signals completion. Most other members read or change that loaded model through
 * PlayerData, so they need LoadContent, OverrideProgression or CreateDefaultProgression to have
 * run first. Gameplay code calls the rest for rewards, purchases, PvP and difficulty gates,
 * inventory checks and locating the current dungeon or campaign progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameAnalyticsSDK;
using UnityEngine;


/// <summary>
/// Singleton loader for the player's progression. A single instance is reached through Instance,
/// and the private constructor means new instances come only from the static field initializer or
/// WipeLoadedProgression.
/// </summary>
public class ProgressionManager : InitialLoadable
{
    /// <summary>
    /// Created eagerly. WipeLoadedProgression swaps it for a fresh, empty instance, so code holding
    /// the old reference still sees the old data.
    /// </summary>
    private static ProgressionManager _instance = new ProgressionManager();

    /// <summary>
    /// Backing store for PlayerProgression. EmptyData nulls it directly, and
    /// CreateDefaultProgression writes the nickname through it.
    /// </summary>
    private PlayerProgressionModel _playerProgression;

    /// <summary>
    /// Set when IncrementVersion runs before any progression exists. LoadContent checks it after
    /// loading and repeats the forced save.
    /// </summary>
    private bool _needIncrementVersion;

    /// <summary>
    /// Static scratch maze progression handed out during the tutorial. Because it is static it
    /// survives WipeLoadedProgression, so ResetSave and LoadContent clear it explicitly.
    /// </summary>
    private static MazeProgression _tutorialMazeProgression;

    private ProgressionManager()
    {
    }

    /// <summary>
    /// Raised by CallBoxUpdated, and only once the tutorial is past the first dungeon.
    /// </summary>
    public event Utils.CallbackHandler OnBoxUpdated;

    public PlayerProgressionModel PlayerProgression
    {
        get { return _playerProgression; }
        private set
        {
            _playerProgression = value;
            

        }
    }

    /// <summary>
    /// Accés au propriétés des modèles de sauvegarde
    /// </summary>
    public CompressedProgressionData PlayerData
    {
        // Returns null instead of throwing when no progression is loaded. Most members below
        // dereference PlayerData without checking, so they assume a loaded save.
        get { return PlayerProgression == null ? null : PlayerProgression.CompressedData; }
    }

    /// <summary>
    /// Returns true with no campaign selected or when an event is selected. For story campaigns it
    /// returns true only while the selected difficulty is 0.
    /// </summary>
    public bool CanShowDialogueForHighDifficulty()
    {
        if(CampaignsDefinitionManager.Instance.CurrentCampaign == null || CampaignsDefinitionManager.Instance.CurrentCampaign is EventDefinition)
        {
            return true;
        }

        return PlayerData.SelectedDifficulty == 0;
    }


    public void SyncCommunications()
    {
        // Does nothing until the game config is loaded, because the daily bonus table comes from
        // it.
        if (!GlobalGameConfigManager.Instance.IsLoaded)
        {
            return;
        }
        // Daily rewards and notifications stay off until the tutorial is past the
        // monster-collecting step.
        if (!TutorialManager.Instance.StateIsHigherThan(TutorialStep.WaitForEnoughMonsters))
        {
            return;
        }
        // Elapsed time since the last claim. The claim time is stored as local midnight
        // (DateTime.Today), so a claim on day D at 10:00 makes the next gift available from 00:00
        // on day D+1.
        TimeSpan diff = new TimeSpan(DateTime.Now.Ticks - PlayerData.LastDailyReward.Ticks);
        int gift;
        if (diff.TotalDays > 1)
        {
            PlayerData.LastDailyReward = DateTime.Today;
            // The chain continues only if the claim falls within the second day after the stored
            // midnight. Example: last claim stored as D 00:00; a claim at D+1 23:00 (47h)
            // increments the chain, while one at D+2 00:30 (48.5h) resets it to 0.
            if (diff.TotalDays > 2)
            {
                PlayerData.DailyChain = 0;
            }
            else
            {
               PlayerData.DailyChain++;
            }
            gift = PlayerData.DailyChain;
            // Clamps the chain to an index into DailyBonusPerConsecutiveDays. Example: chain 9
            // with 7 entries gives index 6, so streaks past the table keep the last reward.
            if (gift < 0)
            {
                gift = 0;
            }
            if (gift >= GlobalGameConfigManager.Instance.GameConfig.DailyBonusPerConsecutiveDays.Count)
            {
                gift = GlobalGameConfigManager.Instance.GameConfig.DailyBonusPerConsecutiveDays.Count - 1;
            }
            
            // Gift index 0 uses the "first day" wording. Gift 0 happens on a fresh or reset chain,
            // and also on a continued chain whose counter was negative before clamping.
            string bodyKey = gift != 0 ? "msg_daily_gift_body" : "msg_daily_gift_body_first";
            string subjectKey  = (gift != 0 ? "msg_daily_gift_summary" : "msg_daily_gift_summary_first");
            
            // The final argument is the 1-based streak day shown in the message, taken from the
            // unclamped chain. Example: chain 9 shows "10" while paying the reward at the clamped
            // index.
            InboxManager.Instance.SendGameplayMessage(
                "msg_daily_gift_title", bodyKey, 
                subjectKey,  
                new Gift("daily_gift", GlobalGameConfigManager.Instance.GameConfig.DailyBonusPerConsecutiveDays[gift]), (PlayerData.DailyChain + 1).ToString());
        }
        // Runs whether or not a gift was sent, so notifications are re-registered every time the
        // guards above pass.
        PlayerProgression.RegisterLocalNotifications((int)PlayerProgression.XpLevel);
    }





    /// <summary>
    /// Replaces the singleton with an empty instance whose progression is null until it is loaded
    /// again. The static tutorial maze progression is not cleared here.
    /// </summary>
    public void WipeLoadedProgression()
    {

        ProgressionManager._instance = null;
        ProgressionManager._instance = new ProgressionManager();
    }

    /// <summary>
    /// Rebuilds a default save while keeping the existing watermark. The copy has to be taken
    /// before CreateDefaultProgression, which replaces the model and draws a new random watermark.
    /// </summary>
    public void ResetSave(bool doCheckUpdate = true)
    {
        var watermarkCopy = PlayerProgression.Watermark;
        CreateDefaultProgression(EnterNamePopUp.DefaultName);
        PlayerProgression.Watermark = watermarkCopy;
        // Forced, so the fresh save is written even before the tutorial passes the first dungeon
        // and even when VRef is set.
        SaveProgressionToDisk(true);
        PlayerProgression.GetNotificationsToReset();
        _tutorialMazeProgression = null;
        PopUpManager.Instance.ClearDialogPool();
        // When true, asks UpdateManager to check for an update and go to the update scene.
        // ResetSave(false) skips this step.
        if (doCheckUpdate)
        {
            UpdateManager.Instance.CheckUpdateInGame(false, true, UpdateManager.Instance.GotoUpdateScene);
        }
        MenuManager.Instance.RefreshHeader();
    }

    /// <summary>
    /// Resolves the saved PvP team ids into monsters. It returns null, not a partial list, when the
    /// team is missing or empty or when any id no longer matches a monster in the inventory.
    /// </summary>
    public List<PlayerMonster> GetPvPTeam()
    {
        List<PlayerMonster> team = new List<PlayerMonster>();

        if (PlayerData.PvPTeam == null || PlayerData.PvPTeam.Length == 0)
        {
            return null;
        }
        foreach (int memberId in PlayerData.PvPTeam)
        {
            PlayerMonster pm = PlayerData.GetMonsterById(memberId);
            if (pm == null)
            {
                return null;
            }
            team.Add(pm);
        }
        return team;
    }


    /// <summary>
    /// Force la sauvegarde de la version du contenu du jeu
    /// </summary>
    public void IncrementVersion()
    {
        // With a model loaded, this performs a forced save, which stamps the current client and
        // content version.
        if (PlayerProgression != null)
        {
            SaveProgressionToDisk(true);
            _needIncrementVersion = false;
        }
        else
        {
            // No model yet, so the save is deferred. LoadContent calls this method again once the
            // progression exists.
            _needIncrementVersion = true;
        }
    }

    /// <summary>
    /// Marks the first record with a matching purchase id as backend-validated. Unknown ids are
    /// ignored, and it assumes PlayerData is loaded.
    /// </summary>
    public void ValidateInAppRec(string purchaseID)
    {

        foreach (IAPRec rec in PlayerData.IapsRecs)
        {
            if (rec.purchaseID == purchaseID)
            {
                rec.ValidatedBy = "Backend";
                break;
            }
        }
    }

    /// <summary>
    /// Linear search by purchase id; returns the first match or null.
    /// </summary>
    public IAPRec GetInAppRecord(string purchaseID)
    {
        foreach (IAPRec rec in PlayerData.IapsRecs)
        {
            if (rec.purchaseID == purchaseID)
            {
                return rec;
            }
        }
        return null;
    }





    /// <summary>
    /// Sauvegarde les données de progression dans le fichier de sauvegarde
    /// </summary>
    public void SaveProgressionToDisk(bool forceSave = false)
    {
        // No model loaded means nothing to write, and the analytics flag below is left unchanged.
        if (PlayerProgression == null)
        {
            return;
        }


        // A non-zero VRef blocks every save that is not forced. Callers such as ResetSave and
        // IncrementVersion pass true to get past it.
        if (PlayerData.VRef != 0 && !forceSave)
        {
            return;
        }
        // Normal saves are written only after the tutorial is past the first dungeon. Until then,
        // progress stays in memory unless a save is forced.
        if (TutorialManager.Instance.StateIsHigherThan(TutorialStep.FirstDungeon) || forceSave)
        {
            // Keeps a one-step backup of the current file before it is overwritten.
            // ReadProgressionFromDisk falls back to this backup. A failed copy only logs a
            // warning, and the save still goes ahead.
            if (System.IO.File.Exists(Application.persistentDataPath + "/GameSave.wtf"))
            {
                try
                {
                    System.IO.File.Copy(Application.persistentDataPath + "/GameSave.wtf",
                                        Application.persistentDataPath + "/GameSave_old.wtf", true);
                }
                catch (Exception)
                {
                    Debug.LogWarning("Exception raised on GameSave Copy");
                }
            }
            PlayerProgression.SaveTime = DateTime.UtcNow;
            // Stamps the save as "<trimmed client version>/<content version>".
            PlayerProgression.CompressedData.Version = UpdateManager.CLIENT_VERSION.Trim() + "/" +
                                                       UpdateManager.Instance.CurrentContentVersion;
            
            FileManager.Instance.SaveJSONObject<PlayerProgressionModel>("GameSave.json", PlayerProgression);
        }
        // Runs even when the write above was skipped, so the analytics permission always tracks
        // the Isolated flag.
        AnalyticsManager.AllowAnalytics = !PlayerProgression.Isolated;
    }


    /// <summary>
    /// Permet de complétement ecraser le contenu de sauvegarde de manière sécurisée
    /// </summary>
    /// <param name="newProgression">le nouveau contenu de sauvegarde valide</param>
    public void OverrideProgression(PlayerProgressionModel newProgression)
    {
        // Accepts null. In that case IsLoaded becomes false and later PlayerData reads return
        // null.
        PlayerProgression = newProgression;
        if (newProgression != null)
        {
            // Refreshes the device status on the incoming model, the same way loading from disk
            // and default creation do.
            newProgression.CompressedData.DAC = DeviceChecker.DeviceStatus();
            AnalyticsManager.AllowAnalytics = !newProgression.Isolated;
        }
        IsLoaded = PlayerProgression != null;

        // Debug options saved in the new model are applied only when a model was actually set.
        if (IsLoaded)
        {
            UpdateDebug();
        }
    }

    /// <summary>
    /// Crée un contenu de sauvegarde par défaut, à appeller au lancement du jeu pour tout tester facilement
    /// </summary>
    /// <param name="optionalNickname">le surnom du joueur de test</param>
    /// <returns></returns>
    public PlayerProgressionModel CreateDefaultProgression(string optionalNickname = "Anonymous")
    {
        // Must be assigned first, because PlayerData and every PlayerData line below read through
        // this new model.
        PlayerProgression = new PlayerProgressionModel();
        // Resets every team slot on the new data. The inventory and starter team are left alone
        // because both flags are false.
        ReinitializeTeamsAndInventory(PlayerData);
        PlayerData.PendingInvites = new List<Ally>();
        PlayerData.Friends = new List<Ally>();
        PlayerData.FriendHistoric = new List<string>();

        PlayerProgression.XpLevel = 1L;
        PlayerProgression.Channel = 0;
        // Random.Range with ints excludes the upper bound, so the watermark falls between 1000 and
        // 89999.
        PlayerProgression.Watermark = UnityEngine.Random.Range(1000, 90000);
        // Sets energy from the model's default maximum. If the config has level tables, energy is
        // set again below from level 1's maximum.
        PlayerData.CurrentEnergy = (long)PlayerData.EnergyMaximum;
        GlobalGameConfigModel config = GlobalGameConfigManager.Instance.GameConfig;
        // Uses a blank config when the real one is not loaded, so the reads below do not
        // dereference null and simply find empty tables.
        if (!GlobalGameConfigManager.Instance.IsLoaded || config == null)
        {
            config = new GlobalGameConfigModel();
        }
        // Level-1 limits are read from index 0 of each level table, but only LevelsXp is checked.
        // The other tables are indexed on the assumption that they are just as long.
        if (config.LevelsXp != null && config.LevelsXp.Length > 0)
        {
            PlayerData.XpMax = (long)config.LevelsXp[0];
            PlayerData.EnergyMaximum = (long)config.LevelsEnergyMax[0];
            PlayerData.CurrentEnergy = (long)PlayerData.EnergyMaximum;
            PlayerData.MaxCost = config.LevelsMonsterCost[0];
            PlayerData.FriendsMax = (long)config.LevelsFriendsLimit[0];
            PlayerData.MaxMonstersSlot = (long)config.LevelsNumMonsters[0];
        }
        // Starting gems and coins come from the config, or from the blank config's defaults when
        // it is not loaded.
        PlayerProgression.AddGems(config.InitialHCAmount,true);
        PlayerProgression.Coins = (long)config.InitialSCAmount;
        _playerProgression.nickName = optionalNickname;
        PlayerProgression.CompressedData.DAC = DeviceChecker.DeviceStatus();

        VIPLevel[] viplevels = config.VIPLevels;

        // VIP level 0 supplies the first day's food refills and raid tickets.
        if(viplevels != null && viplevels.Length > 0)
        {
            PlayerData.EnergyRefillLeft = (long)viplevels[0].FoodRefillPerDay;
            PlayerData.AddSpecialItem("RaidTicket", (long)viplevels[0].RaidTicketsPerDay);
        }

        return PlayerProgression;
    }


    /// <summary>
    /// Retourne le contenu de sauvegarde s'il existe, sinon renvoit null
    /// </summary>
    /// <returns>Retourne les données de progression sauvegardées sur le téléphone</returns>
    public PlayerProgressionModel ReadProgressionFromDisk()
    {
        // Reads the main save first. If it yields nothing, the backup written by
        // SaveProgressionToDisk is tried.
        var prog = FileManager.Instance.GetJSONObject<PlayerProgressionModel>("GameSave.json",false, true);
        if (prog == null)
        {
            prog = FileManager.Instance.GetJSONObject<PlayerProgressionModel>("GameSave_old.json", false, true);

            if (prog != null)
            {
                // The analytics message tells a missing main file apart from one that exists but
                // could not be read.
                string message;
                if (!System.IO.File.Exists(Application.persistentDataPath + "/GameSave.wtf"))
                {
                    message = "Save File missing";
                }
                else
                {
                    message = "Save File corrupt";
                }
                AnalyticsManager.Instance.TrackErrorEvent(GAErrorSeverity.Warning, "SaveRestoredFromBackup", message);

                // Copies the backup over the main file so that the next read finds a valid
                // primary. This copy is not inside a try block.
                System.IO.File.Copy(Application.persistentDataPath + "/GameSave_old.wtf",
                                    Application.persistentDataPath + "/GameSave.wtf", true);
            }
        }
        // Applied only when some save was found. With null the caller (LoadContent) builds a
        // default instead.
        if (prog != null)
        {
            AnalyticsManager.AllowAnalytics = !prog.Isolated;
            prog.CompressedData.DAC = DeviceChecker.DeviceStatus();
        }

        return prog;
    }


    /// <summary>
    /// Restores gems, special items, monsters and bestiary from the snapshot taken before a gacha
    /// pull. New collections are built from the snapshot, so later edits to the progression do not
    /// change it. The save that follows is not forced, so the VRef and tutorial checks still apply.
    /// </summary>
    public void RollBackGacha(PlayerProgessBeforeGacha gachaData)
    {
        PlayerProgression.Gems = gachaData.Gems;
        PlayerProgression.CompressedData.SpecialItemsInventory = gachaData.SpecialItems.ToList();
        PlayerProgression.CompressedData.MonstersInventory = gachaData.Monsters.ToList();
        PlayerProgression.CompressedData.MonstersBestiary = new HashSet<string>(gachaData.Bestiary);
        SaveProgressionToDisk();
    }


    /// <summary>
    /// Returns "1" to show the PvP widget's alert and "0" otherwise. This method returns strings,
    /// not booleans.
    /// </summary>
    public string DoEnablePvPWidget()
    {
        ConfigRegistry localRegistry = UpdateManager.GetLocalRegistry();
        // Hidden for isolated players, before the tutorial is complete, when the server boot data
        // disables PvP, below MinPvPLevel, or with fewer than nine non-material monsters.
        if (
            Instance.PlayerProgression.Isolated ||
            !TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete) ||
            !localRegistry.ServerBootData.version.PvPEnabled ||
            Instance.PlayerProgression.XpLevel < GlobalGameConfigManager.Instance.GameConfig.MinPvPLevel || !Instance.HasEnoughMonstersToEnterPVP()
            )
        {
            return "0";
        }

        List<PlayerMonster> PVPTeam = GetPvPTeam();
        // Flags the widget when no usable team is set, or when DateOfNextReward has passed.
        // DateTime.MinValue means no reward date is set and does not count as passed.
        if (PVPTeam == null || PVPTeam.Count == 0 || (DateTime.UtcNow > PlayerData.DateOfNextReward && PlayerData.DateOfNextReward != DateTime.MinValue))
        {
            return "1";
        }

        return "0";
    }

    /// <summary>
    /// Tops up daily VIP allowances for the current VIP level. Example: FoodRefillPerDay 3 with 1
    /// refill left gives 3, while 5 left stays 5. Raid tickets are likewise only raised to the
    /// daily amount, never lowered.
    /// </summary>
    public void ResetVIPRelatedValues()
    {
        int currentVIPLevel = PlayerData.CurrentVIPLevel;
        VIPLevel[] viplevels = GlobalGameConfigManager.Instance.GameConfig.VIPLevels;
        
        
        // The VIP level is used as a direct index into the table, so a level beyond the table
        // counts as no entry.
        if(viplevels != null && viplevels.Length > currentVIPLevel)
        {
            int foodRefillPerDay = viplevels[currentVIPLevel].FoodRefillPerDay;
            long nextTimeFreeFoodSalvage = PlayerData.EnergyRefillLeft.Value;
            PlayerData.EnergyRefillLeft.Value = Math.Max(foodRefillPerDay, nextTimeFreeFoodSalvage);
            
            int raidTicketsPerDay = viplevels[currentVIPLevel].RaidTicketsPerDay;
            if (PlayerData.GetSpecialItemCount("RaidTicket") < raidTicketsPerDay)
            {
                PlayerData.SetSpecialItemCount("RaidTicket", raidTicketsPerDay);
            }
        }else{
            // With no table entry for the level, refills are set to -1.
            PlayerData.EnergyRefillLeft.Value = -1;
        }

        
    }










    public override void LoadContent()
    {
        // Runs the base loader first, then discards any tutorial maze progression left from a
        // previous load.
        base.LoadContent();
        _tutorialMazeProgression = null;

        PlayerProgression = ReadProgressionFromDisk();
        if (PlayerProgression == null)
        {
            Debug.Log("Initializing default progression");
            // CreateDefaultProgression assigns PlayerProgression itself, so no return value is
            // needed here.
            CreateDefaultProgression();
        }

        // The upper bound is inclusive. With UnlockedDifficulties 2, difficulties 0, 1 and 2 each
        // get a call to unlock their next dungeon.
        for (int difficulty = 0; difficulty <= PlayerData.UnlockedDifficulties; difficulty++)
        {
            
            DungeonDefinition elementaryDungeon;
            CampaignDefinition relatedCampaign;
            ChapterDefinition relatedChapter;

            PlayerData.UnlockNextDungeon(out elementaryDungeon, out relatedCampaign, out relatedChapter, difficulty);

        }

        // Completes a version save that was requested before any progression existed.
        if (_needIncrementVersion)
        {
            IncrementVersion();
        }
        if (MenuManager.Instance.HeaderPanel != null)
        {
            MenuManager.Instance.HeaderPanel.SetHeader();
        }
        IsLoaded = (PlayerProgression != null);


        // Trimming needs the campaign definitions. Progress entries are matched to definitions by
        // list position, and entries past the end of a definition list are removed.
        if (PlayerProgression != null && CampaignsDefinitionManager.Instance.IsLoaded)
        {

            List<ChapterDefinition> allChapters = CampaignsDefinitionManager.Instance.AllChapters;
            for (int difficulty = 0; difficulty <= PlayerData.UnlockedDifficulties; difficulty++)
            {
                

                List<ChapterProgression> chapters = PlayerData.GetChapterProgression(difficulty);
                if (chapters == null)
                {
                    continue;
                }

                for (int iChapter = 0; iChapter < chapters.Count; iChapter++)
                {
                    if (iChapter >= allChapters.Count)
                    {
                        // RemoveAt with i-- keeps the index in place, so the element that shifts
                        // into this slot is checked next. Once past the end, each later chapter is
                        // removed in turn.
                        chapters.RemoveAt(iChapter--);
                        continue;
                    }

                    ChapterProgression chapterProgression = chapters[iChapter];
                    ChapterDefinition chapterDefinition = allChapters[iChapter];

                    for (int iCampaign = 0; iCampaign < chapterProgression.Campaigns.Count; iCampaign++)
                    {
                        if (iCampaign >= chapterDefinition.Campaigns.Count)
                        {
                            chapterProgression.Campaigns.RemoveAt(iCampaign--);
                            continue;
                        }

                        CampaignProgression campaignProgression = chapterProgression.Campaigns[iCampaign];
                        CampaignDefinition campaignDefinition = chapterDefinition.Campaigns[iCampaign];
                        SyncCampaign(campaignProgression, campaignDefinition);
                    }
                }
            }

            // Event progress is matched by id rather than position. An event with no definition is
            // dropped the same way, by RemoveAt with a decremented index.
            for (int iEvent = 0; iEvent < PlayerData.PVEEvents.Count; iEvent++)
            {
                EventProgression eventProgression = PlayerData.PVEEvents[iEvent];
                EventDefinition eventDefinition = CampaignsDefinitionManager.Instance.FindEvent(eventProgression.eventId);
                if (eventDefinition == null)
                {
                    PlayerData.PVEEvents.RemoveAt(iEvent--);
                    continue;
                }

                SyncCampaign(eventProgression, eventDefinition);
            }

            // Passes false as the second argument for each owned monster so the bestiary covers
            // the whole inventory.
            foreach (PlayerMonster monster in PlayerData.MonstersInventory)
            {
                PlayerData.AddMonsterToBestiary(monster.MonsterId, false);
            }

        }


        // Records this launch in the session history that the engagement bucket below is based on.
        List<DateTime> sessionReference = PlayerProgression.CompressedData.Historic;

        sessionReference.Add(DateTime.UtcNow.ToUniversalTime());

        DateTime minTime = DateTime.UtcNow.AddDays(-7);

        // The window covers at most the last seven days. Old timestamps are pruned only when the
        // reference start has fallen behind that limit.
        if (PlayerProgression.CompressedData.SessionRefence < minTime)
        {
            PlayerProgression.CompressedData.SessionRefence = minTime;
            for (int i = 0; i < sessionReference.Count; i++)
            {
                DateTime t = sessionReference[i];
                if (t.ToUniversalTime() < minTime)
                {
                    sessionReference.RemoveAt(i--);
                }
            }
        }

        TimeSpan sessionTime = DateTime.UtcNow - PlayerProgression.CompressedData.SessionRefence;



        // Average launches per day since the reference, with the divisor at least 1. Example: 14
        // launches over a 7-day window give 2.0, which is RegularPlayer. Three launches in the
        // first hours give 3.0 because the divisor is held at 1.
        float averageConnexionPerDay = sessionReference.Count / Math.Max(1, (float)sessionTime.TotalDays);
        string ret = string.Empty;

        // Buckets: under 0.5, 0.5 to under 1, 1 to under 5, 5 to under 10, and 10 or more. The
        // average is never negative, so exactly one label applies.
        if (averageConnexionPerDay >= 0 && averageConnexionPerDay < 0.5f)
        {
            ret = "DisengagedPlayer";
        }
        else if (averageConnexionPerDay >= 0.5f && averageConnexionPerDay < 1)
        {
            ret = "OccasionalPlayer";
        }
        else if (averageConnexionPerDay >= 1 && averageConnexionPerDay < 5)
        {
            ret = "RegularPlayer";
        }
        else if (averageConnexionPerDay >= 5 && averageConnexionPerDay < 10)
        {
            ret = "EngagedPlayer";
        }
        else if (averageConnexionPerDay >= 10)
        {
            ret = "HardCorePlayer";
        }

        GameAnalytics.SetCustomDimension01(ret);
        AnalyticsManager.AllowAnalytics = !PlayerProgression.Isolated;
        // Dimension 2 reports the Isolated flag as Banned or Not_Banned. Dimension 3 marks the
        // player a Payer when any purchase record exists, whatever its validation state.
        GameAnalytics.SetCustomDimension02(!PlayerProgression.Isolated ? "Not_Banned" : "Banned");

        GameAnalytics.SetCustomDimension03(PlayerProgression.CompressedData.IapsRecs.Count <= 0 ? "Non_Payer" : "Payer");

        // The device model is recorded only while the watermark is not negative. In the Unity
        // editor the platform name is stored instead.
        if (PlayerProgression.Watermark >= 0)
        {
            if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.WindowsEditor)
            {
                PlayerProgression.DeviceModel = Application.platform.ToString();
            }
            else
            {
                PlayerProgression.DeviceModel = SystemInfo.deviceModel;
            }
        }

        PlayerData.DeviceName = SystemInfo.deviceName;
        PlayerData.OperatingSystem = SystemInfo.operatingSystem;
        PlayerData.SystemMemorySize = SystemInfo.systemMemorySize;
        // A new client version resets LastRatingDate to now and records the version, and this
        // check runs once per version.
        if (PlayerData.LastApplicationVersion != UpdateManager.CLIENT_VERSION.Trim())
        {
            PlayerData.LastRatingDate = System.DateTime.UtcNow;
            PlayerData.LastApplicationVersion = UpdateManager.CLIENT_VERSION.Trim();
        }
        PlayerData.DungeonsDoneInCurrentSession = 0;

        // Draws a 12-letter A/B group string if the stored one is missing or malformed. Four
        // letters come from "AB", four from "ABC" and four from "ABCD", because Random.Range(0, i)
        // excludes i.
        if (string.IsNullOrEmpty(PlayerProgression.ABTestPanels) || PlayerProgression.ABTestPanels.Length != 3 * 4)
        {
            // Reseeds Unity's global random generator from the current millisecond before drawing.
            UnityEngine.Random.seed = System.DateTime.Now.Millisecond;
            string ab = string.Empty;
            string letters = "ABCD";
            for (int i = 2; i <= 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    int rand = UnityEngine.Random.Range(0, i);
                    ab += letters[rand];
                }
            }
            PlayerProgression.ABTestPanels = ab;
        }





        // A watermark of 0 is replaced with a random one in the same range as a new save.
        if (PlayerProgression.Watermark == 0)
        {
            PlayerProgression.Watermark = UnityEngine.Random.Range(1000, 90000);
        }

        // Rebuilds active quests as one entry per configured thread, in config order. Progress for
        // threads no longer in the config is dropped.
        List<QuestProgression> nProgressions = new List<QuestProgression>();
        if (GlobalGameConfigManager.Instance.GameConfig.QuestThreads != null)
        {
            foreach (QuestThread thread in GlobalGameConfigManager.Instance.GameConfig.QuestThreads)
            {
                bool found = false;
                if (PlayerData.Challenges.QuestsInProgress != null && thread != null)
                {
                    foreach (QuestProgression progression in PlayerData.Challenges.QuestsInProgress)
                    {
                        if (progression.ThreadID == thread.Id)
                        {
                            
                            var questDefinition = GlobalGameConfigManager.Instance.GetQuestFromID(progression.ThreadID,progression.QuestID);
                            if (questDefinition != null)
                            {
                                // An existing entry whose quest is disabled or whose thread is
                                // complete is advanced once before being kept.
                                if (questDefinition.Disabled || progression.ThreadComplete)
                                {
                                    progression.AdvanceInThread();
                                }    
                                nProgressions.Add(progression);
                                found = true;
                            }

                            // Stops at the first entry for this thread. If that entry's quest
                            // definition was not found, found stays false and the thread restarts
                            // below.
                            break;
                        }
                    }
                }
                // Threads with no usable progress start at their first quest. Threads with no
                // quests get no entry.
                if (!found && thread != null && thread.Quests.Count > 0)
                {
                    nProgressions.Add(new QuestProgression(thread.Id, thread.Quests[0].Id));
                }

            }
        }


        PlayerData.Challenges.QuestsInProgress = nProgressions;
        // This save is not forced, so it is written only if the tutorial is past the first dungeon
        // and VRef is 0.
        Instance.SaveProgressionToDisk();
        UpdateDebug();

        // Called last, after the model, quests and debug options are ready.
        OnLoadingComplete();
    }

    internal DifficultyUnlockedPopupScript UnlockDifficulty()
    {

        // Raises the unlocked difficulty by one when the condition holds and returns the popup.
        // Otherwise it returns null and nothing changes.
        if (CheckDifficultyUnlockedCondition())
        {
            PlayerData.UnlockedDifficulties = PlayerData.UnlockedDifficulties + 1;

            // Grows the elite chapter list until it holds at least UnlockedDifficulties - 1
            // entries. Example: unlocking level 2 makes sure one list exists.
            while(Instance.PlayerData.PVEChaptersElite.Count < PlayerData.UnlockedDifficulties -1 )
            {
                Instance.PlayerData.PVEChaptersElite.Add(new List<ChapterProgression>());
            }
            
            Difficulty difficulty = GlobalGameConfigManager.Instance.GameConfig.DifficultyModes[(int)PlayerData.UnlockedDifficulties];
            
            // The popup is cast to DifficultyUnlockedPopupScript, and its text is initialized
            // before it is returned.
            var popup = PopUpManager.Instance.PushPopup("DifficultyUnlockedPopup",AppearAnimation:PopUpManager.EPopUpAnimation.ScaleUp) as DifficultyUnlockedPopupScript;
            popup.InitializeText();
            return popup;
        }

        return null;
    }


    internal bool CheckDifficultyUnlockedCondition()
    {
        // False when no modes exist, when the last mode is already unlocked (3 modes with level 2
        // unlocked), or when difficulty levels are disabled.
        if(GlobalGameConfigManager.Instance.GameConfig.DifficultyModes == null
            || (PlayerData.UnlockedDifficulties >= GlobalGameConfigManager.Instance.GameConfig.DifficultyModes.Count - 1)
            || !DifficultyLevelsEnabled
            )
        {
            return false;
        }

        Difficulty difficulty = GlobalGameConfigManager.Instance.GameConfig.DifficultyModes[(int)PlayerData.UnlockedDifficulties];

        List<ChapterProgression> progressions = PlayerData.GetChapterProgression((int)PlayerData.UnlockedDifficulties);
        if(progressions == null)
        {
            return false;
        }

        // The next difficulty unlocks once the current difficulty has more chapter progress
        // entries than chapterToUnlockNext. Example: chapterToUnlockNext 4 needs at least 5
        // chapters.
        return progressions.Count > difficulty.chapterToUnlockNext;
    }

    public void RegisterInApp(IAPRec transaction, bool serverValidated = false, bool failedValidation = false)
    {
        if (transaction != null)
        {
            // A store-side registration adds the record marked "Store", unless one with the same
            // purchase id already exists, in which case nothing is added.
            if (!serverValidated)
            {
                if (PlayerData.IapsRecs.Find(O => O.purchaseID == transaction.purchaseID) == null)
                {
                    transaction.ValidatedBy = "Store";
                    PlayerData.IapsRecs.Add(transaction);
                }
            }
            else
            {
                // A backend result only updates an existing record to "Backend" or
                // "Failed_Backend". Ids not recorded earlier are ignored.
                foreach (IAPRec t in PlayerData.IapsRecs)
                {
                    if (t.purchaseID == transaction.purchaseID)
                    {
                        t.ValidatedBy = !failedValidation ? "Backend" : "Failed_Backend";
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Check if a given transaction has been processed by the server
    /// </summary>
    /// <param name="transactionID">transaction id to lookup</param>
    /// <returns></returns>
    public bool IsInAppRecProcessed(string transactionID)
    {
        if (PlayerData.IapsRecs == null || PlayerData.IapsRecs.Count == 0)
        {
            return false;
        }
        foreach (IAPRec t in PlayerData.IapsRecs)
        {
            // Only the exact "Backend" mark counts. Records marked "Store" or "Failed_Backend"
            // return false.
            if (t.purchaseID == transactionID && t.ValidatedBy == "Backend")
            {
                return true;
            }
        }
        return false;
    }

    public void UpdateDebug()
    {
        // Both flags are ORed in, so saved settings can switch logging and the console on but
        // never off.
        Debug.EnableDebug |= PlayerData.LogsEnabled;
        
        
        UpdateManager.AllowShowDebugConsole |= PlayerData.ConsoleEnabled;
        if (UpdateManager.AllowShowDebugConsole)
        {
            DebugCommands.InitializeDebugConsole();
        }
    }

    public void SyncBestiaryAchievement()
    {
        // Reports the current bestiary size as the BestiaryObtained challenge value.
        Instance.PlayerData.Challenges.UpdateChallenge("BestiaryObtained", PlayerData.MonstersBestiary.Count, true, false);
    }

    /// <summary>
    /// Matches dungeon progress to the campaign definition by position and removes entries past the
    /// end of the definition list. It then clears loot flags the definition cannot award and syncs
    /// each dungeon with the quest index.
    /// </summary>
    static void SyncCampaign(CampaignProgression campProgress, CampaignDefinition campDef)
    {
        for (int iDungeon = 0; iDungeon < campProgress.Dungeons.Count; iDungeon++)
        {
            if (iDungeon >= campDef.Dungeons.Count)
            {
                campProgress.Dungeons.RemoveAt(iDungeon--);
                continue;
            }

            MazeProgression dungeonProgress = campProgress.Dungeons[iDungeon];
            DungeonDefinition dungeonDef = campDef.Dungeons[iDungeon];
            DungeonIndexDefinition index = CampaignsDefinitionManager.Instance.QuestIndex.FindDungeon(dungeonDef.Id);

            // Only definitions with fewer than two loot entries are trimmed. Example: one common
            // loot entry and three flags leave flag 0 as is and clear flags 1 and 2.
            if (dungeonDef.CommonLoot.Length < 2)
            {
                RemoveUnreachableLoots(dungeonProgress.CommonLoot, dungeonDef.CommonLoot.Length);
            }

            if (dungeonDef.RareLoot.Length < 2)
            {
                RemoveUnreachableLoots(dungeonProgress.RareLoot, dungeonDef.RareLoot.Length);
            }

            if (index != null)
            {
                dungeonProgress.SyncWithIndex(index);

            }
            else
            {
                // A dungeon missing from the index is logged and skipped, and its progress is
                // kept.
                Debug.LogError("Dungeon not found in index : " + dungeonDef.Id);
            }
        }
    }

    /// <summary>
    /// Sets every flag from index length to the end to false. Nothing happens when length is at
    /// least the array length.
    /// </summary>
    static void RemoveUnreachableLoots(bool[] loots, int length)
    {
        for (int i = length; i < loots.Length; i++)
        {
            loots[i] = false;
        }
    }


    public MazeProgression GetCurrentMazeProgression()
    {
        // During the tutorial every caller shares one scratch progression, which is never saved.
        if (TutorialManager.Instance.StateIsLowerOrEqualThan(TutorialStep.FirstDungeon))
        {
            if (_tutorialMazeProgression == null)
            {
                _tutorialMazeProgression = new MazeProgression();
            }
            return _tutorialMazeProgression;
        }
        if (CampaignsDefinitionManager.Instance.IsLoaded)
        {
            ChapterDefinition chapter = CampaignsDefinitionManager.Instance.CurrentChapter;
            CampaignDefinition camp = CampaignsDefinitionManager.Instance.CurrentCampaign;
            DungeonDefinition dungeon = CampaignsDefinitionManager.Instance.CurrentDungeon;

            // For an event, an explicit current dungeon is found by its position in the event's
            // dungeon list.
            if (camp is EventDefinition)
            {
                CampaignProgression dunProgress = PlayerData.GetEventProgression(camp.Id, create: false);
                if (dungeon != null)
                {
                    int index = camp.Dungeons.IndexOf(dungeon);
                    return dunProgress.Dungeons[index];
                }
                else
                {
                    // With no current dungeon, this returns the last dungeon in the leading run of
                    // cleared ones. Example: cleared flags [true, true, false] give dungeon 1, and
                    // none cleared gives dungeon 0.
                    MazeProgression lastDungeon = dunProgress.Dungeons[0];
                    for (int i = 0; i < dunProgress.Dungeons.Count && dunProgress.Dungeons[i].Cleared; i++)
                    {
                        lastDungeon = dunProgress.Dungeons[i];
                    }
                    return lastDungeon;
                }
            }
            else
            {
                // A null chapter, campaign or dungeon leaves its index at 0. An item that is not
                // found gives -1 and leads to the null return below.
                int indexChapter = 0, indexCamp = 0, indexDungeon = 0;
                if (chapter != null)
                {
                    indexChapter = CampaignsDefinitionManager.Instance.StoryCampaigns.IndexOf(chapter);
                }
                if (camp != null)
                {
                    indexCamp = CampaignsDefinitionManager.Instance.CurrentChapter.IndexOf(camp);
                }
                if (dungeon != null)
                {
                    indexDungeon = CampaignsDefinitionManager.Instance.CurrentChapter.GetCampaign(indexCamp).IndexOf(dungeon);
                }

                if (indexChapter != -1 && indexCamp != -1 && indexDungeon != -1)
                {
                    var alternate = PlayerData.GetSelectedChapterProgression();
                    // Indexes the progression for the selected difficulty with the same positions
                    // as the definitions.
                    return alternate[indexChapter].Campaigns[indexCamp].Dungeons[indexDungeon];
                }
            }
        }
        return null;
    }

    public CampaignProgression GetCurrentCampaignProgression()
    {
        // Unlike the maze lookup, there is no campaign progression during the tutorial.
        if (TutorialManager.Instance.StateIsLowerOrEqualThan(TutorialStep.FirstDungeon))
        {
            return null;
        }
        if (CampaignsDefinitionManager.Instance.IsLoaded)
        {
            ChapterDefinition chapter = CampaignsDefinitionManager.Instance.CurrentChapter;
            CampaignDefinition camp = CampaignsDefinitionManager.Instance.CurrentCampaign;

            if (camp is EventDefinition)
            {
                // Passes create: false to GetEventProgression.
                return PlayerData.GetEventProgression(camp.Id, create: false);
            }

            // A null chapter or campaign falls back to index 0, and -1 from IndexOf gives null.
            int indexChapter = 0, indexCamp = 0;
            if (chapter != null)
            {
                indexChapter = CampaignsDefinitionManager.Instance.StoryCampaigns.IndexOf(chapter);
            }
            if (camp != null)
            {
                indexCamp = CampaignsDefinitionManager.Instance.CurrentChapter.IndexOf(camp);
            }

            if (indexChapter != -1 && indexCamp != -1)
            {
                var campaigns = PlayerData.GetSelectedChapterProgression();
                return campaigns[indexChapter].Campaigns[indexCamp];
            }
        }
        return null;
    }


    /// <summary>
    /// Retourne la valeur de déblocage du nombre de campagnes : l'addition du nombre de campagnes de chaque chapitre
    /// </summary>
    /// <returns>le nombre de campagnes accessibles</returns>
    public int GetUnlockedCampaignNumber(int difficulty = -1)
    {
        // Adds up the campaign counts of every chapter for the given difficulty. Example: chapters
        // holding 5, 5 and 2 campaigns give 12. The default of -1 is passed through unchanged.
        int forecast = 0;
        List<ChapterProgression> storyModeData = PlayerData.GetSelectedChapterProgression(difficulty);
        foreach(ChapterProgression chapter in storyModeData)
        {
            forecast+=chapter.Campaigns.Count;
        }

        return forecast;
    }

    public static ProgressionManager Instance
    {
        get { return _instance; }
    }

    /// <summary>
    /// Retourne vrai s'il y a suffisamment de monstres pour lancer une PVP
    /// </summary>
    /// <returns></returns>
    public bool HasEnoughMonstersToEnterPVP()
    {
        // Starts from the full inventory and subtracts evolution, fusion and sell materials.
        // Example: 12 monsters with 4 materials leave 8, which is below the threshold of 9.
        int inventoryCount = PlayerData.MonstersInventory.Count;

        foreach (PlayerMonster monster in ProgressionManager.Instance.PlayerData.MonstersInventory)
        {
            if (monster.Definition.Type == MonsterType.EvoMaterial ||
                monster.Definition.Type == MonsterType.FusionMaterial ||
                monster.Definition.Type == MonsterType.SellMaterial)
            {
                inventoryCount -= 1;
            }
        }

        return inventoryCount >= 9;
    }

    /// <summary>
    /// Look for remote and local registy of db server to determine if we activate difficulty levels
    /// </summary>
    public static bool DifficultyLevelsEnabled
    {
        get
        {
            // True when the server boot data enables difficulty levels, or when the player has
            // already unlocked one, so a player who unlocked one keeps access.
            return UpdateManager.GetLocalRegistry().ServerBootData.version.DifficultyLevelsEnabled || Instance.PlayerData.UnlockedDifficulties > 0;
        }
    }
   

    /// <summary>
    /// Replaces every team with a fresh reinitialized definition. It can also empty the inventory
    /// and, with fillTeam, add four starter monsters to team 0.
    /// </summary>
    public void ReinitializeTeamsAndInventory(CompressedProgressionData pp, bool fillTeam = false, bool clearInventory = false)
    {
        for (int i = 0; i < pp.MonstersTeams.Length; i++)
        {
            pp.MonstersTeams[i] = new TeamDefinition();
            pp.MonstersTeams[i].Reinit();
        }
        if (clearInventory)
        {
            if (pp.MonstersInventory != null)
            {
                pp.MonstersInventory.Clear();
            }
        }
        if (fillTeam)
        {
            string[] temp = new[] { "FairyWood", "RatFire", "CrabWater", "FairyLight" };
            for (int i = 0; i < temp.Length; i++)
            {
                PlayerMonster monster = new PlayerMonster(temp[i]);
                pp.AddMonster(monster, true);
                // Starters fill slots 0 to 3 of team 0, and slot 4 is set to -1.
                pp.MonstersTeams[0].Monsters[i] = monster.Id;
            }
            pp.MonstersTeams[0].Monsters[4] = -1;
        }
    }

    /// <summary>
    /// Ajout du montant passé en paramètre dans la sauvegarde
    /// </summary>
    /// <param name="amount">montant à ajouter</param>
    public void AddCoins(long amount)
    {
        // Sums in long and caps the result at 999999999, a value that fits in int, so the int cast
        // keeps it whole.
        long l = Instance.PlayerProgression.Coins;

        long add = l + amount;
        Instance.PlayerProgression.Coins = (int)Math.Min(add,999999999);
    }

    /// <summary>
    /// Décrémente le coût donné en paramètre
    /// </summary>
    /// <param name="amount">montant à décrementer</param>
    /// <param name="purchaseId">id du produit pour le tracking analytics</param>
    /// <returns>retourne vrai si la transaction a pu avoir lieu</returns>
    public bool SpendCoins(long amount, string purchaseId)
    {
        // Spends only when the full amount is covered. Otherwise the balance stays the same and a
        // message pop-up is shown.
        if (Instance.PlayerProgression.Coins >= amount)
        {
            Instance.PlayerProgression.Coins -= amount;
            MenuManager.Instance.RefreshHeader();
            return true;
        }
        PopUpManager.Instance.ShowMessage("Not enough Coins", "Contact administrator", "ok_button");
        return false;
    }

    /// <summary>
    /// Décrémente le coût donné en paramètre
    /// </summary>
    /// <param name="amount">montant à décrementer</param>
    /// <param name="purchaseId">id du produit pour le tracking analytics</param>
    /// <returns>retourne vrai si la transaction a pu avoir lieu</returns>
    public bool SpendDiamonds(long amount, string purchaseId)
    {
        if (Instance.PlayerProgression.Gems >= amount)
        {
            long usedCourtesy;
            // The out value reports how much of the amount came from courtesy gems. It is sent to
            // analytics as "True" or "False" depending on whether any was used.
            Instance.PlayerProgression.SpendGems(amount,out usedCourtesy);
            AnalyticsManager.Instance.TrackDesign("SpendingHC", "offer", purchaseId, "Courtesy", (usedCourtesy > 0).ToString());
            AnalyticsManager.Instance.TrackResource(TransactionType.Debit, "Diamond", amount, "OfferPurchase", purchaseId);
            MenuManager.Instance.RefreshHeader();
            return true;
        }
        PopUpManager.Instance.ShowMessage("Not enough Diamonds", "Contact administrator", "ok_button");
        return false;
    }

    /// <summary>
    /// Return true if the current event has run out of time
    /// </summary>
    /// <returns>if we're still in time for the current event or not or if no current event</returns>
    public bool GetCurrentEventIsComplete()
    {
        // True only when the current campaign is an event with a definition and no time left.
        // Story campaigns, the tutorial, or a missing definition all give false.
        var progression = Instance.GetCurrentCampaignProgression();
        if (progression != null && progression is EventProgression)
        {
            var definition = CampaignsDefinitionManager.Instance.CurrentCampaign as EventDefinition;

            if (definition != null)
            {
                if ((progression as EventProgression).GetTimeLeft(definition).TotalMilliseconds <= 0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public string GetIfMonsterInventoryNearlyFull()
    {
        // Returns "!" as a badge string, or an empty string.
        return IsMonsterInventoryNearlyFull(0) ? "!" : string.Empty;
    }

    public bool IsMonsterInventoryNearlyFull(int additionnalMonsters=0)
    {
        if (PlayerProgression == null || GlobalGameConfigManager.Instance.GameConfig == null)
        {
            return false;
        }
        // Counts as nearly full when current monsters plus the notify margin plus the extra count
        // exceed the total slots. Example: 95 + 5 + 1 = 101 > 100 gives true.
        if (PlayerData.MonstersInventory.Count + GlobalGameConfigManager.Instance.GameConfig.MinNbSlotBeforeNotify + additionnalMonsters > PlayerData.TotalMonsterSlot)
        {
            return true;
        }

        return false;
    }

    internal void CallBoxUpdated()
    {
        // The event is raised only when someone is subscribed, data is loaded and the tutorial is
        // past the first dungeon.
        if (OnBoxUpdated != null && PlayerData != null && TutorialManager.Instance.StateIsHigherThan(TutorialStep.FirstDungeon))
        {
            OnBoxUpdated(this);
        }


    }

    /// <summary>
    /// Lists dungeons whose loot can still give the monster, up to limit results. It matches
    /// progress to AllChapters by position and visits the selected difficulty first, then the rest
    /// in ascending order.
    /// </summary>
    public List<DungeonDefSearchItem> WhereToFindInProgression(string monsterID, int limit)
    {
        List<DungeonDefSearchItem> retValue = new List<DungeonDefSearchItem>();
        int added = 0;
        int difficulty = 0;
        
        // Visit order traced for UnlockedDifficulties 2 and selected 1: i=0 gives 1; after ++ and
        // reset, i=1 gives 0; then i=2 gives 1, which equals the selected one and is bumped to 2.
        // The order is 1, 0, 2.
        for (int i = 0; i <= PlayerData.UnlockedDifficulties; i++)
        {
            if (i == 0)
            {
                difficulty = Instance.PlayerData.SelectedDifficulty;
            }
            else
            {
                if (i == 1)
                {
                    difficulty = 0;
                }
                if (difficulty == Instance.PlayerData.SelectedDifficulty)
                {
                    difficulty++;
                }
            }

            List<ChapterProgression> chaptersProgression = PlayerData.GetChapterProgression(difficulty);
            for (int iC = 0; chaptersProgression != null && iC < chaptersProgression.Count; iC++)
            {
                for (int iCa = 0; iCa < chaptersProgression[iC].Campaigns.Count; iCa++)
                {
                    CampaignProgression campaignProgression = chaptersProgression[iC].Campaigns[iCa];
                    for (int iD = 0; iD < campaignProgression.Dungeons.Count; iD++)
                    {
                        bool hasBeenCompleteOnce;
                        if (CampaignsDefinitionManager.Instance.AllChapters[iC].Campaigns[iCa].Dungeons[iD]
                            .HasMonsterInLoot(monsterID,out hasBeenCompleteOnce, difficulty))
                        {
                            // A dungeon is listed if it has never been completed or its bonus loot
                            // flag is still false.
                            if (!hasBeenCompleteOnce || !campaignProgression.Dungeons[iD].BonusLoot)
                            {
                                DungeonDefinition dungeonDefintion = CampaignsDefinitionManager.Instance.AllChapters[iC].Campaigns[iCa].Dungeons[iD];
                                retValue.Add(new DungeonDefSearchItem(dungeonDefintion, difficulty));
                                added++;
                            }
                        }
                        // The limit is checked after every dungeon, so the search stops as soon as
                        // enough results are collected.
                        if (added >= limit)
                        {
                            return retValue;
                        }
                    }
                }
            }

            difficulty++;
        }

        return retValue;
    }

    public void EmptyData()
    {
        // Clears the model only. IsLoaded is left as it was, and PlayerData then returns null.
        _playerProgression = null;
    }

    public void CleanPendingInvites()
    {
        // Loops over a copy of the list, so changes the friend and inbox calls make to
        // PendingInvites do not affect this loop.
        Ally[] pendingInvites = PlayerData.PendingInvites.ToArray();

        foreach (Ally ally in pendingInvites)
        {
            bool checkInviteReply;
            // Invites older than autoUnfriendPending hours are removed by two RemoveFriend calls,
            // one with true and one with the default, and are then declined.
            if ((DateTime.UtcNow - ally.addedDate).TotalHours > GlobalGameConfigManager.Instance.GameConfig.autoUnfriendPending)
            {
                FriendManager.Instance.RemoveFriend(ally.objectId, true);
                FriendManager.Instance.RemoveFriend(ally.objectId);
                InboxManager.Instance.ReplyToInvite(ally, false, out checkInviteReply);
            }
        }
    }
}
