/*
 * Holds the game configuration read from GameConfig.json behind one static instance and answers
 * lookups into it: difficulty modes, daily challenges, achievements and quest threads. Loading
 * replaces the model and records whether the file was read. If it was not, an empty model is used,
 * so lookups never see a null config. Quest lookups scan threads by id. Counter matching turns a
 * quest's condition id into a regular expression.
 */
using UnityEngine;
using System.Linq;
using System;
using System.Text.RegularExpressions;

public class GlobalGameConfigManager : InitialLoadable
{
    #region setting
    private GlobalGameConfigModel _globalGameConfig = new GlobalGameConfigModel();

    private static GlobalGameConfigManager _instance = new GlobalGameConfigManager();
    public static GlobalGameConfigManager Instance
    {
        get { return _instance; }
    }

    public Difficulty SelectedDifficulty
    {
        // Indexes the difficulty list by the player's saved selection, so an index outside the
        // list throws.
        get { return GameConfig.DifficultyModes[ProgressionManager.Instance.PlayerData.SelectedDifficulty]; }
    }

    public Difficulty ApplicableDifficulty
    {
        get
        {
            // Event campaigns use the first difficulty mode, whatever the player selected.
            if (CampaignsDefinitionManager.Instance.CurrentCampaign is EventDefinition)
                return GlobalGameConfigManager.Instance.GameConfig.DifficultyModes[0];
            return SelectedDifficulty;
        }
    }

    public GlobalGameConfigModel GameConfig
    {
        get { return _globalGameConfig; }
        private set { _globalGameConfig = value; }
    }
    #endregion

    public void LoadContentForSync(bool callCallback = true)
    {
        _globalGameConfig = null;
        _globalGameConfig = FileManager.Instance.GetJSONObject<GlobalGameConfigModel>("GameConfig.json");
        // The loaded flag reflects whether the JSON produced a model, and is set before the empty
        // fallback replaces a null result.
        _isLoaded = (_globalGameConfig != null);
        if (_globalGameConfig == null)
            _globalGameConfig = new GlobalGameConfigModel();
        // Passing false reloads without raising the loading-complete notification.
        if (callCallback)
            OnLoadingComplete();
    }

    public override void LoadContent()
    {
        base.LoadContent();
        LoadContentForSync();
    }

    public int GetDailyChallengeGoalValue(string id)
    {
        foreach (DailyChallenge challenge in GameConfig.DailyChallenges)
        {
            if (challenge.Id == id)
                return challenge.Goal;
        }

        // The first match wins if ids repeat; -1 means no challenge has this id.
        return -1;
    }

    public Gift GetDailyChallengeReward(string id)
    {
        foreach (DailyChallenge challenge in GameConfig.DailyChallenges)
        {
            if (challenge.Id == id)
                return challenge.Reward;
        }

        return null;
    }

    public DailyChallenge GetDailyChallengeFromID(string id)
    {
        foreach (DailyChallenge challange in GameConfig.DailyChallenges)
        {
            if (challange.Id == id)
                return challange;
        }

        return null;
    }

    /// <summary>
    /// Several challenges may share a signal; only the first in list order is returned.
    /// </summary>
    public DailyChallenge GetFirstDailyChallengeFromSignal(string signal)
    {
        foreach (DailyChallenge challange in GameConfig.DailyChallenges)
        {
            if (challange.Signal == signal)
                return challange;
        }

        return null;
    }

    public int NumberOfDailyChallenges()
    {
        return GameConfig.DailyChallenges.Count;
    }

    public Achievement GetAchievementFromID(string id)
    {
        foreach (Achievement ach in GameConfig.Achievements)
        {
            if (ach.Id == id)
                return ach;
        }

        return null; 
    }

    public QuestThread GetThreadFromID(string threadId)
    {
        // A null id or a missing thread list returns null without scanning the threads.
        if (threadId != null && GameConfig.QuestThreads != null)
        {
            foreach (QuestThread thread in GameConfig.QuestThreads)
            {
                if (thread.Id == threadId)
                {
                    return thread;
                }
            }
        }
        return null;
    }

    public QuestDefinition GetQuestFromID(string threadId, string questId)
    {
        // Every thread whose id matches is searched in order until the quest is found.
        if (threadId != null && questId != null && GameConfig.QuestThreads != null)
        {
            foreach (QuestThread thread in GameConfig.QuestThreads)
            {
                if (thread.Id == threadId)
                {
                    foreach (QuestDefinition quest in thread.Quests)
                    {
                        if (quest.Id == questId)
                        {
                            return quest;
                        }
                    }
                }
            }
        }
        return null;
    }

    public QuestDefinition GetNextQuest(string threadId, string questId)
    {
        if (threadId != null && questId != null && GameConfig.QuestThreads != null)
        {
            foreach (QuestThread thread in GameConfig.QuestThreads)
            {
                if (thread.Id == threadId)
                {
                    for (int i = 0; i < thread.Quests.Count; i++)
                    {
                        if (thread.Quests[i].Id == questId)
                        {
                            // The last quest of a thread has no successor, so null is returned at
                            // once without scanning later threads.
                            if (i + 1 < thread.Quests.Count)
                                return thread.Quests[i + 1];
                            return null;
                        }
                    }
                }
            }
        }
        return null;
    }

    public bool IsCounterUsedByQuest(string threadId, string questId, string counter)
    {
        // An unknown thread or quest yields a null quest, which the overload turns into false.
        return IsCounterUsedByQuest(GetQuestFromID(threadId, questId), counter);
    }

    public bool IsCounterUsedByQuest(QuestDefinition quest, string counter)
    {
        if (quest != null)
        {
            string pattern = quest.ConditionID;

            // Example: an Own quest with condition id "gold_*" becomes "own_gold_.*", which
            // matches the counter "own_gold_total"; every other type gets the "ownmonster_"
            // prefix.
            if (quest.Type == QuestType.Own)
                pattern = pattern.Insert(0, "own_");
            else
                pattern = pattern.Insert(0, "ownmonster_");

            pattern = pattern.Replace("*", ".*");

            // The match is unanchored, so the pattern may match anywhere within the counter, and
            // characters such as '.' in the condition id keep their regex meaning.
            return Regex.IsMatch(counter, pattern);
        }
        return false;
    }
}
