using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// The player's progress in an event: its dungeons as in any campaign, plus when it was started,
/// the quest items collected and the date after which the record is dropped. Times follow
/// EventDefinition: local time.
/// </summary>
[Serializable]
public class EventProgression : CampaignProgression
{
	[JsonProperty("eventId")]
	public string eventId;
	/// <summary>
	/// When the player started the event (UTC); its time limit runs from here.
	/// </summary>
	[JsonProperty("startDate")]
	public DateTime StartDate = DateTime.UtcNow;
	/// <summary>
	/// Past this local date the event menu drops the record: the later of the event's end and the
	/// end of the player's time limit.
	/// </summary>
	[JsonProperty("peremption")]
	public DateTime PeremptionDate = DateTime.MaxValue;
	[JsonProperty("questItems")]
	public List<SpecialInventoryItem> QuestItems = new List<SpecialInventoryItem>();

	public EventProgression()
	{
	}

	/// <summary>
	/// Starts the event now. A null definition keeps the record until the event menu finds its
	/// definition gone.
	/// </summary>
	public EventProgression(EventDefinition eventDefinition)
	{
		StartDate = DateTime.UtcNow;
		if (eventDefinition != null)
		{
			eventId = eventDefinition.Id;
			DateTime eventEnd = eventDefinition.GetEndDateTime(DateTime.Now);
			DateTime finish = GetFinishTime(eventDefinition);
			PeremptionDate = eventEnd > finish ? eventEnd : finish;
		}
	}

	/// <summary>
	/// The local time when the player's time limit ends; MaxValue when the event has none.
	/// </summary>
	public DateTime GetFinishTime(EventDefinition eventDefinition)
	{
		if (eventDefinition == null || eventDefinition.HoursToComplete <= 0)
		{
			return DateTime.MaxValue;
		}
		return StartDate.ToLocalTime().AddHours(eventDefinition.HoursToComplete);
	}

	/// <summary>
	/// TimeSpan.MaxValue when the event has no time limit; zero or less once it has run out.
	/// </summary>
	public TimeSpan GetTimeLeft(EventDefinition eventDefinition)
	{
		DateTime finish = GetFinishTime(eventDefinition);
		if (finish == DateTime.MaxValue)
		{
			return TimeSpan.MaxValue;
		}
		return finish - DateTime.Now;
	}

	public bool IsTimeOver(EventDefinition eventDefinition)
	{
		return GetTimeLeft(eventDefinition).TotalMilliseconds <= 0;
	}

	public long GetQuestItemCount(string itemId)
	{
		foreach (SpecialInventoryItem item in QuestItems)
		{
			if (item.Id == itemId)
			{
				return item.Count;
			}
		}
		return 0;
	}

	public void AddQuestItem(string itemId, long count)
	{
		foreach (SpecialInventoryItem item in QuestItems)
		{
			if (item.Id == itemId)
			{
				item.Count = item.Count + count;
				return;
			}
		}
		SpecialInventoryItem newItem = new SpecialInventoryItem(itemId);
		newItem.Count = count;
		QuestItems.Add(newItem);
	}

	/// <summary>
	/// An event is cleared when its objectives are met: all its dungeons cleared when it asks for
	/// them, and every quest item collected in the amount it asks for.
	/// </summary>
	public override bool IsCleared(CampaignDefinition campaign)
	{
		EventDefinition eventDefinition = campaign as EventDefinition;
		if (eventDefinition == null)
		{
			return base.IsCleared(campaign);
		}

		if (eventDefinition.NeedCompleteDungeons && !base.IsCleared(campaign))
		{
			return false;
		}

		foreach (SpecialInventoryItem item in eventDefinition.QuestItemsToCollect)
		{
			if (GetQuestItemCount(item.Id) < item.Count)
			{
				return false;
			}
		}
		return true;
	}
}
