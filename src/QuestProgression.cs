/*
 * Tracks a player's position in a quest thread and computes progress on demand from the quest
 * definition in config. CounterValue is used only by count-type quests. Own-type quests read
 * currencies or special items, and other types count matching monsters. IsClaimable compares the
 * computed value with the quest goal, and AdvanceInThread moves to the next enabled quest,
 * resetting or inheriting the counter.
 */
using System;
using Newtonsoft.Json;

public class QuestProgression
{
    [JsonProperty("threadID")]
    public string ThreadID;

    [JsonProperty("questID")]
    public string QuestID;

    [JsonProperty("threadComplete")]
    public bool ThreadComplete;

    [JsonProperty("counterValue")]
    public SecureValue<long> CounterValue = 0;

    [JsonProperty("notified")]
    public bool Notified;

    public QuestProgression()
    {
    }

    /// <summary>
    /// For count quests flagged InheritCounter, the new record starts from the sum of every
    /// challenge counter whose ID matches the quest condition, rather than zero.
    /// </summary>
    public QuestProgression(string threadID, string questID)
    {
        ThreadID = threadID;
        QuestID = questID;

        var Quest = GlobalGameConfigManager.Instance.GetQuestFromID(ThreadID, QuestID);

        if (Quest != null && Quest.Type == QuestType.Count && Quest.InheritCounter)
        {
            foreach (var counter in ProgressionManager.Instance.PlayerData.Challenges.ChallengeCounters)
            {
                if (Quest.MatchConditionID(counter.Id))
                    CounterValue += counter.Value;
            }
        }
    }

	[JsonIgnore]
	public long CurrentValue
	{
		get
		{
            // The definition is looked up on every read, so progress reflects the current config
            // and inventory.
            QuestDefinition Quest = GlobalGameConfigManager.Instance.GetQuestFromID(ThreadID, QuestID);
			if (Quest.Type == QuestType.Count)
			{
				return CounterValue;
			}
			else if (Quest.Type == QuestType.Own)
			{
                // Gold and Diamond conditions return the coin or gem balance directly; any other
                // condition sums the counts of every special item whose ID matches.
                switch (Quest.ConditionID)
                {
                    case "Gold":
                        return ProgressionManager.Instance.PlayerProgression.Coins;
                    case "Diamond":
                        return ProgressionManager.Instance.PlayerProgression.Gems;
                }

                long count = 0;

				foreach (var item in ProgressionManager.Instance.PlayerProgression.CompressedData.SpecialItemsInventory)
				{
					if (Quest.MatchConditionID(item.Id))
					{
						count += item.Count;
					}
				}

				return count;
			}
			else
			{
				int count = 0;
				// Counts monsters whose ID matches; with any filter other than Has, a monster must
				// also pass that filter. Inside the switch, continue moves on to the next monster,
				// while break only leaves the switch, so the monster is counted. Example:
				// StarGreaterOrEqual with value 3 skips a 2-star monster and counts a 4-star one.
				foreach (var item in ProgressionManager.Instance.PlayerProgression.CompressedData.MonstersInventory)
				{
                    if (Quest.MatchConditionID(item.MonsterId))
                    {
                        if (Quest.MonsterFilter != MonsterFilter.Has)
                        {
                            var monDef = item.Definition;
                            var abilDef = AbilityDefinitionsManager.Instance.GetAbility(monDef.Ability);
                            switch (Quest.MonsterFilter)
                            {
                                case MonsterFilter.LevelMaxed:
                                    if (item.Level < item.Definition.LvlMax)
                                        continue;
                                    break;
                                case MonsterFilter.SkillMaxed:
                                    if (item.AbilityLevel < abilDef.maxLevel)
                                        continue;
                                    break;
                                case MonsterFilter.StarMaxed:
                                    // Stars count as maxed once they reach the length of
                                    // StarsMonsterNeeded.
                                    if (item.Stars < item.Definition.StarsMonsterNeeded.Length)
                                        continue;
                                    break;
                                case MonsterFilter.LevelEqual:
                                    if (item.Level != Quest.MonsterFilterValue)
                                        continue;
                                    break;
                                case MonsterFilter.SkillEqual:
                                    if (item.AbilityLevel != Quest.MonsterFilterValue)
                                        continue;
                                    break;
                                case MonsterFilter.StarEqual:
                                    if (item.Stars != Quest.MonsterFilterValue)
                                        continue;
                                    break;
                                case MonsterFilter.LevelGreaterOrEqual:
                                    if (item.Level < Quest.MonsterFilterValue)
                                        continue;
                                    break;
                                case MonsterFilter.SkillGreaterOrEqual:
                                    if (item.AbilityLevel < Quest.MonsterFilterValue)
                                        continue;
                                    break;
                                case MonsterFilter.StarGreaterOrEqual:
                                    if (item.Stars < Quest.MonsterFilterValue)
                                        continue;
                                    break;
                            }
                        }

                        count++;
                    }
				}

				return count;
			}
		}
	}

	[JsonIgnore]
	public bool IsClaimable
	{
		get
		{
            QuestDefinition Quest = GlobalGameConfigManager.Instance.GetQuestFromID(ThreadID, QuestID);
			// A missing definition or a finished thread is never claimable; otherwise the computed
			// value must reach Goal.
			if (Quest == null || ThreadComplete)
				return false;
			
			return (CurrentValue >= Quest.Goal);
		}
	}

	/// <summary>
	/// Walks forward with GetNextQuest from the current quest, skipping disabled quests. The
	/// counter is always reset, then refilled from matching challenge counters when the new quest
	/// inherits. If no enabled quest follows, ThreadComplete is set and QuestID keeps its last
	/// value.
	/// </summary>
	public void AdvanceInThread()
	{
        QuestDefinition current = null;
        QuestDefinition Quest;
        do
        {
            Quest = GlobalGameConfigManager.Instance.GetNextQuest(ThreadID, current == null ? QuestID : current.Id);
            current = Quest;
        } while (Quest != null && Quest.Disabled);

        CounterValue = 0;

		if (Quest != null)
        {
            if (Quest.InheritCounter && Quest.Type == QuestType.Count)
            {
                foreach (var counter in ProgressionManager.Instance.PlayerData.Challenges.ChallengeCounters)
                {
                    if (Quest.MatchConditionID(counter.Id))
                        CounterValue += counter.Value;
                }
            }

			QuestID = Quest.Id;
			ThreadComplete = false;
		}
		else
			ThreadComplete = true;

	}
}
