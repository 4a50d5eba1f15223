using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

/// <summary>
/// What a player's monster and a dungeon's monster share: which monster it is, its stars and how
/// its stars grow. The rest comes from its definition.
/// </summary>
[Serializable]
public class Monster
{
	[XmlAttribute("monsterId")]
	[JsonProperty("monsterId")]
	public string MonsterId;
	[XmlAttribute("stars")]
	[JsonProperty("stars")]
	public int Stars;
	[XmlAttribute("starGrowth")]
	[JsonProperty("starGrowth")]
	public MonsterStarGrowthModel StarGrowth = MonsterStarGrowthModel.HPAndDP;

	public Monster()
	{
	}

	/// <summary>
	/// An unknown id gives the glitch definition rather than null.
	/// </summary>
	[JsonIgnore]
	[XmlIgnore]
	public MonsterDefinition Definition
	{
		get { return MonsterDefinitionManager.Instance.GetMonster(MonsterId); }
	}

	/// <summary>
	/// The team cost of the monster at its stars.
	/// </summary>
	[JsonIgnore]
	[XmlIgnore]
	public int Power
	{
		get { return Definition.Power(Stars); }
	}

	/// <summary>
	/// Draws the star growth: DP with the config's StrongerStarProba, HP with its
	/// TougherStarProba, both evenly otherwise.
	/// </summary>
	public void RandomizeStarGrowth()
	{
		GlobalGameConfigModel config = GlobalGameConfigManager.Instance.GameConfig;
		float draw = UnityEngine.Random.Range(0f, 1f);
		if (draw < config.StrongerStarProba)
		{
			StarGrowth = MonsterStarGrowthModel.DP;
		}
		else if (draw < config.StrongerStarProba + config.TougherStarProba)
		{
			StarGrowth = MonsterStarGrowthModel.HP;
		}
		else
		{
			StarGrowth = MonsterStarGrowthModel.HPAndDP;
		}
	}
}
