using System;
using System.ComponentModel;
using Newtonsoft.Json;

/// <summary>
/// An achievement of the config (GameConfig.Achievements): a DailyChallenge that never resets,
/// chained to the one before it (Previous), and mirrored on the store's game service.
/// </summary>
[Serializable]
public class Achievement : DailyChallenge
{
	/// <summary>
	/// The id of the achievement before it in its chain, or null for the first.
	/// </summary>
	[JsonProperty("previous")]
	[DefaultValue(null)]
	public string Previous;
	/// <summary>
	/// Not shown until completed: the chain keeps showing the last one completed.
	/// </summary>
	[JsonProperty("hidden")]
	public bool Hidden;
	/// <summary>
	/// The achievement's id on Google Play Games, or null.
	/// </summary>
	[JsonProperty("googleId")]
	[DefaultValue(null)]
	public string GoogleID;
}
