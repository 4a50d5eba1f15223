using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// The player's challenge state, saved with the progression: the value of every challenge signal
/// since the start and since the start of the day, the daily challenges and achievements
/// completed, and the quests being followed. The game reports what the player does through
/// UpdateChallenge; the day turns at local midnight.
/// </summary>
[Serializable]
public class ChallengeModel
{
	/// <summary>
	/// Signals that send the total reached (a count or a level) rather than an increment: their
	/// counter takes the value sent.
	/// </summary>
	static readonly HashSet<string> TotalSignals = new HashSet<string>
	{
		GameConfigChallenge.ChallengeType.BestiaryObtained.ToString(),
		GameConfigChallenge.ChallengeType.CompletedChapter.ToString(),
		"CompleteCampaign",
		"PlayerLevelUp",
		"ReachPvPDivision",
		WeekEventElementsSignal
	};

	/// <summary>
	/// Sent by AddWeekEventElement with the number of elements whose event was cleared this week.
	/// </summary>
	const string WeekEventElementsSignal = "WeekEventElements";

	[JsonProperty("counters")]
	public List<ChallengeCounter> ChallengeCounters = new List<ChallengeCounter>();

	[JsonProperty("dailyCounters")]
	public List<ChallengeCounter> DailyChallengeCounters = new List<ChallengeCounter>();

	/// <summary>
	/// Ids of the daily challenges completed today.
	/// </summary>
	[JsonProperty("completedChallenges")]
	public List<string> CompletedChallenges = new List<string>();

	[JsonProperty("completedAchievements")]
	public List<string> CompletedAchievements = new List<string>();

	/// <summary>
	/// One entry per quest thread of the config, kept in step by ProgressionManager at load.
	/// </summary>
	[JsonProperty("quests")]
	public List<QuestProgression> QuestsInProgress = new List<QuestProgression>();

	/// <summary>
	/// When the current challenge day started (UTC); the day ends at the next local midnight.
	/// </summary>
	[JsonProperty("startTime")]
	public DateTime StartTime = DateTime.UtcNow;

	/// <summary>
	/// The elements whose event was cleared this week (AddWeekEventElement).
	/// </summary>
	[JsonProperty("weekEventElements")]
	public List<string> WeekEventElements = new List<string>();

	/// <summary>
	/// When the current week of WeekEventElements started (UTC); weeks start on Monday, local time.
	/// </summary>
	[JsonProperty("weekStartTime")]
	public DateTime WeekStartTime = DateTime.UtcNow;

	/// <summary>
	/// Reports what the player did: value is added to the signal's counters, or replaces them when
	/// absolute is set or the signal sends totals. The quests counting that signal follow; the
	/// first daily challenge and the achievements on it are completed when their goal is reached,
	/// and their reward sent to the inbox. refresh also checks every quest in progress for
	/// completion, since quests on held items and monsters follow no counter.
	/// </summary>
	public void UpdateChallenge(string signal, long value = 1, bool absolute = false, bool refresh = false)
	{
		if (string.IsNullOrEmpty(signal))
		{
			return;
		}

		ResetChallengesAndVIPValues();

		absolute = absolute || TotalSignals.Contains(signal);
		UpdateCounter(ChallengeCounters, signal, value, absolute);
		UpdateCounter(DailyChallengeCounters, signal, value, absolute);

		UpdateQuests(signal, value, absolute, refresh);
		CheckDailyChallenge(signal);
		CheckAchievements(signal);
	}

	public long GetValueOfChallengeCounter(string signal)
	{
		ChallengeCounter counter = FindCounter(ChallengeCounters, signal);
		return counter != null ? (long)counter.Value : 0L;
	}

	/// <summary>
	/// The signal's value since the start of the day.
	/// </summary>
	public long GetDailyValueOfChallengeCounter(string signal)
	{
		ResetChallengesAndVIPValues();
		ChallengeCounter counter = FindCounter(DailyChallengeCounters, signal);
		return counter != null ? (long)counter.Value : 0L;
	}

	public bool IsAchievementCompleted(string achievementId)
	{
		return CompletedAchievements.Contains(achievementId);
	}

	/// <summary>
	/// Whether the daily challenge was completed today.
	/// </summary>
	public bool IsChallengeCompleted(string challengeId)
	{
		ResetChallengesAndVIPValues();
		return CompletedChallenges.Contains(challengeId);
	}

	/// <summary>
	/// The number of the day's challenges still to complete, as a badge text.
	/// </summary>
	public string NumberOfUncompletedChallenges()
	{
		ResetChallengesAndVIPValues();
		List<DailyChallenge> challenges = GlobalGameConfigManager.Instance.GameConfig.DailyChallenges;
		int count = 0;
		if (challenges != null)
		{
			foreach (DailyChallenge challenge in challenges)
			{
				if (!CompletedChallenges.Contains(challenge.Id))
				{
					count++;
				}
			}
		}
		return count.ToString();
	}

	/// <summary>
	/// Once the local day has changed since StartTime, starts a new day: the daily counters and
	/// completed daily challenges are cleared, and the player's daily VIP allowances are refilled.
	/// Cheap otherwise, so it may run every frame.
	/// </summary>
	public void ResetChallengesAndVIPValues()
	{
		if (StartTime.ToLocalTime().Date == DateTime.Now.Date)
		{
			return;
		}

		StartTime = DateTime.UtcNow;
		DailyChallengeCounters.Clear();
		CompletedChallenges.Clear();

		if (ProgressionManager.Instance.IsLoaded && ProgressionManager.Instance.PlayerData.Challenges == this)
		{
			ProgressionManager.Instance.ResetVIPRelatedValues();
		}
	}

