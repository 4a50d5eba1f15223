/*
 * JSON-mapped PvP view models: a player's board with score, ranks, league and two leaderboard
 * lists of ranked players, plus a record of one past fight.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
public class PvpHistoric
{
	[JsonProperty("nickname")]
	public string Nickname;

	[JsonProperty("level")]
	public int Level;

	[JsonProperty("pvpGameId")]
	public long PvpGameId;

	[JsonProperty("isAnAttack")]
	public bool IsAnAttack;

	[JsonProperty("dateOfFight")]
	public DateTime DateOfFight;

	[JsonProperty("win")]
	public bool Win;

	/// <summary>
	/// Signed change in score from this fight.
	/// </summary>
	[JsonProperty("deltaScore")]
	public long DeltaScore;

	[JsonProperty("opponentStrength")]
	public long OpponentStrength;
}
public class PvpBoard
{
	[JsonProperty("pvpStatusMessage")]
	public string PvpStatusMessage;

	[JsonProperty("score")]
	public long Score;

	[JsonProperty("globalRank")]
	public long GlobalRank;

	[JsonProperty("rankInLeague")]
	public long RankInLeague;

	[JsonProperty("leagueLevel")]
	public int LeagueLevel;

	[JsonProperty("topLeaderBoard")]
	public List<RankedPlayer> TopLeaderBoard;

	[JsonProperty("surroundingLeaderBoard")]
	public List<RankedPlayer> SurroundingLeaderBoard;

	/// <summary>
	/// This date and LastTimeReward stay DateTime.MinValue when the JSON omits their keys.
	/// </summary>
	[JsonProperty("nextGlobalTimeRewarding")]
	public DateTime NextGlobalTimeRewarding = DateTime.MinValue;

	[JsonProperty("lastTimeReward")]
	public DateTime LastTimeReward = DateTime.MinValue;

	/// <summary>
	/// Stays -1 when the JSON omits "pendingRewardLevel".
	/// </summary>
	[JsonProperty("pendingRewardLevel")]
	public int PendingRewardLevel = -1;
}
public class RankedPlayer
{
	[JsonProperty("playerId")]
	public long PlayerId;

	[JsonProperty("nickname")]
	public string Nickname;

	[JsonProperty("score")]
	public long Score;

	/// <summary>
	/// Lower-case field name, yet it maps to the same "leagueLevel" key as PvpBoard.LeagueLevel.
	/// </summary>
	[JsonProperty("leagueLevel")]
	public int leagueLevel;

	[JsonProperty("rank")]
	public long Rank;

	[JsonProperty("level")]
	public int Level;
}
