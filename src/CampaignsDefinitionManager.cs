/*
 * Loads the game's campaign content as a single shared instance and tracks which chapter, campaign
 * and dungeon the player has selected. LoadContent starts a chain of asynchronous JSON reads: the
 * quest index first, then the story campaigns, then the optional events file. Each callback starts
 * the next read, and the last one marks the manager as loaded. Selection setters cascade, so
 * changing the chapter clears the campaign, and changing the campaign clears the dungeon. Lookups
 * find a dungeon's chapter, campaign and dungeon indexes in the definitions and read the player's
 * progression at those same indexes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Amazing;
using Amazing.Maze_Generator;

public class CampaignsDefinitionManager : InitialLoadable {
    /// <summary>
    /// Set by LoadDungeon and invoked by LoadDungeonComplete. It is only replaced when a non-null
    /// callback is passed, so a later LoadDungeon call without a callback fires the previous one
    /// again.
    /// </summary>
    private CallbackHandler _loadingDungeonDefFinished;
    public bool AllEventActive = false;
    private QuestIndexDefinition _questIndex;
    private CampaignsDefinition _storyCampaigns;
    private EventsDefinition _specialEvents;
    public bool CurrentCampaignMenuModeIsEvent = false; //secilen campaign event mi
    private ChapterDefinition _currentChapter;
    private CampaignDefinition _currentCampaign;
    private DungeonDefinition _currentDungeon;

    public delegate void CallbackHandler(object sender);

    public event Utils.CallbackHandler OnCampaignsUpdated;

    /// <summary>
    /// Created eagerly, and the private constructor leaves this as the only instance, reached
    /// through Instance.
    /// </summary>
    private static CampaignsDefinitionManager _instance = new CampaignsDefinitionManager();
    private CampaignsDefinitionManager() {
    }

    public static CampaignsDefinitionManager Instance {
        get {
            return _instance;
        }
    }

    public QuestIndexDefinition QuestIndex {
        get {
            return _questIndex;
        }
        private set {
            _questIndex = value;
        }
    }

    public CampaignsDefinition StoryCampaigns {
        get {
            return _storyCampaigns;
        }
    }

    /// <summary>
    /// Does any special event need a time sync ?
    /// </summary>
    /// <returns></returns>
    public bool EventsNeedSync() {
        // Stops at the first event that needs a time sync. SpecialEvents is only assigned in
        // OnEventsJSONLoaded, so this needs the load chain to have finished.
        var needSync = false;
        foreach (var itEvent in SpecialEvents.events)
        {
            if (itEvent.NeedsTimeSync())
            {
                needSync = true;
                break;
            }
        }
        return needSync;
    }

    public EventsDefinition SpecialEvents {
        get {
            return _specialEvents;
        }
    }

    public ChapterDefinition CurrentChapter {
        get {
            return _currentChapter;
        }
        set {
            // The reset happens before the assignment and only on a real change. Assigning the
            // same chapter again keeps the campaign, while a new chapter clears the campaign and,
            // through that setter, the dungeon.
            if (_currentChapter != value) {
                CurrentCampaign = null;
            }
            _currentChapter = value;
        }
    }

    public CampaignDefinition CurrentCampaign {
        get {
            return _currentCampaign;
        }
        set {
            // On a real change the dungeon is cleared, so a dungeon from another campaign never
            // stays selected.
            if (_currentCampaign != value) {
                CurrentDungeon = null;
            }
            _currentCampaign = value;
        }
    }
    

    /// <summary>
    /// Finds the dungeon's position in the definitions and returns the progression entry at the
    /// same position for the given difficulty. For example, a dungeon at chapter 1, campaign 0,
    /// dungeon 2 maps to progressionList[1].Campaigns[0].Dungeons[2]. This relies on the
    /// progression lists mirroring the definition layout. The first dungeon with a matching Id is
    /// the one used.
    /// </summary>
    public MazeProgression GetDungeonProgressionByID(string dungeonID, int difficulty = 0) {
        var chapters = StoryCampaigns.chapters;
        for (int ci = 0; ci < chapters.Count; ci++) {
            for (int i = 0; i < chapters[ci].Campaigns.Count; i++) {
                for (int di = 0; di < chapters[ci].Campaigns[i].Dungeons.Count; di++) {
                    var currentDungeon = chapters[ci].Campaigns[i].Dungeons[di];
                    if (currentDungeon.Id == dungeonID) {
                        var progressionList = ProgressionManager.Instance.PlayerData.GetChapterProgression(difficulty);
                        // Progression lists only reach as far as the player's records, so an entry
                        // past their end gives null rather than an index error.
                        if (progressionList.Count > ci &&
                                progressionList[ci].Campaigns.Count > i &&
                                progressionList[ci].Campaigns[i].Dungeons.Count > di) {
                            return progressionList[ci].Campaigns[i].Dungeons[di];
                        } else {
                            return null;
                        }
                    }
                }
            }
        }
        return null;
    }

    public DungeonDefSearchItem WhereToFindInDefinition(string monsterID) {
        var chapters = StoryCampaigns.chapters;
        // Difficulties run from 0 up to and including UnlockedDifficulties, lowest first, and each
        // one scans the definitions in order. The result is the first dungeon that qualifies on
        // the easiest unlocked difficulty.
        for (int currentDifficulty = 0; currentDifficulty <= ProgressionManager.Instance.PlayerData.UnlockedDifficulties; currentDifficulty++) {
            for (int ci = 0; ci < chapters.Count; ci++) {
                for (int i = 0; i < chapters[ci].Campaigns.Count; i++) {
                    for (int di = 0; di < chapters[ci].Campaigns[i].Dungeons.Count; di++) {
                        var currentDungeon = chapters[ci].Campaigns[i].Dungeons[di];
                        var hasBonusLoot = false;
                        if (currentDungeon.HasMonsterInLoot(monsterID, out hasBonusLoot, currentDifficulty)) {
                            // A match outside bonus loot is returned at once. A match reported as
                            // bonus loot is only returned when the player's progression entry has
                            // BonusLoot false, or when no progression entry exists for that
                            // position.
                            if (!hasBonusLoot) {
                                return new DungeonDefSearchItem(currentDungeon, currentDifficulty);
                            } else {
                                var progressionList = ProgressionManager.Instance.PlayerData.GetChapterProgression(currentDifficulty);
                                if (progressionList.Count > ci &&
                                        progressionList[ci].Campaigns.Count > i &&
                                        progressionList[ci].Campaigns[i].Dungeons.Count > di) {
                                    if (!progressionList[ci].Campaigns[i].Dungeons[di].BonusLoot) {
                                        return new DungeonDefSearchItem(currentDungeon, currentDifficulty);
                                    }
                                } else {
                                    return new DungeonDefSearchItem(currentDungeon, currentDifficulty);
                                }
                            }
                        }
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Builds a dungeon definition by hand instead of taking one from the campaigns, and reads the
    /// demo maze with the synchronous GetJSONObject. The current chapter and campaign are left as
    /// they are. The tutorial loot is set before the maze is returned.
    /// </summary>
    public CompactMazeRepresentation SetTutorialDungeon() {
        _currentDungeon = new DungeonDefinition();
        _currentDungeon.Id = "tutorial_dungeon";
        _currentDungeon.BGAssets = "MedievalBG";
        _currentDungeon.ColumnsType = 1;
        _currentDungeon.theMaze = FileManager.Instance.GetJSONObject<CompactMazeRepresentation>(MazeScript.DemoDungeonPath, true, false);

        TutorialManager.Instance.SetFirstDungeonLoots(_currentDungeon);
        return _currentDungeon.theMaze;
    }

    public DungeonDefinition CurrentDungeon {
        get {
            return _currentDungeon;
        }
        set {
            _currentDungeon = value;
        }
    }

    public override void LoadContent() {
        base.LoadContent();
        AllEventActive = false;
        _questIndex = null;
        _storyCampaigns = null;
        _specialEvents = null;
        CurrentCampaignMenuModeIsEvent = false;
        _currentChapter = null;
        _currentCampaign = null;

        // The order matters: campaign and event dungeons get their DungeonIndex from _questIndex,
        // so the quest index must be stored before their callbacks run.
        FileManager.Instance.GetJSONObjectAsync<QuestIndexDefinition>("QuestIndex.json", OnQuestIndexJSONLoaded, true);
    }

    void OnQuestIndexJSONLoaded(string fileName, QuestIndexDefinition fileContent) {
        _questIndex = fileContent;
        FileManager.Instance.GetJSONObjectAsync<CampaignsDefinition>("Campaigns.json", OnCampaignsJSONLoaded, true);
    }

    void OnCampaignsJSONLoaded(string fileName, CampaignsDefinition fileContent) {
        _storyCampaigns = fileContent;

        // Each dungeon looks up its index entry, and a missing entry is replaced by an empty
        // DungeonIndexDefinition. If the quest index itself is null, DungeonIndex is left
        // unassigned.
        if (_questIndex != null) {
            foreach (var chapter in _storyCampaigns.chapters) {
                foreach (var campaign in chapter.Campaigns) {
                    for (int i = 0; i < campaign.Dungeons.Count; i++) {
                        campaign.Dungeons[i].DungeonIndex = _questIndex.FindDungeon(campaign.Dungeons[i].Id);

                        if (campaign.Dungeons[i].DungeonIndex == null) {
                            campaign.Dungeons[i].DungeonIndex = new DungeonIndexDefinition();
                        }
                    }
                }
            }
        }

        // Events.json is optional. When it is absent, an empty event list goes straight to the
        // same callback, so the chain still completes and SpecialEvents is never null afterwards.
        if (!FileManager.ContentFileExist("Events.json")) {
            var emptyFileName = string.Empty;
            var emptyEvents = new EventsDefinition();
            emptyEvents.events = new List<EventDefinition>();
            OnEventsJSONLoaded(emptyFileName, emptyEvents);
        } else {
            FileManager.Instance.GetJSONObjectAsync<EventsDefinition>("Events.json", OnEventsJSONLoaded, true);
        }
    }

    void OnEventsJSONLoaded(string fileName, EventsDefinition fileContent) {
        _specialEvents = fileContent;

        foreach (var eventItem in fileContent.events) {
            // The _questIndex check sits in the loop condition, so with no quest index, event
            // dungeons skip the lookup entirely.
            for (int i = 0; _questIndex != null && i < eventItem.Dungeons.Count; i++) {
                eventItem.Dungeons[i].DungeonIndex = _questIndex.FindDungeon(eventItem.Dungeons[i].Id);

                if (eventItem.Dungeons[i].DungeonIndex == null) {
                    eventItem.Dungeons[i].DungeonIndex = new DungeonIndexDefinition();
                }
            }
        }
        // Loading only counts as complete here, after all three steps have run.
        UpdateLoadedState();
    }

    void UpdateLoadedState() {
        IsLoaded = true;
        OnLoadingComplete();
    }

    public ChapterDefinition LoadChapter(string chapterId) {
        if (_storyCampaigns == null) {
            throw new CampaignsNotLoadedException();
        }

        ChapterDefinition chapter = null;
        // Stops at the first chapter whose Id matches. If none matches, CurrentChapter becomes
        // null, which also clears the campaign and the dungeon.
        for (int i = 0; i < _storyCampaigns.chapters.Count && chapter == null; i++) {
            if (chapterId == _storyCampaigns.chapters[i].Id) {
                chapter = _storyCampaigns.chapters[i];
            }
        }
        CurrentChapter = chapter;
        return chapter;
    }

    public CampaignDefinition LoadCampaign(string campaignId) {
        if (_storyCampaigns == null) {
            throw new CampaignsNotLoadedException();
        }

        CampaignDefinition campaign = null;
        // Only the current chapter is searched, so LoadChapter normally has to run first.
        if (_currentChapter != null) {
            for (int i = 0; i < _currentChapter.Campaigns.Count && campaign == null; i++) {
                if (campaignId == _currentChapter.Campaigns[i].Id) {
                    campaign = _currentChapter.Campaigns[i];
                }
            }
        }
        if (campaign == null) {
            Debug.LogWarning("Campaign to load not found : " + campaignId);
            // Fallback: the chapter at index PVEChaptersNormal.Count - 1 and its first campaign.
            // For example, 3 normal chapter progress entries lead to AllChapters[2].Campaigns[0].
            if (ProgressionManager.Instance.PlayerData.PVEChaptersNormal != null && ProgressionManager.Instance.PlayerData.PVEChaptersNormal.Count > 0) {
                var chapter = Instance.AllChapters[ProgressionManager.Instance.PlayerData.PVEChaptersNormal.Count - 1];
                if (chapter.Campaigns != null) {
                    campaign = chapter.Campaigns[0];
                }
            }
            // Used when there is no progression or the chosen chapter has null Campaigns: the
            // first campaign of the first chapter.
            if (campaign == null) {
                var chapter = Instance.AllChapters[0];
                if (chapter.Campaigns != null) {
                    campaign = chapter.Campaigns[0];
                }
            }
        }
        
        // Hands off to the object overload, which also moves CurrentChapter to the chapter that
        // actually holds the fallback campaign.
        return LoadCampaign(campaign);
    }

    public CampaignDefinition LoadCampaign(CampaignDefinition campaign) {
        // Event campaigns keep the current chapter. For story campaigns the chapter is set before
        // the campaign, because a chapter change clears CurrentCampaign. Reversing the order would
        // wipe the campaign just assigned.
        if (!(campaign is EventDefinition)) {
            CurrentChapter = StoryCampaigns.GetChapterByCampaignID(campaign.Id);
        }
        CurrentCampaign = campaign;
        
        return campaign;
    }

    public void LoadDungeon(string dungeonId, CampaignDefinition campaign, CallbackHandler callback = null) {
        if (callback != null) {
            // The callback is stored before the loaded check, so it stays registered even when the
            // exception is thrown.
            _loadingDungeonDefFinished = callback;
        }

        if (!_isLoaded) {
            throw new CampaignsNotLoadedException();
        }

        MenuManager.Instance.CurMazeId = dungeonId;

        var parameters = new Dictionary<string, string>();
        parameters["dungeon"] = dungeonId;
        AnalyticsManager.Instance.BeginTimedEvent("PlayDungeon");

        var jsonPath = campaign.GetDungeonJsonPath(dungeonId);
        // The loader passes the file name as the first callback argument, so LoadDungeonComplete's
        // dungeonId receives this JSON path.
        FileManager.Instance.GetJSONObjectAsync<CompactMazeRepresentation>(jsonPath, LoadDungeonComplete, true);
    }

    public void LoadDungeonComplete(string dungeonId, CompactMazeRepresentation content) {
        // A missing maze is logged and the stored callback is not invoked.
        if (content == null) {
            Debug.LogError("ERROR : Dungeon {" + dungeonId + "} Does Not Exist");
            return;
        }

        if (_storyCampaigns == null) {
            throw new CampaignsNotLoadedException();
        }

        DungeonDefinition dungeon = null;
        // Matches by substring against the path. For example, a path ending "d3.json" matches a
        // dungeon whose Id is "d3". Only CurrentCampaign is searched, so the campaign must be
        // selected before the load finishes.
        for (int i = 0; i < CurrentCampaign.Dungeons.Count && dungeon == null; i++) {
            if (dungeonId.Contains(CurrentCampaign.Dungeons[i].Id + ".json")) {
                dungeon = CurrentCampaign.Dungeons[i];
            }
        }
        // With no match, CurrentDungeon becomes null, but MazeToLaunch is still set and the
        // callback still fires.
        CurrentDungeon = dungeon;
        if (dungeon != null) {
            dungeon.theMaze = content;
        }
        MenuManager.Instance.MazeToLaunch = content;

        if (_loadingDungeonDefFinished != null) {
            _loadingDungeonDefFinished(this);
        }
    }

    public List<ChapterDefinition> AllChapters {
        get {
            // Throws until Campaigns.json has been loaded.
            if (_storyCampaigns == null) {
                throw new CampaignsNotLoadedException();
            }
            return _storyCampaigns.chapters;
        }
    }

    public EventDefinition FindEvent(string eventId) {
        // Returns the first event with a matching Id, or null. GetEventByID does the same search
        // through SpecialEvents.
        foreach (var eventDef in _specialEvents.events) {
            if (eventDef.Id == eventId) {
                return eventDef;
            }
        }
        return null;
    }

    public void CampaignsUpdated() {
        // Notifies subscribers only when at least one handler is attached.
        if (OnCampaignsUpdated != null) {
            OnCampaignsUpdated(this);
        }
    }

    public string GetNewCampaignsNumberInfo() {
        // The badge text is the sum of new active events and the new story dungeon count, so the
        // value is 0 or more.
        int newItemsNumber = GetEventCampaignsNewNumber() + GetStoryCampaignsNewNumber();
        return "" + newItemsNumber;
    }

    public string GetStoryCampaignsNewNumberInfos() {
        return GetStoryCampaignsNewNumber().ToString();
    }

    /// <summary>
    /// 1 if the last reached story dungeon is still new, otherwise 0
    /// </summary>

    public int GetStoryCampaignsNewNumber() {
        // Returns 0 until progression is loaded. The last dungeon of the last campaign of the last
        // chapter counts as the player's frontier, and the Mathf.Max calls keep the indexes at 0
        // or above.
        int newItems = 0;
        if (ProgressionManager.Instance.IsLoaded) {
            var progressionChapters = ProgressionManager.Instance.PlayerData.GetSelectedChapterProgression(-1);
            if (progressionChapters.Count > 0) {
                var lastChapter = progressionChapters[Mathf.Max(0, progressionChapters.Count - 1)];
                var lastCampaign = lastChapter.Campaigns[Mathf.Max(0, lastChapter.Campaigns.Count - 1)];
                var lastDungeon = lastCampaign.Dungeons[Mathf.Max(0, lastCampaign.Dungeons.Count - 1)];
                if (lastDungeon.IsNew()) {
                    newItems++;
                }
            }
        }
        return newItems;
    }
    
    public EventDefinition GetEventByID(string eventID)
    {
        foreach (var eventItem in SpecialEvents.events)
        {
            if (eventItem.Id == eventID)
                return eventItem;
        }
        return null;

    }
    public string GetEventCampaignsNewNumberInfos() {
        return GetEventCampaignsNewNumber().ToString();
    }

    public int GetEventCampaignsNewNumber() {
        // Counts active events whose Id is not in SeenEvents. For example, 3 active events with
        // one of them seen gives 2. The result is 0 while progression is unloaded or events are
        // locked by the tutorial.
        int newItems = 0;
        if (ProgressionManager.Instance.IsLoaded) {
            var seenEvents = new List<string>(ProgressionManager.Instance.PlayerData.SeenEvents);
            if (!TutorialManager.Instance.IsEventUnlocked()) {
                return 0;
            }

			foreach (var itEvent in SpecialEvents.events)
            {
                if (itEvent != null && itEvent.CurrentlyActive()) {

                    var eventIndex = seenEvents.IndexOf(itEvent.Id);
                    if (eventIndex == -1) {
                        newItems++;
                    }
                }
            }
        }
        return newItems;
    }

    public int[] IndexsOfDungeon(string dungeonID)
    {
        // Returns [chapter, campaign, dungeon] indexes, or all -1 when nothing matches. The loops
        // do not break, so with duplicate Ids the last match wins.
        int[] indexes = { -1, -1, -1 };
        var chapters = StoryCampaigns.chapters;

        for (int i = 0; i < chapters.Count; i++)
        {
            for (int k = 0; k < chapters[i].Campaigns.Count; k++)
            {
                for (int j = 0; j < chapters[i].Campaigns[k].Dungeons.Count; j++)
                {
                    if (chapters[i].Campaigns[k].Dungeons[j].Id == dungeonID)
                    {
                        indexes[0] = i;
                        indexes[1] = k;
                        indexes[2] = j;
                    }
                }
            }
        }
        return indexes;
    }
    public string GetCampaignName(int index)
    {
        // The index counts campaigns across all chapters in order. For example, with chapters of 3
        // and 2 campaigns, index 4 is the second campaign of the second chapter.
        int i = 0;
        foreach (var chapter in StoryCampaigns.chapters)
        {
            foreach (var campaign in chapter.Campaigns)
            {
                if (i++ == index)
                    return LocalizationManager.Instance.Localize(campaign.Caption ?? campaign.Id);
            }
        }
        // Returned for any index outside the range, including negative ones.
        return "???";
    }

    /// <summary>
    /// Thrown by members that need the campaign data or the loaded state before the load chain has
    /// reached them.
    /// </summary>
    public class CampaignsNotLoadedException : Exception {
    }
}