	/// <summary>
	/// Records that the event of an element ("wood", "water", "fire", "shadow", "light") was
	/// cleared this week and sends the number of elements cleared as the "WeekEventElements"
	/// signal.
	/// </summary>
	public void AddWeekEventElement(string element)
	{
		DateTime now = DateTime.Now;
		if (WeekStart(WeekStartTime.ToLocalTime()) != WeekStart(now))
		{
			WeekStartTime = DateTime.UtcNow;
			WeekEventElements.Clear();
		}

		if (!WeekEventElements.Contains(element))
		{
			WeekEventElements.Add(element);
		}

		UpdateChallenge(WeekEventElementsSignal, WeekEventElements.Count, true);
	}

	/// <summary>
	/// Shows an in-game notification the first time the quest can be claimed. A quest that can't
	/// (or no longer can) be claimed is made ready to notify again, so the next quest of the thread
	/// is notified too.
	/// </summary>
	public void NotifyIfReady(QuestProgression progression)
	{
		if (!progression.IsClaimable)
		{
			progression.Notified = false;
			return;
		}

		if (progression.Notified)
		{
			return;
		}

		progression.Notified = true;

		QuestDefinition quest = GlobalGameConfigManager.Instance.GetQuestFromID(progression.ThreadID, progression.QuestID);
		QuestThread thread = GlobalGameConfigManager.Instance.GetThreadFromID(progression.ThreadID);
		string objective = quest.Caption != null ? string.Format(quest.Caption, quest.Goal) : quest.Id.ToLower() + "_caption";
		string portrait = thread != null ? (thread.Portrait ?? "Portraits/" + thread.Id + ".png") : null;
		InGameNotificationsManager.Instance.PushInGameNotification("questthread_notification_title", objective, portrait);
	}

	static DateTime WeekStart(DateTime localTime)
	{
		int daysSinceMonday = ((int)localTime.DayOfWeek + 6) % 7;
		return localTime.Date.AddDays(-daysSinceMonday);
	}

	static ChallengeCounter FindCounter(List<ChallengeCounter> counters, string signal)
	{
		return counters.Find(counter => counter.Id == signal);
	}

	static void UpdateCounter(List<ChallengeCounter> counters, string signal, long value, bool absolute)
	{
		ChallengeCounter counter = FindCounter(counters, signal);
		if (counter == null)
		{
			counter = new ChallengeCounter(signal);
			counters.Add(counter);
		}

		counter.Value = absolute ? value : counter.Value + value;
	}

	void UpdateQuests(string signal, long value, bool absolute, bool refresh)
	{
		foreach (QuestProgression progression in QuestsInProgress)
		{
			if (progression.ThreadComplete)
			{
				continue;
			}

			QuestDefinition quest = GlobalGameConfigManager.Instance.GetQuestFromID(progression.ThreadID, progression.QuestID);
			if (quest == null)
			{
				continue;
			}

			if (quest.Type == QuestType.Count && quest.MatchConditionID(signal))
			{
				progression.CounterValue = absolute ? value : progression.CounterValue + value;
				NotifyIfReady(progression);
			}
			else if (refresh)
			{
				NotifyIfReady(progression);
			}
		}
	}

	void CheckDailyChallenge(string signal)
	{
		if (GlobalGameConfigManager.Instance.GameConfig.DailyChallenges == null)
		{
			return;
		}

		DailyChallenge challenge = GlobalGameConfigManager.Instance.GetFirstDailyChallengeFromSignal(signal);
		if (challenge == null || CompletedChallenges.Contains(challenge.Id)
			|| GetDailyValueOfChallengeCounter(signal) < challenge.Goal)
		{
			return;
		}

		CompletedChallenges.Add(challenge.Id);
		if (challenge.Reward != null)
		{
			InboxManager.Instance.SendGameplayMessage("msg_reward_dailychallenge_title", "msg_reward_dailychallenge_body",
				"msg_reward_dailychallenge_summary", challenge.Reward, new string[] { "daily_challenge_" + challenge.Id + "_title" });
		}
		InGameNotificationsManager.Instance.PushInGameNotification(challenge);
	}

	void CheckAchievements(string signal)
	{
		List<Achievement> achievements = GlobalGameConfigManager.Instance.GameConfig.Achievements;
		if (achievements == null)
		{
			return;
		}

		long value = GetValueOfChallengeCounter(signal);
		foreach (Achievement achievement in achievements)
		{
			if (achievement.Signal != signal || value < achievement.Goal || CompletedAchievements.Contains(achievement.Id))
			{
				continue;
			}

			CompletedAchievements.Add(achievement.Id);
			if (achievement.Reward != null)
			{
				InboxManager.Instance.SendGameplayMessage("msg_reward_achievement_title", "msg_reward_achievement_body",
					"msg_reward_achievement_summary", achievement.Reward, new string[] { "achievement_" + achievement.Id + "_title" });
			}
			GSSManager.Instance.UnlockAchievement(achievement);
		}
	}
}
