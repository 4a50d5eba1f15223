/*
 * Extends the shared progression model with client-side game rules: resource counts by valuable
 * type, XP levelling driven by per-level config tables, time-based fight-token regeneration, and
 * Android local notification scheduling. Fight tokens are stored as a checkpoint value plus a
 * timer, so every read recomputes the current amount from elapsed hours and every write restarts
 * the timer. RegisterLocalNotifications loads the IDs scheduled on the previous run and schedules
 * energy, token, season, server, event and promotion notifications while collecting their IDs. It
 * then cancels old IDs that were not reused and saves the new set to notifcache.txt.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ArmsDealer.Model;
using UnityEngine;

/// <summary>
/// Contains the imformation about the current progress of the user.
/// </summary>
public class PlayerProgressionModel : CoreProgressionModel
{
    /// <summary>
    /// Nested data holding inventories, energy, XP and other per-player state; most members below
    /// read or write it.
    /// </summary>
    [JsonProperty("compressedData")]
    public CompressedProgressionData CompressedData = new CompressedProgressionData();

    public PlayerProgressionModel() : base()
    {

    }

    /// <summary>
    /// Maps a valuable's type to the matching balance. Diamond gives gems and Gold gives coins;
    /// GoldKey uses a special-item count with the fixed id "GoldKey", while Cristal and SpecialItem
    /// use the valuable's own ItemId. Monster gives the monster inventory size and MonsterBoxSlot
    /// the purchased slots. Any other type throws NotImplementedException.
    /// </summary>
    public long GetValuableCount(Valuable val)
    {
        switch (val.ItemType)
        {
            case ValuableType.Diamond:
                return Gems;
            case ValuableType.Gold:
                return Coins;
            case ValuableType.GoldKey:
                return CompressedData.GetSpecialItemCount("GoldKey");
            case ValuableType.Cristal:
            case ValuableType.SpecialItem:
                return CompressedData.GetSpecialItemCount(val.ItemId);
            case ValuableType.Monster:
                return CompressedData.MonstersInventory.Count;
            case ValuableType.MonsterBoxSlot:
                return CompressedData.PurchasedMonsterSlot;
            default:
                throw new NotImplementedException("GetValuableCount call exception : not implemented valuable type");
        }
    }

    /// <summary>
    /// Refreshes the level-dependent caps from config tables indexed by XpLevel - 1, so XpLevel is
    /// expected to be at least 1. Each index is clamped to its own table's last entry, so levels
    /// beyond a table reuse its final value. For example, with 50 LevelsXp entries and XpLevel 60,
    /// the index is min(59, 49) = 49.
    /// </summary>
    public void UpdateLevelValues()
    {
        int xpLevelSafeCheck = GlobalGameConfigManager.Instance.GameConfig.LevelsXp.Length - 1;
        CompressedData.XpMax = GlobalGameConfigManager.Instance.GameConfig.LevelsXp[Math.Min(XpLevel - 1, xpLevelSafeCheck)];

        int xpEnergyLevelSafeCheck = GlobalGameConfigManager.Instance.GameConfig.LevelsEnergyMax.Length - 1;
        CompressedData.EnergyMaximum = GlobalGameConfigManager.Instance.GameConfig.LevelsEnergyMax[Math.Min(XpLevel - 1, xpEnergyLevelSafeCheck)];
        // Because energy is refilled to the new maximum here, every call tops energy up, including
        // each level-up from AddXp.
        CompressedData.CurrentEnergy = CompressedData.EnergyMaximum;

        int xpMonsterCostLevelSafeCheck = GlobalGameConfigManager.Instance.GameConfig.LevelsMonsterCost.Length - 1;
        CompressedData.MaxCost = GlobalGameConfigManager.Instance.GameConfig.LevelsMonsterCost[Math.Min(XpLevel - 1, xpMonsterCostLevelSafeCheck)];

        int xpFriendsLimitLevelSafeCheck = GlobalGameConfigManager.Instance.GameConfig.LevelsFriendsLimit.Length - 1;
        CompressedData.FriendsMax = GlobalGameConfigManager.Instance.GameConfig.LevelsFriendsLimit[Math.Min(XpLevel - 1, xpFriendsLimitLevelSafeCheck)];

        int numMonstersSelectLevelSafeCheck = GlobalGameConfigManager.Instance.GameConfig.LevelsNumMonsters.Length - 1;
        CompressedData.MaxMonstersSlot = GlobalGameConfigManager.Instance.GameConfig.LevelsNumMonsters[Math.Min(XpLevel - 1, numMonstersSelectLevelSafeCheck)];
    }

    /// <summary>
    /// Adds XP and rolls over as many levels as it covers, returning true if at least one level was
    /// gained. Example: Xp 90 with XpMax 100 plus 30 gives 120, which exceeds 100. Xp becomes 20,
    /// XpLevel rises, and XpMax is reloaded for the new level before the loop checks again.
    /// </summary>
    public bool AddXp(int xp)
    {
        CompressedData.Xp += xp;
        bool hasLevelUp = false;
        // The comparison is strict, so XP exactly equal to XpMax does not level up.
        while (CompressedData.Xp > CompressedData.XpMax)
        {
            CompressedData.Xp -= (long)CompressedData.XpMax;
            XpLevel++;
            AnalyticsManager.Instance.TrackDesign("LevelUp", XpLevel, "ReachedLevel", XpLevel.ToString());
            if (XpLevel.Value == 5)
            {
                AnalyticsManager.Instance.LogAdjust("ReachLevel_5");
                AnalyticsManager.Instance.TrackDesign("ReachLevel_5");
            }
            // This must run inside the loop so the next comparison uses the new level's XpMax.
            UpdateLevelValues();
            hasLevelUp = true;
        }
        return hasLevelUp;
    }

    /// <summary>
    /// True when either Channel or CompressedData.Red is nonzero.
    /// </summary>
    public bool Isolated { get { return Channel != 0 || CompressedData.Red != 0; } }

    #region PVP

    [JsonIgnore]
    public System.Single CurrentFloatFightTokens
    {
        get
        {
            // A negative checkpoint marks the in-memory values as not yet loaded, so they are
            // copied from CompressedData on first read.
            if (this.FightTokensCheckPoint < 0)
            {
                this.FightTokensCheckPoint = CompressedData.FightTokensCheckPoint;
                this.FightTokensTimeSecured = CompressedData.FightTokensTimeSecured;
            }

            float tokenPerHour = GlobalGameConfigManager.Instance.GameConfig.FightTokenPerHour;
            // The current value is the checkpoint plus elapsed hours times the hourly rate,
            // clamped to [0, MaxFightTokens]. For example, checkpoint 3 after 2 hours at 1.5 per
            // hour gives 6. A read never changes the stored checkpoint.
            float result = (float)((double)FightTokensCheckPoint + FightTokensTimeSecured.Elapsed.TotalHours * tokenPerHour);
            return Mathf.Clamp(result, 0, this.MaxFightTokens);
        }
        set
        {
            // Stores the value as the new checkpoint and restarts the timer at now, so
            // regeneration continues from this value.
            FightTokensCheckPoint = value;
            FightTokensTimeSecured.UpdateStartDate(DateTime.UtcNow);
        }
    }

    [JsonIgnore]
    public System.Int64 CurrentFightTokens
    {
        get
        {
            // Floors the fractional amount, so 6.9 tokens reads as 6.
            return Mathf.FloorToInt(CurrentFloatFightTokens);
        }
        set
        {
            // Works like the float setter, but the checkpoint becomes a whole number, so any
            // fraction accumulated so far is dropped.
            FightTokensCheckPoint = value;
            FightTokensTimeSecured.UpdateStartDate(DateTime.UtcNow);
        }
    }

    [JsonIgnore]
    public System.Int32 MaxFightTokens
    {
        get
        {
            // The cap comes from the VIP table entry at CompressedData.CurrentVIPLevel; without a
            // VIP table it falls back to 10.
            if (GlobalGameConfigManager.Instance.GameConfig.VIPLevels != null)
                return GlobalGameConfigManager.Instance.GameConfig.VIPLevels[CompressedData.CurrentVIPLevel].MaxFightToken;
            else return 10;
        }
    }

    [JsonIgnore]
    public TimeSpan TimeRemainingToFillFightTokens
    {
        get
        {
            float tokenPerHour = GlobalGameConfigManager.Instance.GameConfig.FightTokenPerHour;
            float neededTokens = MaxFightTokens - CurrentFloatFightTokens;
            // Both new DateTime() and DateTime.MinValue have zero ticks, so the result is simply
            // (MaxFightTokens - current) / rate hours. For example, max 10, current 7.5 and a rate
            // of 0.5 per hour give 5 hours.
            return new TimeSpan(new DateTime().AddHours(neededTokens / tokenPerHour).Ticks - DateTime.MinValue.Ticks);
        }
    }

    [JsonIgnore]
    public TimeSpan TimeRemainingToNextFightToken
    {
        get
        {
            float tokenPerHour = GlobalGameConfigManager.Instance.GameConfig.FightTokenPerHour;
            // Gives the distance to the next whole token. For example, 6.25 tokens at 1.5 per hour
            // needs 0.75 of a token, which takes 0.5 hours. A whole current value yields zero.
            float neededTokens = Mathf.Ceil(CurrentFloatFightTokens) - CurrentFloatFightTokens;
            return new TimeSpan(new DateTime().AddHours(neededTokens / tokenPerHour).Ticks - DateTime.MinValue.Ticks);
        }
    }

    /// <summary>
    /// Negates units and reuses AddFightToken, so removal is clamped at zero the same way.
    /// </summary>
    public void RemoveFightToken(long units)
    {
        AddFightToken(units * -1);
    }

    /// <summary>
    /// Adds to the regenerated float value, clamps to [0, MaxFightTokens], and writes back through
    /// the setter, which restarts the regeneration timer. Example: 9.4 tokens with max 10 plus 3
    /// stores 10.
    /// </summary>
    public void AddFightToken(long units)
    {
        var currentTokens = CurrentFloatFightTokens + units;
        if (currentTokens > MaxFightTokens)
        {
            currentTokens = MaxFightTokens;
        }

        if (currentTokens < 0)
        {
            currentTokens = 0;
        }

        CurrentFloatFightTokens = currentTokens;
    }

    #endregion

    /// <summary>
    /// Loads the notification IDs saved by the previous CleanUpUnusedNotifications call;
    /// RegisterLocalNotifications later cancels those it does not schedule again.
    /// </summary>
    public System.Collections.Generic.HashSet<int> GetNotificationsToReset()
    {
        var allNotifsIDosToRemove = FileManager.Instance.GetJSONObject<System.Collections.Generic.HashSet<int>>("notifcache.txt", false, true);
        if (allNotifsIDosToRemove == null)
        {
            allNotifsIDosToRemove = new System.Collections.Generic.HashSet<int>();
            // if the notif cache is not found then we provabli reinstalled the app
            // and old notifications with it. We need to cancel all of before registering new ones
            SA_Singleton<AndroidNotificationManager>.Instance.CancelAllLocalNotifications();
        }
        return allNotifsIDosToRemove;
    }

    /// <summary>
    /// Used for testing only! calling this will trigger a local notification that will fire after :
    /// @param secondsAfter : the amount of seconds
    /// @param dl : the deeplink that it will take the player to when he taps on the notif
    /// </summary>
    public void ResgiterLocal(int secondsAfter, string dl)
    {
        var notifData = new System.Collections.Generic.Dictionary<string, string>();
        notifData.Add("dl", dl);
        // Uses the fixed ID -2 and a delay given in seconds from now.
        var test = new SA.Android.Notifications.AndroidNotificationBuilder(-2, "D&M", "Test Local notif", secondsAfter);
        Color col;
        ColorUtility.TryParseHtmlString("#E33030", out col);
        test.SetIconName("androidicone");
        test.SetColor(new SA.Android.Notifications.AndroidNotificationBuilder.NotificationColor(col));
        SA_Singleton<AndroidNotificationManager>.Instance.ScheduleLocalNotification(test);
    }

    /// <summary>
    /// The XpLevel parameter hides the inherited property and is what gates the PvP notifications.
    /// The old ID set must be loaded before scheduling. CleanUpUnusedNotifications must run last,
    /// since it both cancels stale IDs and saves the newly collected set as the next run's cache.
    /// </summary>
    public void RegisterLocalNotifications(int XpLevel)
    {
        var allNotifsIDosToRemove = GetNotificationsToReset();
        var listOfNewNotifIds = new System.Collections.Generic.HashSet<int>();

        SchedulePromotionsNotif(listOfNewNotifIds);

        #region Energy full manual notif
        // Schedules only when energy is below 80% of the maximum; for example, a max of 50 needs
        // current energy under 40.
        if (CompressedData.EnergyMaximum * 0.8f > CompressedData.CurrentEnergy)
        {
            TimeSpan timeRemainingToFill = CompressedData.TimeRemainingToFill;
            DateTime fillDate = DateTime.Now.Add(timeRemainingToFill);
            // The fixed negative IDs -666, -777 and -778 stay apart from the server list, event
            // and promotion IDs, which count up from 0, 100 and 300.
            ScheduleNotification(-666, "local_notification_energy_is_full_title", "local_notification_energy_is_full_body", fillDate, listOfNewNotifIds);
        }
        #endregion
        #region Tokens full manual notif and rewards reset
        if (XpLevel >= GlobalGameConfigManager.Instance.GameConfig.MinPvPLevel)
        {
            // Compares against the floored token count, so 7.9 of 10 tokens counts as 7, below the
            // threshold of 8.
            if (MaxFightTokens * 0.8f > CurrentFightTokens)
            {
                TimeSpan timeRemainingToFill = TimeRemainingToFillFightTokens;
                DateTime fillDate = DateTime.Now.Add(timeRemainingToFill);
                ScheduleNotification(-777, null, "local_notification_pvp_tokens_full", fillDate, listOfNewNotifIds);
            }

            // Schedule reminder a minute after seasons reset
            if (CompressedData.DateOfNextReward.ToUniversalTime() > DateTime.UtcNow)
            {
                // DateOfNextReward is converted to local time because ScheduleNotification
                // measures the delay against DateTime.Now.
                ScheduleNotification(-778, null, "local_notification_pvp_season_ends", CompressedData.DateOfNextReward.AddMinutes(1).ToLocalTime(), listOfNewNotifIds);
            }
        }
        #endregion
        #region Registering local notifications declared in the server scheduled notifications
        if (GlobalGameConfigManager.Instance.GameConfig.ScheduledLocalNotifications.Count > 0)
        {
            var registryNotifList = GlobalGameConfigManager.Instance.GameConfig.ScheduledLocalNotifications;
            foreach (var notif in registryNotifList)
            {
                // Entries whose time has passed are skipped. The ID is the entry's index in the
                // config list, so an entry keeps its ID across runs while the list order stays the
                // same.
                if (notif.GetSecondsBeforeNotif() > 0)
                {
                    System.Collections.Generic.Dictionary<string, string> notifData = null;
                    // The deep link payload is attached only when one is configured; otherwise
                    // null parameters are passed.
                    if (!string.IsNullOrEmpty(notif.DeepLink))
                    {
                        notifData = new System.Collections.Generic.Dictionary<string, string>();
                        notifData.Clear();
                        notifData.Add("dl", notif.DeepLink);
                    }
                    ScheduleNotification(registryNotifList.IndexOf(notif), notif.Title, notif.BodyMessage, notif.GetDateOfNotification(), listOfNewNotifIds, notifData);
                }
            }
        }
        #endregion

        #region Event trigger notifications
        if(TutorialManager.Instance.IsEventUnlocked())
        {
            ScheduleEventNotif(listOfNewNotifIds);
        }
        #endregion

        #region Remove unused notifications in the notifs-cache file
        CleanUpUnusedNotifications(allNotifsIDosToRemove, listOfNewNotifIds);
        #endregion
    }

    /// <summary>
    /// Removes every newly scheduled ID from the old set, cancels the old IDs that remain, then
    /// saves the new set as the cache. Example: old {1, 100, 300} and new {1, 101} cancel 100 and
    /// 300 and save {1, 101}.
    /// </summary>
    public void CleanUpUnusedNotifications(System.Collections.Generic.HashSet<int> allNotifsIDosToRemove, System.Collections.Generic.HashSet<int> newNotifIdsList)
    {
        foreach (int newNotifID in newNotifIdsList)
        {
            if (allNotifsIDosToRemove.Contains(newNotifID))
            {
                allNotifsIDosToRemove.Remove(newNotifID);
            }
        }

        foreach (int oldNotifID in allNotifsIDosToRemove)
        {
            Debug.Log("removing notifid : " + oldNotifID);
            SA_Singleton<AndroidNotificationManager>.Instance.CancelLocalNotification(oldNotifID, true);
        }

        FileManager.Instance.SaveJSONObject<System.Collections.Generic.HashSet<int>>("notifcache.txt", newNotifIdsList, false);

    }

    /// <summary>
    /// Schedules at most one notification per calendar date across all notify-enabled events, for
    /// starts from now up to 30 days ahead, with IDs counted up from 100. Each event repeats every
    /// PeriodicityDays; a value of zero or less means only its first start is considered.
    /// </summary>
    public void ScheduleEventNotif(System.Collections.Generic.HashSet<int> listOfNewNotifIds)
    {
        System.Collections.Generic.HashSet<DateTime> notifications = new System.Collections.Generic.HashSet<DateTime>();
        var evtNotifID = 100;
        var currentDate = System.DateTime.Now;
        var considerationWindow = currentDate.AddDays(30d);
        foreach (EventDefinition eventDefinition in CampaignsDefinitionManager.Instance.SpecialEvents.events)
        {
            if (eventDefinition.Notify)
            {
                DateTime nextEventStart = eventDefinition.GetStartDateTime(currentDate);
                while (nextEventStart < considerationWindow)
                {

                    // Past starts are skipped, but the loop still advances to later repeats.
                    // HashSet.Add returns false for a date already used, so a second event on the
                    // same day gets no notification.
                    if (nextEventStart > currentDate && notifications.Add(nextEventStart.Date))
                    {
                        var notifDate = FitIntoDecenthours(nextEventStart);
                        var notifData = new System.Collections.Generic.Dictionary<string, string>();
                        var deeplink = "CampaignDetailMenu/Events";
                        notifData.Clear();
                        notifData.Add("dl", deeplink);
                        // The body text key is the event Id followed by "_notification".
                        ScheduleNotification(evtNotifID++, null, eventDefinition.Id + "_notification", notifDate, listOfNewNotifIds, notifData);
                    }

                    if (eventDefinition.PeriodicityDays <= 0)
                        break;

                    nextEventStart = nextEventStart.AddDays(eventDefinition.PeriodicityDays);
                }
            }
        }
    }

    /// <summary>
    /// Start times before 10:00 move to 10:00 on the same day; for example, 07:30 becomes 10:00,
    /// while 14:00 stays as is.
    /// </summary>
    static DateTime FitIntoDecenthours(DateTime notifTime)
    {
        if (notifTime.Hour < 10)
        {
            notifTime = notifTime.Date.AddHours(10); // just push it to 10 am
        }
        else if (notifTime.Hour > 23)
        {
            notifTime = notifTime.Date.AddHours(34.5); // just push it to 10:30 am next day
        }
        return notifTime;
    }

    /// <summary>
    /// One ID counter starting at 300 is passed by ref through every NotifyOffers and NotifyGachas
    /// call, so IDs stay unique across offers and gachas. Items without a Promotion are skipped.
    /// For the rest, the item's own periods are scheduled first, then the periods of each registry
    /// promotion whose promotionID equals the item's ContentId.
    /// </summary>
    public void SchedulePromotionsNotif(System.Collections.Generic.HashSet<int> listOfNewNotifIds)
    {
        var evtNotifID = 300;
        var registryPromotionActivations = UpdateManager.GetLocalRegistry().ServerBootData.version.Promos;
        foreach (var offer in OfferManager.Instance.GetAllOffers())
        {
            if (offer.Promotion != null)
            {
                NotifyOffers(offer, offer.Promotion.timePeriods, ref evtNotifID, listOfNewNotifIds);
                if (registryPromotionActivations != null)
                {
                    foreach (var promotion in registryPromotionActivations)
                    {
                        if (promotion.promotionID == offer.ContentId)
                        {
                            NotifyOffers(offer, promotion.timePeriods, ref evtNotifID, listOfNewNotifIds);
                        }
                    }
                }
            }
        }
        foreach (var gacha in GachaManager.Instance.GachasModel.gachas)
        {
            if (gacha.Promotion != null)
            {
                NotifyGachas(gacha, gacha.Promotion.timePeriods, ref evtNotifID, listOfNewNotifIds);
                if (registryPromotionActivations != null)
                {
                    foreach (var promotion in registryPromotionActivations)
                    {
                        if (promotion.promotionID == gacha.ContentId)
                        {
                            NotifyGachas(gacha, promotion.timePeriods, ref evtNotifID, listOfNewNotifIds);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Schedules every future period that has a notification text key, timed by FitIntoDecenthours
    /// and numbered from the shared counter.
    /// </summary>
    void NotifyOffers(Offer offer, System.Collections.Generic.List<PromotionPeriod> periods, ref int evtNotifID, System.Collections.Generic.HashSet<int> listOfNewNotifIds)
    {
        if (periods == null)
        {
            return;
        }
        foreach (var period in periods)
        {
            if (period.StartDateTime > DateTime.Now)
            {
                if (!string.IsNullOrEmpty(period.Notification))
                {
                    #region Creating the deeplink
                    string dl = null;
                    // The checks run in order and later matches overwrite earlier ones, so
                    // GoldShop wins over DiamondShop, which wins over ItemsShop. With none of
                    // these, the parameter dictionary is sent empty.
                    if (offer.shopCategories.Contains("ItemsShop"))
                    {
                        dl = "ShopMenu/ItemsShop";
                    }
                    if (offer.shopCategories.Contains("DiamondShop"))
                    {
                        dl = "ShopMenu/DiamondShop";
                    }
                    if (offer.shopCategories.Contains("GoldShop"))
                    {
                        dl = "ShopMenu/GoldShop";
                    }
                    var notifData = new System.Collections.Generic.Dictionary<string, string>();
                    if (dl != null)
                    {
                        notifData.Add("dl", dl);
                    }
                    #endregion
                    ScheduleNotification(evtNotifID++, null, period.Notification, FitIntoDecenthours(period.StartDateTime), listOfNewNotifIds, notifData);
                }
            }
        }
    }

    /// <summary>
    /// Does the same scheduling as NotifyOffers, but the deep link always points at the gacha's
    /// entry in the summon menu.
    /// </summary>
    void NotifyGachas(GachaModel gacha, System.Collections.Generic.List<PromotionPeriod> periods, ref int evtNotifID, System.Collections.Generic.HashSet<int> listOfNewNotifIds)
    {
        if (periods == null)
        {
            return;
        }

        foreach (var period in periods)
        {
            if (period.StartDateTime > DateTime.Now)
            {
                if (!string.IsNullOrEmpty(period.Notification))
                {
                    #region Creating the deeplink
                    string dl = "SummonMenu/" + gacha.id;
                    var notifData = new System.Collections.Generic.Dictionary<string, string>();
                    notifData.Add("dl", dl);
                    #endregion
                    ScheduleNotification(evtNotifID++, null, period.Notification, FitIntoDecenthours(period.StartDateTime), listOfNewNotifIds, notifData);
                }
            }
        }
    }

    /// <summary>
    /// A null title falls back to the "game_name" key, and both title and body go through
    /// localization. The ID is added to listOfIds before scheduling, so cleanup keeps it.
    /// </summary>
    public void ScheduleNotification(int notificationID, string title, string body, DateTime time, System.Collections.Generic.HashSet<int> listOfIds, System.Collections.Generic.Dictionary<string, string> notifParams = null)
    {
        if (title == null)
            title = "game_name";
        if (listOfIds != null)
        {
            listOfIds.Add(notificationID);
        }

        // The time must be local because the delay is measured against DateTime.Now; the delay is
        // then floored to whole seconds.
        TimeSpan delay = new TimeSpan(time.Ticks - DateTime.Now.Ticks);

        var notif = new SA.Android.Notifications.AndroidNotificationBuilder(notificationID, LocalizationManager.Instance.Localize(title), LocalizationManager.Instance.Localize(body), Mathf.FloorToInt((float)delay.TotalSeconds));
        Color col;
        ColorUtility.TryParseHtmlString("#E33030", out col);
        notif.SetIconName("androidicone");
        notif.SetColor(new SA.Android.Notifications.AndroidNotificationBuilder.NotificationColor(col));
        SA_Singleton<AndroidNotificationManager>.Instance.ScheduleLocalNotification(notif);
    }
}
