/*
 * JSON-mapped outcome of one fight's validation: fight id, status code and both player ids.
 */
using Newtonsoft.Json;
public class FightValidationResult
{
	[JsonProperty("fightId")]
	public long FightId;

	[JsonProperty("status")]
	public int Status;

	[JsonProperty("attackerId")]
	public long AttackerId;

	[JsonProperty("defenderId")]
	public long DefenderId;

	/// <summary>
	/// Stores all four values as given, with no checks.
	/// </summary>
	public FightValidationResult(long id, int result, long attacker, long defender)
	{
		FightId = id;
		Status = result;
		AttackerId = attacker;
		DefenderId = defender;
	}
}
