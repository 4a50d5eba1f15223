using System;
using System.ComponentModel;
using Amazing.Maze_Generator;
using Newtonsoft.Json;

/// <summary>
/// One dungeon of a campaign, read from the content (CampaignDefinition.Dungeons). Its maze and its
/// index entry are attached at run time.
/// </summary>
[Serializable]
public class DungeonDefinition
{
	[JsonProperty("id")]
	public string Id;
	[JsonProperty("caption")]
	[DefaultValue(null)]
	public string Caption;
	/// <summary>
	/// The background art set; with ColumnsType it names the thumbnail "BG/&lt;BGAssets&gt;_&lt;ColumnsType&gt;.jpg".
	/// </summary>
	[JsonProperty("bgAssets")]
	public string BGAssets;
	[JsonProperty("columnsType")]
	public int ColumnsType;
	/// <summary>
	/// The dungeon's skill, an ability id, or null when it has none.
	/// </summary>
	[JsonProperty("ability")]
	[DefaultValue(null)]
	public string Ability;
	/// <summary>
	/// Energy cost at the normal difficulty.
	/// </summary>
	[JsonProperty("energy")]
	public int Energy;
	[JsonProperty("commonLoot")]
	public NPCMonster[] CommonLoot = new NPCMonster[0];
	[JsonProperty("rareLoot")]
	public NPCMonster[] RareLoot = new NPCMonster[0];
	/// <summary>
	/// Given once, the first time every common and rare loot of the dungeon has been found.
	/// </summary>
	[JsonProperty("bonusLoot")]
	[DefaultValue(null)]
	public NPCMonster BonusLoot;
	/// <summary>
	/// Optional bonus loot per difficulty (index 0 is the normal one); a difficulty past its end
	/// gets BonusLoot.
	/// </summary>
	[JsonProperty("bonusLoots")]
	[DefaultValue(null)]
	public NPCMonster[] BonusLootPerDifficulty;

	/// <summary>
	/// Set by CampaignsDefinitionManager when the dungeon's file is loaded.
	/// </summary>
	[JsonIgnore]
	public CompactMazeRepresentation theMaze;

	/// <summary>
	/// Set from the quest index when the campaigns are loaded (never null after that).
	/// </summary>
	[JsonIgnore]
	public DungeonIndexDefinition DungeonIndex;

	public DungeonDefinition()
	{
	}

	/// <summary>
	/// The energy cost scaled by the food multiplier of the difficulty that applies (events always
	/// use the first one), rounded up.
	/// </summary>
	[JsonIgnore]
	public int EnergyForCurrentDifficulty
	{
		get
		{
			Difficulty difficulty = GlobalGameConfigManager.Instance.ApplicableDifficulty;
			return (int)Math.Ceiling(Energy * difficulty.foodMul);
		}
	}

	/// <summary>
	/// -1 takes the difficulty that applies now: the player's selected one, or the first for an
	/// event.
	/// </summary>
	public NPCMonster GetBonusLoot(int difficulty = -1)
	{
		if (difficulty == -1)
		{
			difficulty = CampaignsDefinitionManager.Instance.CurrentCampaign is EventDefinition
				? 0
				: ProgressionManager.Instance.PlayerData.SelectedDifficulty;
		}

		if (BonusLootPerDifficulty != null && difficulty >= 0 && difficulty < BonusLootPerDifficulty.Length
			&& BonusLootPerDifficulty[difficulty] != null)
		{
			return BonusLootPerDifficulty[difficulty];
		}

		return BonusLoot;
	}

	/// <summary>
	/// True when the monster is among the common or rare loot, or is the bonus loot of that
	/// difficulty; isBonus tells the last case apart.
	/// </summary>
	public bool HasMonsterInLoot(string monsterId, out bool isBonus, int difficulty)
	{
		isBonus = false;

		foreach (NPCMonster loot in CommonLoot)
		{
			if (loot != null && loot.MonsterId == monsterId)
			{
				return true;
			}
		}

		foreach (NPCMonster loot in RareLoot)
		{
			if (loot != null && loot.MonsterId == monsterId)
			{
				return true;
			}
		}

		NPCMonster bonus = GetBonusLoot(difficulty);
		if (bonus != null && bonus.MonsterId == monsterId)
		{
			isBonus = true;
			return true;
		}

		return false;
	}

	/// <summary>
	/// Counts the loot slots of the kinds asked for; the bonus loot counts one when there is one.
	/// </summary>
	public int CountTotalLoots(bool includeCommon, bool includeRare, bool includeBonus)
	{
		int total = 0;

		if (includeCommon)
		{
			total += CommonLoot.Length;
		}

		if (includeRare)
		{
			total += RareLoot.Length;
		}

		if (includeBonus && (BonusLoot != null || BonusLootPerDifficulty != null))
		{
			total += 1;
		}

		return total;
	}
}
