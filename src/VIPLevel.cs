/*
 * Json.NET binds each VIP level's point threshold, daily refills and fight-token cap, and each PvP
 * league's index, assetName-keyed bundle and gift; absent keys keep field defaults.
 */
using System;
using Newtonsoft.Json;

public class VIPLevel
{
	[JsonProperty("vipPointsRequired")]
	public long VIPPointsRequired;
	[JsonProperty("foodRefillPerDay")]
	public int FoodRefillPerDay;
	[JsonProperty("raidTicketsPerDay")]
	public int RaidTicketsPerDay;
    [JsonProperty("maxFightToken")]
    public int MaxFightToken = 5;
}
[Serializable]
public class PvPLeague
{
	[JsonProperty("leagueIndex")]
	public int LeagueIndex;
	[JsonProperty("assetName")]
	public string AssetBundle = "CourtyardBG";
	[JsonProperty("leagueGift")]
	public Gift LeagueGift;
}
