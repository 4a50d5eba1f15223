using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// The player's progress in one campaign: one MazeProgression per unlocked dungeon, in the order of
/// the campaign's definition, and the rewards already given.
/// </summary>
[Serializable]
public class CampaignProgression
{
	[JsonProperty("dungeons")]
	public List<MazeProgression> Dungeons = new List<MazeProgression>();
	/// <summary>
	/// The campaign's start dialog has been shown.
	/// </summary>
	[JsonProperty("startDialog")]
	public bool startDialog;
	[JsonProperty("clearedReward")]
	public bool ClearedRewardGiven;
	[JsonProperty("completedReward")]
	public bool CompletedRewardGiven;

	/// <summary>
	/// Every dungeon of the campaign is cleared.
	/// </summary>
	public virtual bool IsCleared(CampaignDefinition campaign)
	{
		if (campaign == null)
		{
			return false;
		}
		return CountDungeonCleared() >= campaign.Dungeons.Count;
	}

	/// <summary>
	/// Cleared, and every dungeon has all its chests opened and all its loot found.
	/// </summary>
	public bool IsCompleted(CampaignDefinition campaign)
	{
		if (!IsCleared(campaign))
		{
			return false;
		}

		for (int i = 0; i < campaign.Dungeons.Count; i++)
		{
			if (i >= Dungeons.Count || !Dungeons[i].IsCompleted(campaign.Dungeons[i]))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// The last dungeon reached has never been played.
	/// </summary>
	public bool IsNew()
	{
		return Dungeons.Count > 0 && Dungeons[Dungeons.Count - 1].IsNew();
	}

	public int CountDungeonCleared()
	{
		int count = 0;
		foreach (MazeProgression dungeon in Dungeons)
		{
			if (dungeon.Cleared)
			{
				count++;
			}
		}
		return count;
	}

	public int CountOpenedChest()
	{
		int count = 0;
		foreach (MazeProgression dungeon in Dungeons)
		{
			count += dungeon.OpenedChests.Count;
		}
		return count;
	}

	public int CountCommonLoot()
	{
		int count = 0;
		foreach (MazeProgression dungeon in Dungeons)
		{
			count += dungeon.CountCommonLootObtained();
		}
		return count;
	}

	public int CountRareLoot()
	{
		int count = 0;
		foreach (MazeProgression dungeon in Dungeons)
		{
			count += dungeon.CountRareLootObtained();
		}
		return count;
	}
}
