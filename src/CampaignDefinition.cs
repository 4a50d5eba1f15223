/*
 * Holds campaign and event definitions read from JSON, plus the rules for when an event is open.
 * An event's window comes from one of three sources: a promotion's current period, the player's
 * events-unlock date (for the beginner event), or the fixed start and end strings. Periodic events
 * move that window forward by whole cycles, and a global all-events-active switch overrides it.
 * CurrentlyActive and NeedsTimeSync compare the window with the local clock and the last time
 * sync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class EventDefinition : CampaignDefinition
{
	//Additional data that define an event
	[JsonProperty("difficulty")]
	public EventDifficulty difficulty;
	[JsonProperty("hoursToComplete")]
	public float hoursToComplete;
	[JsonProperty("start")]
	public string StartTime;
	[JsonProperty("end")]
	public string EndTime;
	[JsonProperty("promo")]
	public PromotionDefinition Promo;
	[JsonProperty("cover")]
	public string Cover = "Cover";
	[JsonProperty("reward")]
	public Valuable ClearedReward = new Valuable(ValuableType.Diamond, 10L, null);
	[JsonProperty("questItems")]
	public List<SpecialInventoryItem> QuestItemsToCollect = new List<SpecialInventoryItem>();
	[JsonProperty("needCompleteDungeons")]
	public bool NeedCompleteDungeons = true;
	[JsonProperty("ribbonColor")]
	public string Color;
	[JsonProperty("bannerImage")]
	public string BannerImage;

	[JsonProperty("minLevel")]
	public int MinLevel;
	[JsonProperty("periodicity")]
	public float PeriodicityDays;
	[JsonProperty("explanation")]
	public string Explanation;
	[JsonProperty("explanationImage")]
	public string ExplanationImage;
	[JsonProperty("notify")]
	public bool Notify;

	public float HoursToComplete
	{
		get { return hoursToComplete; }
	}

	public override Valuable GetClearReward()
	{
		return ClearedReward;
	}

	[JsonIgnore]
	private DateTime EndDateTime
	{
		// For the beginner event, only the gap between the parsed start and end is kept and added
		// to the player's unlock date. If they are seven days apart, the event ends seven days
		// after unlock. An empty or unparseable end gives MaxValue, meaning the event never ends.
		get
		{

			DateTimeStyles style = DateTimeStyles.AssumeLocal;
			if (Id == "BeginnerEvent")
			{
				DateTime startTime, endTime;

				bool startOk = DateTime.TryParse(StartTime, CultureInfo.InvariantCulture, style, out startTime);
				bool endOk = DateTime.TryParse(EndTime, CultureInfo.InvariantCulture, style, out endTime);
				if (startOk && endOk)
				{
					var datesDifference = endTime - startTime;
					return StartDateTime.AddDays(datesDifference.TotalDays);
				}
			}

			DateTime endDateTime;
			if (string.IsNullOrEmpty(EndTime) || !DateTime.TryParse(EndTime, CultureInfo.InvariantCulture, style, out endDateTime))
			{
				return DateTime.MaxValue;
			}

			return endDateTime;
		}
	}

	[JsonIgnore]
	private DateTime StartDateTime
	{
		get
		{
			if (Id == "BeginnerEvent")
			{
				var playerData = ProgressionManager.Instance.PlayerData;
				return playerData.EventsUnlockDate.ToLocalTime();
			}

			// A promotion takes precedence over StartTime. An inactive promotion yields MinValue
			// instead of falling back to the fixed start.
			if (Promo != null)
			{
				if (Promo.IsActive(Id))
				{
					PromotionPeriod current = Promo.CurrentPeriod(Id);
					return current.StartDateTime;
				}
				else
				{
					return DateTime.MinValue;
				}
			}

			DateTime startDateTime;

			DateTimeStyles style = DateTimeStyles.AssumeLocal;
			if (string.IsNullOrEmpty(StartTime) || !DateTime.TryParse(StartTime, CultureInfo.InvariantCulture, style, out startDateTime))
			{
				return DateTime.MinValue;
			}
			return startDateTime;
		}
	}

	/// <summary>
	/// Returns whole elapsed cycles in days since the start. With a seven-day period and refTime
	/// sixteen days after start, floor(16/7)=2, so the offset is 14. Three days before start gives
	/// floor(-3/7)=-1, so the offset is -7.
	/// </summary>
	private float GetPeriodicityOffset(DateTime refTime)
	{
		if (PeriodicityDays <= 0f)
		{
			return 0;
		}

		DateTime refTimeUTC = refTime.ToUniversalTime();
		var timeSpan = new TimeSpan(refTimeUTC.Ticks - StartDateTime.ToUniversalTime().Ticks);

		double cycles = Math.Floor(timeSpan.TotalDays / PeriodicityDays);
		float offset = (float)(cycles * PeriodicityDays);
		return offset;
	}

	public DateTime GetEndDateTime(DateTime refTime)
	{
		// When the promotion is inactive, the end is MinValue, so CurrentlyActive fails its now <=
		// end test.
		if (Promo != null)
		{
			if (Promo.IsActive(Id))
			{
				PromotionPeriod current = Promo.CurrentPeriod(Id);
				return current.EndDateTime;
			}
			else
			{
				return DateTime.MinValue;
			}
		}
		else if (CampaignsDefinitionManager.Instance.AllEventActive)
		{
			// With the override on, the window runs from one day ago (see GetStartDateTime) to
			// twenty days ahead.
			var tResult_ = DateTime.Now;
			return tResult_.AddDays(20);
		}
		else
		{
			// The same offset is added to the start, so a periodic window keeps its length while
			// moving one period at a time.
			return EndDateTime.AddDays(GetPeriodicityOffset(refTime));
		}
	}

	public DateTime GetStartDateTime(DateTime refTime)
	{
		if (CampaignsDefinitionManager.Instance.AllEventActive)
		{
			var tResult_ = DateTime.Now;
			return tResult_.AddDays(-1);
		}
		else
		{
			return StartDateTime.AddDays(GetPeriodicityOffset(refTime));
		}
	}


	public bool CurrentlyActive()
	{
		DateTime now = DateTime.Now;
		var startDateTime = GetStartDateTime(now);
		var endDateTime = GetEndDateTime(now);
		var lastSync = UpdateManager.GetLocalRegistry().LastTimeSync.ToLocalTime();
		if (CampaignsDefinitionManager.Instance.AllEventActive)
		{
			return true;
		}
		// Activation compares the start with the last time sync rather than with now. Until a sync
		// happens on or after the start, the event stays inactive even if the local clock has
		// passed it.
		return now <= endDateTime && lastSync >= startDateTime;
	}

	public bool NeedsTimeSync()
	{
		DateTime now = DateTime.Now;
		var startDateTime = GetStartDateTime(now);
		var endDateTime = GetEndDateTime(now);
		var lastSync = UpdateManager.GetLocalRegistry().LastTimeSync.ToLocalTime();
		// True in exactly the gap CurrentlyActive rejects: the local clock is inside the window,
		// but the last sync came before the start.
		return now <= endDateTime && now >= startDateTime && lastSync < startDateTime;
	}

	public override string GetDungeonJsonPath(string dungeonId)
	{
		// Same layout as campaigns, but rooted in the Events folder.
		return string.Format("{0}/{1}/{2}.json", "Events", Path, dungeonId);
	}

	public bool HasItem(string ItemId)
	{
		foreach (var item in QuestItemsToCollect)
		{
			if (item.Id == ItemId)
			{
				return true;
			}
		}
		return false;
	}
}

[Serializable]
public class CampaignDefinition
{
	[JsonProperty("id")]
	public string Id;
	[JsonProperty("caption")]
	[DefaultValue(null)]
	public string Caption;
	[JsonProperty("path")]
	public string Path;
	[JsonProperty("completeDialog")]
	public List<DialogModel> ClearedDialog;
	[JsonProperty("startDialog")]
	public List<DialogModel> StartDialog;
	[JsonProperty("dungeons")]
	public List<DungeonDefinition> Dungeons = new List<DungeonDefinition>();
	[JsonProperty("raidable")]
	public bool Raidable = true;

	public DungeonDefinition GetDungeon(int idx)
	{
		// An index past the end falls back to the first dungeon. Negative indices are not
		// redirected, and an empty list makes either index throw.
		if (idx >= Dungeons.Count)
			{
			return Dungeons[0];
		}
		return Dungeons[idx];
	}

	public int IndexOf(DungeonDefinition dung)
	{
		return Dungeons.IndexOf(dung);
	}

	public virtual string GetDungeonJsonPath(string dungeonId)
	{
		return string.Format("{0}/{1}/{2}.json", "Campaigns", Path, dungeonId);
	}

	public int CountTotalLoots(bool includeCommon, bool includeRare, bool includeBonus)
	{
		int total = 0;

		foreach (var dung in Dungeons)
		{
			total += dung.CountTotalLoots(includeCommon, includeRare, includeBonus);
		}

		return total;
	}

	public virtual Valuable GetClearReward()
	{
		// The diamond amount is read from the global game config on every call.
		return new Valuable(ValuableType.Diamond, GlobalGameConfigManager.Instance.GameConfig.CampaignClearDiamonds, null);
	}

	public virtual Valuable GetFullyCompleteReward()
	{
		return new Valuable(ValuableType.Diamond, GlobalGameConfigManager.Instance.GameConfig.CampaignFullyCompleteDiamonds, null);
	}
}
