using System;
using System.Collections.Generic;

/// <summary>
/// The ally cache saved in AlliesCache.json: the allies last fetched from the server, when, and the
/// allies used recently.
/// </summary>
[Serializable]
public class Allies
{
	public List<Ally> allies = new List<Ally>();

	public List<UsedAlly> usedAllies = new List<UsedAlly>();

	public DateTime updateTime;

	/// <summary>
	/// Null when the ally has not been used recently.
	/// </summary>
	public UsedAlly GetUsedAlly(string objectId)
	{
		return usedAllies.Find(used => used.objectId == objectId);
	}
}
