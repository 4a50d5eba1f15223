/*
 * Pairs a fight id with its fight data for JSON exchange.
 */
using Newtonsoft.Json;
public class FightToValidate
{
	[JsonProperty("fightId")]
	public long FightId;

	[JsonProperty("fightData")]
	public FightData Data;
}
