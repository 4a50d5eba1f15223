/*
 * Fight record mapped to JSON keys by Newtonsoft.Json, with the id read from "objectId"; it holds
 * both player ids, fight data, validation counters and point deltas.
 */
using Newtonsoft.Json;
public class FightEntity
{
	[JsonProperty("objectId")]
	public long FightId;

	[JsonProperty("attackerId")]
	public long AttackerId;

	[JsonProperty("defenderId")]
	public long DefenderId;

	[JsonProperty("fightData")]
	public FightData FightData;

	/// <summary>
	/// Stays -1 when the JSON has no "status" key.
	/// </summary>
	[JsonProperty("status")]
	public int Status = -1;

	[JsonProperty("winValidationCount")]
	public int WinValidationCount;

	[JsonProperty("loseValidationCount")]
	public int LoseValidationCount;

	[JsonProperty("rankDistance")]
	public float RankDistance;

	[JsonProperty("deltaAttackerPoints")]
	public int DeltaAttackerPoints;

	[JsonProperty("deltaDefenderPoints")]
	public int DeltaDefenderPoints;
}
