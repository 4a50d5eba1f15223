using System;

/// <summary>
/// The card a player offers to others as an ally: sent with the sync (ProgressionSyncParams).
/// </summary>
[Serializable]
public class AllyRegistration
{
	public string nickname;

	public long level;

	public PlayerMonster leaderMonster;
}
