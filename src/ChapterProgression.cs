using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// The player's progress in one chapter, campaign by campaign in the order of the chapter's
/// definition; a campaign is listed once it is unlocked.
/// </summary>
[Serializable]
public class ChapterProgression
{
	[JsonProperty("campaigns")]
	public List<CampaignProgression> Campaigns = new List<CampaignProgression>();

	/// <summary>
	/// A campaign counts as cleared once a later one is unlocked, or once its cleared reward was
	/// given (the last one reached).
	/// </summary>
	public int CountCampaignCleared()
	{
		int count = 0;
		for (int i = 0; i < Campaigns.Count; i++)
		{
			if (i < Campaigns.Count - 1 || Campaigns[i].ClearedRewardGiven)
			{
				count++;
			}
		}
		return count;
	}
}
