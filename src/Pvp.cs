/*
 * PvP data shapes exchanged as JSON; each JsonProperty maps a field to its camel-case key, such as
 * PointsOfWin to "points".
 */
using System.Collections.Generic;
using Newtonsoft.Json;


public class AttackData{
    [JsonProperty("opponentId")]
	public long OpponentId;
    [JsonProperty("attackTeam")]
	public TeamData AttackTeam;
}

public class PvpFighter : RankedPlayer {
    [JsonProperty("points")]
	public int PointsOfWin;
    [JsonProperty("team")]
	public List<PlayerMonster> Team;
}

public class FightData {
    [JsonProperty("seeds")]
	public int[] Seeds;
    [JsonProperty("attacker")]
	public PvpFighter Attacker;
    [JsonProperty("defender")]
	public PvpFighter Defender;
}
