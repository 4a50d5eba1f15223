/*
 * PvP sync payload: level, nickname and a team whose strength is derived from its monster list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
public class PvpSyncParams
{
	[JsonProperty("level")]
	public long Level;

	[JsonProperty("nickname")]
	public string Nickname;

	[JsonProperty("teamData")]
	public TeamData Data;
}
public class TeamData
{
	[JsonProperty("teamStrength")]
	public float TeamStrength;

	[JsonProperty("composition")]
	public List<PlayerMonster> Composition;

	/// <summary>
	/// TeamStrength is not updated when Composition changes, so call this afterwards.
	/// </summary>
	internal void ComputeTeamStrength()
	{
		TeamStrength = TeamData.ComputeTeamStrength(Composition);
	}

	public static float ComputeTeamStrength(List<PlayerMonster> monsters)
	{
		if (monsters == null)
		{
			return 0f;
		}
		float num = 0f;
		for (int i = 0; i < monsters.Count; i++)
		{
			PlayerMonster playerMonster = monsters[i];
			if (playerMonster != null)
			{
				num += playerMonster.UnitStrength;
			}
		}
		// Sum divided by nine, floored: 100+200+250 gives 61; null entries add nothing.
		return Mathf.Floor(num / 9f);
	}
}
