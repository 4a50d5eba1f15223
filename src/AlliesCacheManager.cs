/*
 * A singleton that supplies the allies a player can pick, mixing shuffled friends, shuffled allies
 * cached in "AlliesCache.json", and generated bots. LoadContent reads the cache and builds the
 * pools. Refresh replaces the cached list with server data. Each real ally that gets picked is
 * recorded in usedAllies with a UTC timestamp, and RefreshUsedAllies prunes a non-pending record
 * once it is older than HoursBetweenAllyUse. GetNewAllyList fills a list of AllyProposingCount
 * entries from unused friends first, then unused cached allies, and bots cover any shortfall.
 * FriendManager, ProgressionManager and the game config are read throughout, so those must be
 * available before these methods run.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Xml.Serialization;
using UnityEngine;

public class AlliesCacheManager : InitialLoadable
{
    /// <summary>
    /// Shuffled copy of the cached allies, rebuilt by ConfigureAllyPool. Non-friend proposals come
    /// from here.
    /// </summary>
    private List<Ally> _allyPool;
    /// <summary>
    /// Shuffled copy of the player's friends, rebuilt at the start of every GetNewAllyList.
    /// </summary>
    private List<Ally> _friendPool;

    /// <summary>
    /// Bots generated for the latest proposal. While it holds any, CacheNeedsSync reports false;
    /// DeclareUsedAlly drops it.
    /// </summary>
    private List<Ally> _botList;

    public static AlliesCacheManager Instance
    {
        get
        {
            return AlliesCacheManager._instance;
        }
    }

    /// <summary>
    /// Private, so the static _instance is the only object.
    /// </summary>
    private AlliesCacheManager()
    {
    }

    /// <summary>
    /// A missing or unreadable cache falls back to an empty Allies, so the pools still build and
    /// loading still completes.
    /// </summary>
    public override void LoadContent()
    {
        base.LoadContent();

        this._allies = FileManager.Instance.GetJSONObject<Allies>("AlliesCache.json", false, true);
        if (this._allies == null)
        {
            this._allies = new Allies();
        }

        this.ConfigureAllyPool();
        this.IsLoaded = true;
        this.OnLoadingComplete();
    }

    /// <summary>
    /// Counts cached allies without a usedAllies record. For example, 20 cached with 8 used leaves
    /// 12, which is below 15, so a sync is needed.
    /// </summary>
    public bool CacheNeedsSync()
    {
        int invalidPoolsize = 0;
        foreach (var al in this._allies.allies)
        {
            if (this._allies.usedAllies.Find(O => O.objectId == al.objectId) == null) invalidPoolsize++;
        }
        // Pending bots suppress the sync even when few fresh allies remain.
        if (this._botList != null && this._botList.Count > 0) return false;
        if (invalidPoolsize < AlliesCacheManager.AllyProposingCount)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Cleans the incoming list in place, keeps the usedAllies saved on disk, replaces the cached
    /// allies and stamps updateTime. It saves only through ConfigureAllyPool's pruning step.
    /// </summary>
    public void Refresh(List<Ally> newAllies)
    {
        // Iterates a copy so that entries can be removed from newAllies during the loop.
        foreach (Ally removable in newAllies.ToArray())
        {
            if (removable.leaderMonster == null || removable.nickname == null)
            {
                newAllies.Remove(removable);
            }
        }

        // The second pass also drops entries that are null or have an empty nickname or objectId.
        // i-- re-checks the element that shifts into the freed slot.
        for (int i = 0; i < newAllies.Count; i++)
        {
            if (newAllies[i] == null || string.IsNullOrEmpty(newAllies[i].nickname) || newAllies[i].leaderMonster == null || string.IsNullOrEmpty(newAllies[i].objectId))
            {
                newAllies.RemoveAt(i--);
            }
            else
            {
                newAllies[i].leaderMonster.Id = TeamDefinition.AllyMonsterGenericID;
            }
        }
        if (newAllies == null)
        {
            return;
        }

        // Reloading from disk replaces the in-memory usedAllies with the last saved copy before
        // the new ally list is attached.
        this._allies = FileManager.Instance.GetJSONObject<Allies>("AlliesCache.json", false, true);
        if (this._allies == null)
        {
            this._allies = new Allies();
        }
        this._allies.allies = newAllies;
        this._allies.updateTime = DateTime.UtcNow;
        this.ConfigureAllyPool();
    }

    /// <summary>
    /// A HashSet removes duplicates when an ID is at once used, a friend or an invite. Expired used
    /// records are pruned first, without saving.
    /// </summary>
    public List<string> GenerateExcludedAlliesList()
    {
        HashSet<string> hashSet = new HashSet<string>();
        RefreshUsedAllies(false);
        if (AlliesCacheManager.Instance._allies != null)
        {
            foreach (UsedAlly usedAlly in AlliesCacheManager.Instance._allies.usedAllies)
            {
                hashSet.Add(usedAlly.objectId);
            }
        }
        // Friends and pending invites are added only once progression data has loaded; before
        // that, only used allies are excluded.
        if (ProgressionManager.Instance.IsLoaded)
        {
            foreach (Ally ally in ProgressionManager.Instance.PlayerData.Friends)
            {
                hashSet.Add(ally.objectId);
            }
            foreach (Ally pendingInvite in ProgressionManager.Instance.PlayerData.PendingInvites)
            {
                hashSet.Add(pendingInvite.objectId);
            }
        }
        return new List<string>(hashSet);
    }

    /// <summary>
    /// Removes incomplete allies in place, using i-- so shifted entries are checked. Until monster
    /// definitions have loaded, the list is left untouched.
    /// </summary>
    public void RemoveNotValidAlly(List<Ally> allylist)
    {

        if (MonsterDefinitionManager.Instance.IsLoaded)
        {
            for (int i = 0; i < allylist.Count; i++)
            {
                if (allylist[i] == null || string.IsNullOrEmpty(allylist[i].nickname) || allylist[i].leaderMonster == null || allylist[i].leaderMonster.Definition == null || string.IsNullOrEmpty(allylist[i].objectId))
                {
                    allylist.RemoveAt(i--);
                }
            }
        }
    }

    /// <summary>
    /// Each ally's lastUse is raised to the later lastUse of its pending or friend record. The
    /// friend pool is then rebuilt, and expired used records are pruned and saved.
    /// </summary>
    private void ConfigureAllyPool()
    {
        this._allyPool = new List<Ally>(this._allies.allies);
        Utils.ShuffleList<Ally>(this._allyPool);
        foreach (Ally ally in this._allyPool)
        {
            Ally pendingRecord = FriendManager.Instance.GetFriend(ally.objectId, true);
            if (pendingRecord != null && pendingRecord.lastUse > ally.lastUse) ally.lastUse = pendingRecord.lastUse;
            Ally friendRecord = FriendManager.Instance.GetFriend(ally.objectId, false);
            if (friendRecord != null && friendRecord.lastUse > ally.lastUse) ally.lastUse = friendRecord.lastUse;

            if (ally.leaderMonster != null)
            {
                ally.leaderMonster.Id = TeamDefinition.AllyMonsterGenericID;
            }
        }

        this.RefreshFriendPool();

        this.RefreshUsedAllies(true);
    }

    /// <summary>
    /// When player data or its friend list is missing, the previous pool is kept, or an empty one
    /// if none exists yet.
    /// </summary>
    private void RefreshFriendPool()
    {
        if (ProgressionManager.Instance.PlayerData != null && ProgressionManager.Instance.PlayerData.Friends != null)
        {
            this._friendPool = new List<Ally>(ProgressionManager.Instance.PlayerData.Friends);
        }
        if (this._friendPool == null)
        {
            this._friendPool = new List<Ally>();
        }
        Utils.ShuffleList<Ally>(this._friendPool);
        foreach (Ally ally in this._friendPool)
        {
            if (ally != null)
            {
                ally.leaderMonster.Id = TeamDefinition.AllyMonsterGenericID;
            }
        }
    }

    /// <summary>
    /// Setting MinValue makes every record look old, so the next prune drops all non-pending ones.
    /// </summary>
    public void ResetAllyTimers()
    {
        foreach (UsedAlly ua in this._allies.usedAllies)
        {
            ua.usedAt = DateTime.MinValue;
        }

        this.Save();
    }

    /// <summary>
    /// isPending is recomputed from FriendManager. An ally that is only pending becomes true, and
    /// one that is neither becomes false. An ally that is both a friend and pending logs a warning
    /// and keeps its flag. Pending records never expire. For example, with 24 hours in the config,
    /// a record used 30 hours ago is removed. The loop iterates a copy so it can remove records.
    /// </summary>
    private void RefreshUsedAllies(bool save = true)
    {
        foreach (UsedAlly ua in _allies.usedAllies.ToArray())
        {
            Ally friend = FriendManager.Instance.GetFriend(ua.objectId, false);
            Ally pending = FriendManager.Instance.GetFriend(ua.objectId, true);
            if (pending != null)
            {
                if (friend != null)
                {
                    Debug.LogWarning("A friend is also a pending friend");
                }
                else
                {
                    ua.isPending = true;
                }
            }
            else
            {
                ua.isPending = false;
            }
            TimeSpan ts = DateTime.UtcNow - ua.usedAt;
            if (!ua.isPending && ts.TotalHours > GlobalGameConfigManager.Instance.GameConfig.HoursBetweenAllyUse)
            {
                this._allies.usedAllies.Remove(ua);
            }
        }
        if (save) Save();
    }

    public void Save()
    {
        if (this._allies != null)
        {
            FileManager.Instance.SaveJSONObject<Allies>("AlliesCache.json", this._allies, true);
        }
    }

    /// <summary>
    /// Any pending bots are dropped so CacheNeedsSync can ask for fresh data again. Bots are not
    /// recorded; a real ally gets a UTC timestamp and its current pending flag, and the record is
    /// saved at once.
    /// </summary>
    public void DeclareUsedAlly(Ally usedAlly)
    {
        if (this._botList != null)
        {
            this._botList.Clear();
        }

        this._botList = null; // reset botlist

        if (usedAlly != null && !usedAlly.bot)
        {
            var pending = FriendManager.Instance.GetFriend(usedAlly.objectId, true);

            UsedAlly record = new UsedAlly();
            record.objectId = usedAlly.objectId;
            record.usedAt = DateTime.UtcNow;
            record.isPending = pending != null;
            this._allies.usedAllies.Add(record);
            this.Save();
        }
    }

    /// <summary>
    /// The friend quota is capped by AllyProposingCount and by the friend pool size. For example,
    /// with a quota of 5, 3 usable friends and 9 usable cached allies, the result is 3 + 9 = 12,
    /// and 3 bots make up the rest.
    /// </summary>
    public List<Ally> GetNewAllyList(int countOfFriends = 5)
    {
        List<Ally> result = new List<Ally>();
        int friendCount = 0;
        this.RefreshFriendPool();
        this.RefreshUsedAllies(true);
        List<Ally> friends = new List<Ally>();
        countOfFriends = Math.Min(countOfFriends, AlliesCacheManager.AllyProposingCount);
        countOfFriends = Math.Min(countOfFriends, this._friendPool.Count);
        foreach (Ally ally in this._friendPool)
        {
            // Values are capped on every friend that is visited, including friends that end up
            // skipped.
            ally.leaderMonster.CapValues();
            if (this._allies.GetUsedAlly(ally.objectId) == null)
            {
                // Friends tagged "banned" are never proposed.
                if (string.IsNullOrEmpty(ally.tag) || ally.tag != "banned")
                {
                    friends.Add(ally);
                    friendCount++;
                }
            }
            if (friendCount == countOfFriends)
            {
                break;
            }
        }
        List<Ally> cachedAllies = new List<Ally>();
        // Cached allies fill whatever the friends left of AllyProposingCount.
        int cachedNeeded = AlliesCacheManager.AllyProposingCount - friendCount;
        int cachedCount = 0;
        foreach (Ally pooledAlly in this._allyPool)
        {
            // Skips cached allies already used or already picked as friends, so no objectId is
            // proposed twice.
            if (this._allies.GetUsedAlly(pooledAlly.objectId) == null && friends.Find(O => O.objectId == pooledAlly.objectId) == null)
            {
                cachedAllies.Add(pooledAlly);
                cachedCount++;
            }
            if (cachedCount == cachedNeeded)
            {
                break;
            }
        }
        result.AddRange(cachedAllies);
        result.AddRange(friends);
        // The bots stay in _botList after this returns, which is how CacheNeedsSync and
        // DeclareUsedAlly learn about them.
        if (result.Count < AlliesCacheManager.AllyProposingCount)
        {
            this.GenerateBots(AlliesCacheManager.AllyProposingCount - result.Count);
            result.AddRange(this._botList);
            Utils.ShuffleList<Ally>(result);
            return result;
        }
        Utils.ShuffleList<Ally>(result);
        return result;
    }

    /// <summary>
    /// Replaces any earlier bot list with exactly quantity new bots.
    /// </summary>
    private void GenerateBots(int quantity)
    {
        int index = 0;
        this._botList = new List<Ally>();
        while (index < quantity)
        {
            this._botList.Add(GetFakeBotAlly());
            index++;
        }
        Utils.ShuffleList<Ally>(this._botList);
    }

    /// <summary>
    /// Searches only the cached allies, not friends, and returns the first match or null.
    /// </summary>
    public Ally GetAllyByInbox(string inboxId)
    {
        foreach (Ally ally in this._allies.allies)
        {
            if (ally.playerInbox == inboxId)
            {
                return ally;
            }
        }
        return null;
    }

    /// <summary>
    /// Fixed tutorial allies with given names and leaders; GetFakeAlly makes each one level 5.
    /// </summary>
    internal List<Ally> GetTutoAllyList()
    {
        List<Ally> list = new List<Ally>();

        list.Add(AlliesCacheManager.GetFakeAlly("Milo", "RatFire", 5));
        list.Add(AlliesCacheManager.GetFakeAlly("Tobin", "RatWood", 5));
        list.Add(AlliesCacheManager.GetFakeAlly("Ravi", "RatWater", 5));

        return list;
    }

    /// <summary>
    /// Builds a bot near the player's level. Its leader is drawn from the tutorial gacha, and the
    /// chances of evolution, ability levels and stars rise with the bot's level. Its XP is then set
    /// so that its strength roughly matches the player's current team. The bot's objectId is null.
    /// </summary>
    public static Ally GetFakeBotAlly()
    {
        string nickname = Utils.GenerateRandomName();

        // The integer Random.Range excludes its upper bound, so the offset runs from -3 to 3. The
        // result is then clamped to the range from 1 to the length of LevelsEnergyMax.
        int level = (int)ProgressionManager.Instance.PlayerProgression.XpLevel.Value + UnityEngine.Random.Range(-3, 4);

        if (level < 1)
        {
            level = 1;
        }
        int maxLevel = GlobalGameConfigManager.Instance.GameConfig.LevelsEnergyMax.Length;
        if (level >= maxLevel)
        {
            level = maxLevel;
        }

        Ally ally = new Ally();
        ally.nickname = nickname;
        ally.level = level;
        ally.objectId = null;
        ally.updatedAt = DateTime.UtcNow;

        PlayerMonster playerMonster;

        GachaLoot gachaLoot = GachaManager.Instance.GachasModel.tutoGacha.DrawRandomLoot(false);
        playerMonster = new PlayerMonster(gachaLoot.monsterId, 0, 1, 0, MonsterStarGrowthModel.HPAndDP);

        playerMonster.RandomizeStarGrowth();

        // The evolution chance is 0 up to level 15 and grows to 0.6 at level 60.
        if (!string.IsNullOrEmpty(playerMonster.Definition.EvolvedMonster) && RandomRamp(level, 15, 60, 0f, 0.6f))
        {
            playerMonster.MonsterId = playerMonster.Definition.EvolvedMonster;
        }

        if (!string.IsNullOrEmpty(playerMonster.Definition.Ability))
        {
            AbilityDefinition ability = AbilityDefinitionsManager.Instance.GetAbility(playerMonster.Definition.Ability);

            // One roll per ability level above 1; roll i ramps from level 10+6i to 40+6i, up to
            // 0.5. For example, roll 0 covers levels 10 to 40 and roll 3 covers levels 28 to 58.
            for (int i = 0; i < ability.maxLevel - 1; i++)
            {
                if (AlliesCacheManager.RandomRamp(level, 10 + 6 * i, 40 + 6 * i, 0f, 0.5f))
                {
                    playerMonster.AbilityLevel++;
                }
            }
        }
        // One roll per entry of StarsMonsterNeeded; roll j ramps from level 30+10j to 50+10j, up
        // to 0.6.
        for (int j = 0; j < playerMonster.Definition.FinalEvolution.StarsMonsterNeeded.Length; j++)
        {
            if (AlliesCacheManager.RandomRamp(level, 30 + 10 * j, 50 + 10 * j, 0f, 0.6f))
            {
                playerMonster.Stars++;
            }
        }

        playerMonster.CapValues();

        // The target is the average UnitStrength of the filled team slots (id > 0), scaled by a
        // random 0.5 to 1.2. For example, 3000 over 3 monsters with a factor of 0.8 gives 800.
        // Levels are tried from LvlMax down to 5, and the first whose strength fits is kept; if
        // none fits, the bot ends at level 5.
        if (ProgressionManager.Instance.PlayerData.CurrentTeam >= 0)
        {
            TeamDefinition team = ProgressionManager.Instance.PlayerData.GetTeam(ProgressionManager.Instance.PlayerData.CurrentTeam);
            int totalStrength = 0;
            int monsterCount = 0;
            foreach (int monsterId in team.Monsters)
            {
                if (monsterId > 0)
                {
                    PlayerMonster monsterById = ProgressionManager.Instance.PlayerData.GetMonsterById(monsterId);
                    totalStrength += monsterById.UnitStrength;
                    monsterCount++;
                }
            }
            if (monsterCount == 0)
            {
                playerMonster.Xp = playerMonster.Definition.XPForLevel(5);
            }
            else
            {
                int value = (int)((float)totalStrength * UnityEngine.Random.Range(0.5f, 1.2f) / (float)monsterCount);

                for (int k = playerMonster.Definition.LvlMax; k >= 5; k--)
                {
                    playerMonster.Xp = playerMonster.Definition.XPForLevel(k);
                    if (playerMonster.UnitStrength <= value)
                    {
                        break;
                    }
                }
            }
        }
        else
        {
            playerMonster.Xp = playerMonster.Definition.XPForLevel(5);
        }
        ally.leaderMonster = playerMonster;
        ally.bot = true;
        ally.leaderMonster.Id = TeamDefinition.AllyMonsterGenericID;
        return ally;
    }

    /// <summary>
    /// Interpolates a chance from probaA to probaB as lvl goes from lvlMin to lvlMax, clamped at
    /// both ends. For example, level 25 over 10 to 40 with 0 to 0.5 gives ramp 0.5 and chance 0.25.
    /// A chance of 0 never passes, since Random.value is never below 0.
    /// </summary>
    private static bool RandomRamp(int lvl, int lvlMin, int lvlMax, float probaA, float probaB)
    {
        float ramp = (lvl - lvlMin) / (float)(lvlMax - lvlMin);
        if (ramp < 0f)
        {
            ramp = 0f;
        }
        if (ramp > 1f)
        {
            ramp = 1f;
        }
        float chance = probaA + ramp * (probaB - probaA);
        return UnityEngine.Random.value < chance;
    }

    /// <summary>
    /// Builds a level-5 bot whose nickname defaults to a random name. In the gacha branch the
    /// leader takes the stars of the loot it was drawn from.
    /// </summary>
    public static Ally GetFakeAlly(string name = null, string monsterId = null, int minLevel = -1)
    {
        name = (name ?? Utils.GenerateRandomName());
        minLevel = 5;

        Ally ally = new Ally();
        ally.nickname = name;
        ally.level = minLevel;
        ally.objectId = null;
        ally.updatedAt = DateTime.Now;
        // The leader is monsterId when given, else drawn from the tuto gacha, or from a fixed list
        // of monster IDs when gacha data isn't loaded.
        if (GachaManager.Instance.IsLoaded)
        {
            GachaLoot gachaLoot = GachaManager.Instance.GachasModel.tutoGacha.DrawRandomLoot(false);
            PlayerMonster playerMonster = new PlayerMonster(monsterId ?? gachaLoot.monsterId, 0, 1, 0, MonsterStarGrowthModel.HPAndDP)
            {
                Stars = gachaLoot.stars
            };
            playerMonster.RandomizeStarGrowth();
            playerMonster.Xp = playerMonster.Definition.XPForLevel(minLevel);
            ally.leaderMonster = playerMonster;
        }
        else
        {
            string[] fallbackMonsterIds = new string[]
            {
                "MushroomWater",
                "MushroomFire",
                "MushroomWood",
                "MushroomShadow",
                "MushroomLight",
                "JellyCubeWater",
                "JellyCubeWood",
                "JellyCubeFire",
                "JellyCubeShadow",
                "JellyCubeLight",
                "ScarabWater",
                "ScarabWood",
                "ScarabFire",
                "ScarabShadow",
                "ScarabLight",
                "CrabWater",
                "CrabWood",
                "CrabFire",
                "CrabShadow",
                "CrabLight"
            };
            ally.leaderMonster = PlayerMonster.RandomPlayerMonster(minLevel, monsterId ?? fallbackMonsterIds[UnityEngine.Random.Range(0, fallbackMonsterIds.Length)]);
        }
        ally.bot = true;
        ally.leaderMonster.Id = TeamDefinition.AllyMonsterGenericID;
        return ally;
    }

    /// <summary>
    /// Starts as an empty Allies, so Save and the pools have an object before LoadContent runs.
    /// </summary>
    private Allies _allies = new Allies();

    /// <summary>
    /// Size of every proposal list, and the threshold CacheNeedsSync uses.
    /// </summary>
    public static int AllyProposingCount = 15;

    private static AlliesCacheManager _instance = new AlliesCacheManager();

    /// <summary>
    /// Sorts by lastUse from newest to oldest.
    /// </summary>
    public class SortListByLastUsedComparer: IComparer<Ally>
    {
        public int Compare(Ally x, Ally y)
        {
            return y.lastUse.CompareTo(x.lastUse);
        }
    }
}
