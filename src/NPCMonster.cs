/*
 * Describes a non-player monster, set by id, level, stars and star growth, with optional fixed HP,
 * DP and initiative read from JSON or XML attributes. Derived stats come from the
 * MonsterDefinition unless an override is non-zero. CapValues clamps level and stars to what the
 * definition allows. It can be built from a PlayerMonster and is used to build one.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

[Serializable]
public class NPCMonster : Monster
{
	[JsonProperty("level")]
	[XmlAttribute("level")]
	public int Level;
	/// <summary>
	/// Zero means "not overridden", so a stat of exactly 0 cannot be forced through these fields.
	/// </summary>
	[XmlAttribute("hp")]
	[JsonProperty("hp")]
	public int OverWriteHP = 0;
	[JsonProperty("dp")] 
	[XmlAttribute("dp")]
	public int OverWriteDP = 0;
	[XmlAttribute("initiative")]
	[JsonProperty("initiative")]
	public float OverWriteInitiative = 0;

	public NPCMonster()
	{		
	}
	
	public NPCMonster(string monsterID, int level = 1, int stars = 0, MonsterStarGrowthModel growthType = MonsterStarGrowthModel.HPAndDP)
	{
		MonsterId = monsterID;
		Level = level;
		Stars = stars;
		StarGrowth = growthType;
	}
	
	/// <summary>
	/// Copies the player's computed Level, which comes from its XP, not a stored value.
	/// </summary>
	public NPCMonster(PlayerMonster monster)
	{
		MonsterId = monster.MonsterId;
		Level = monster.Level;
		Stars = monster.Stars;
		StarGrowth = monster.StarGrowth;
	}
	
	internal NPCMonster Clone()
	{
		var result = new NPCMonster();
		result.MonsterId = MonsterId;
		result.Level = Level;
		result.OverWriteHP = OverWriteHP;
		result.OverWriteDP = OverWriteDP;
		result.OverWriteInitiative = OverWriteInitiative;
		return result;
	}
	
	[JsonIgnore]
	[XmlIgnore]
	public int Hp
	{
		get { return OverWriteHP != 0 ? OverWriteHP : Definition.HP(Level, Stars, StarGrowth); }
	}

	[JsonIgnore]
	[XmlIgnore]
	public int Dp
	{
		get { return OverWriteDP != 0 ? OverWriteDP : Definition.DP(Level, Stars, StarGrowth); }
    }
    
    [JsonIgnore]
	[XmlIgnore]
	public float Initiative
	{
		get {
            return OverWriteInitiative != 0 ? OverWriteInitiative : Definition.EnemyInitiative;
        }
	}	
    
    /// <summary>
    /// Hp times Dp times Initiative, scaled by 0.001 and rounded. Example: 200 * 50 * 1.75 = 17500
    /// gives 17.5, and Math.Round's default to-even rounding makes it 18. It returns 0 only when
    /// GetMonster gives null.
    /// </summary>
    [JsonIgnore]
	[XmlIgnore]
	public int EnnemyStrengthScore
	{
        get
        {
			float score = 0f;
			MonsterDefinition monsterDef = MonsterDefinitionManager.Instance.GetMonster(MonsterId);

			if(monsterDef != null)
			{
				score = Hp * Dp * Initiative * 0.001f;
			}
			return (int) Math.Round(score);
        }
	}

	/// <summary>
	/// Lowers Level to LvlMax and Stars to the number of star tiers (0 when there are none). It
	/// returns true if either value changed, and false without changes when there is no definition.
	/// </summary>
	public bool CapValues()
	{
		MonsterDefinition def = Definition;
		bool hasBeenCapped = false;
		if (def != null)
		{
			if(Level > def.LvlMax)
			{
				hasBeenCapped = true;
				Level = def.LvlMax; 
			}

			int maxTier = 0;
			if(def.StarsMonsterNeeded != null)
			{
				maxTier = def.StarsMonsterNeeded.Length;
			}

			if(Stars > maxTier)
			{
				this.Stars = maxTier;
				hasBeenCapped = true;
			}
		}
		return hasBeenCapped;
	}
}
