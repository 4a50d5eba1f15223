using System;
using Newtonsoft.Json;

/// <summary>
/// The value a challenge signal has reached (ChallengeModel).
/// </summary>
[Serializable]
public class ChallengeCounter
{
	[JsonProperty("id")]
	public string Id;
	[JsonProperty("value")]
	public SecureValue<long> Value = 0L;

	public ChallengeCounter()
	{
	}

	public ChallengeCounter(string id)
	{
		Id = id;
	}
}
