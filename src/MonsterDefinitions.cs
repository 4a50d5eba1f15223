/*
 * Defines the data model read from Monsters.json: a default team and a list of MonsterDefinition
 * entries. Each entry also computes game values from its base stats and the
 * GlobalGameConfigManager settings. Level and XP are mapped onto each other through a power curve
 * whose exponent depends on Growth. HP and DP are interpolated linearly between min and max by
 * level, then scaled by a per-star factor that depends on the star growth model. MonsterAnimation
 * holds display tuning values with code defaults used when the JSON omits them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Newtonsoft.Json;

[System.Serializable]
public class MonsterDefinitions
{
	[JsonProperty("defaultTeam")]
	public FakeMonsterTeam DefaultTeam;
	[JsonProperty("monsters")]
	public List<MonsterDefinition> Monsters = new List<MonsterDefinition>();
}

[System.Serializable]
public class MonsterDefinition
{		
	[JsonProperty("monsterID")]
	public string MonsterID;	
	[JsonProperty("lvlMax")]
	public int LvlMax;
	[JsonProperty("xpMax")]
	public int XpMax;	
	[JsonProperty("dpMin")]
	public int DpMin;
	[JsonProperty("dpMax")]
	public int DpMax;
	[JsonProperty("hpMin")]
	public int HpMin;
	[JsonProperty("hpMax")]
	public int HpMax;
	[JsonProperty("attackInitiative")]
	public float AttackInitiative;
	
	
	//monster Power settings
	[JsonProperty("abilityCooldown")]
	public int abilityCooldown = 10;
	
	//display settings
	[JsonProperty("animation")]
	public MonsterAnimation Animation = new MonsterAnimation();	
	[JsonProperty("growth")]
	public MonsterGrowthModel Growth;
	[JsonProperty("element")]
	public MonsterElement Element;
	[JsonProperty("rarity")]
	public MonsterRarity Rarity;
	[JsonProperty("cost")]
	public int Cost = 10;
	
	//monster power definition
	[JsonProperty("ability")]
	public string Ability;
	[JsonProperty("leaderAbility")]
	public string LeaderAbility;
	[JsonProperty("needs")]
	public string[] EvolutionMonsterNeeded;
	[JsonProperty("evolvedMonster")]
	public string EvolvedMonster = string.Empty;
	[JsonProperty("deathSound")]
	[DefaultValue(null)]
	public string DeathSound = null;
	[JsonProperty("XPGainOverride")]
	[DefaultValue(0)]
	public int XPGainOverride = 0;
	[JsonProperty("XPGainRatioOverride")]
	[DefaultValue(0f)]
	public float XPGainRatioOverride = 0f;	
	[JsonProperty("goldGainOverride")]
	[DefaultValue(0)]
	public int GoldGainOverride = 0;	
	/// <summary>
	/// One inner array per star tier. Its length is the highest star count that CapValues allows.
	/// </summary>
	[JsonProperty("starNeeds")]
	public string[][] StarsMonsterNeeded = null;
	
	/// <summary>
	/// Takes a third of AttackInitiative and rounds it up to the next 0.25 step, with a minimum of
	/// 1. Example: 5 gives 5/3 = 1.667, then 1.667/0.25 = 6.67 rounded up to 7, so 1.75. An
	/// initiative of 2 gives 0.75, which is raised to 1.
	/// </summary>
	[JsonIgnore]
    public float EnemyInitiative
    {
        get
        {
            float value = (float)Math.Ceiling(AttackInitiative / 3f / 0.25f) * 0.25f;
            if(value < 1f)
            {
                value = 1f;
            }
            
            return value;
        }
    }

    [JsonIgnore]
    public float AbilityTransmissionRatio
    {
        get
        {
            IndexedFloatPair<string>[] transferRatios = GlobalGameConfigManager.Instance.GameConfig.FusionAbilityTransfer;

            // With no transfer table configured, every rarity uses 0.3.
            if(transferRatios == null)
            {
                return 0.3f;
            }

            return IndexedFloatPair<string>.GetValueForIndex(transferRatios, Rarity.ToString());

        }

    }
    

    [JsonIgnore]
    public int Index = 0;

    [JsonIgnore]
    public MonsterDefinition FinalEvolution
    {
        get
        {
            // Follows the EvolvedMonster chain through the manager until it reaches an entry with
            // no evolution, or one that names itself. An unknown id resolves to the glitch
            // definition, whose null EvolvedMonster ends the recursion there.
            if(string.IsNullOrEmpty(EvolvedMonster) || EvolvedMonster == this.MonsterID)
            {
                return this;
            }
            else
            {
                return MonsterDefinitionManager.Instance.GetMonster(EvolvedMonster).FinalEvolution;
            }
            
        }
    }

    [JsonIgnore]
    public MonsterType Type
    {
        get
        {
            // Only monsters without an Ability count as materials, and the id substring picks the
            // kind. "Golden" is checked first, so an id containing both words is a SellMaterial.
            if (Ability == null)
            {
                if (MonsterID.Contains("Golden")) return MonsterType.SellMaterial;
                if (MonsterID.Contains("Daruma")) return MonsterType.FusionMaterial;
				return MonsterType.EvoMaterial;
            }
            else return MonsterType.Regular;
        }
	}
	
	/// <summary>
	/// A growth model other than the three listed keeps the exponent at 1, which makes the curve
	/// linear.
	/// </summary>
	public int LevelForXP(int xp)
	{		
		float growthExponent = 1f;
		switch(Growth)
		{
		case MonsterGrowthModel.Fast:
			growthExponent = GlobalGameConfigManager.Instance.GameConfig.XPGrowthRatioFast; break;
		case MonsterGrowthModel.Slow:
			growthExponent = GlobalGameConfigManager.Instance.GameConfig.XPGrowthRatioSlow; break;
		case MonsterGrowthModel.Normal:
			growthExponent = GlobalGameConfigManager.Instance.GameConfig.XPGrowthRatioNormal; break;
		}	
		
		// xp/XpMax is raised to the growth exponent, then spread over levels 1..LvlMax and
		// floored. Example: XpMax 10000, LvlMax 50, exponent 1, xp 5000 gives 1 + floor(0.5*49) =
		// 25. xp 0 gives level 1 and xp XpMax gives LvlMax.
		float ratioInCurve = (float) Math.Pow((float) xp /(float) XpMax,growthExponent);//ratio en 0 et 1 sur le niveau
		
		return 1 + (int) Math.Floor(ratioInCurve * (this.LvlMax - 1));
	}
	
	/// <summary>
	/// Inverse of LevelForXP: it uses exponent 1/growth and rounds up, giving the smallest xp that
	/// reaches the level. Example: level 25 with XpMax 10000 and LvlMax 50 gives ceil(24/49*10000)
	/// = 4898, and LevelForXP(4898) returns 25 again.
	/// </summary>
	public int XPForLevel(int level)
	{
		float ratioOnLevelSlice = (float)(level - 1) / (float)(this.LvlMax - 1);
		
		float growthExponent = 1f;	
		switch(Growth)
		{
			case MonsterGrowthModel.Fast:
				growthExponent = GlobalGameConfigManager.Instance.GameConfig.XPGrowthRatioFast; break;
			case MonsterGrowthModel.Slow:
				growthExponent = GlobalGameConfigManager.Instance.GameConfig.XPGrowthRatioSlow; break;
			case MonsterGrowthModel.Normal:
				growthExponent = GlobalGameConfigManager.Instance.GameConfig.XPGrowthRatioNormal; break;
		}
		
		float ratioInCurve = (float) Math.Pow(ratioOnLevelSlice, 1f / growthExponent);
		return (int) Math.Ceiling(ratioInCurve * this.XpMax);
	}
	
	/// <summary>
	/// With the HP model, HP takes StarHighBoost per star and DP takes
	/// StarPowerBoost/StarHighBoost. With HPAndDP, each takes the square root of StarPowerBoost. At
	/// one star, the HP and DP factors multiply to StarPowerBoost in both cases. Any other model
	/// leaves the factor at 1.
	/// </summary>
	public int HP(int level, int stars, MonsterStarGrowthModel starGrowth)
	{
		double hpRatioBoost = 1f;

	    if (starGrowth == MonsterStarGrowthModel.HP)
        {
			hpRatioBoost = GlobalGameConfigManager.Instance.GameConfig.StarHighBoost;
        }
		else if (starGrowth == MonsterStarGrowthModel.DP)
        {
			hpRatioBoost = GlobalGameConfigManager.Instance.GameConfig.StarPowerBoost / GlobalGameConfigManager.Instance.GameConfig.StarHighBoost;
        }        
		else if (starGrowth == MonsterStarGrowthModel.HPAndDP)
        {
			hpRatioBoost = Math.Sqrt(GlobalGameConfigManager.Instance.GameConfig.StarPowerBoost);
		}

		return (int)Math.Round(InterpolateValueByLevel(level, this.HpMin, this.HpMax) * (float)LinearStarGrowth(hpRatioBoost, stars));
	}

	
	/// <summary>
	/// Mirror of HP with the roles swapped. The DP model gives DP the high boost and gives HP the
	/// remainder.
	/// </summary>
	public int DP(int level, int stars, MonsterStarGrowthModel starGrowth)
	{
	    double bonusTakenByDP = 1f;
        if (starGrowth == MonsterStarGrowthModel.HP)
        {
			bonusTakenByDP = GlobalGameConfigManager.Instance.GameConfig.StarPowerBoost / GlobalGameConfigManager.Instance.GameConfig.StarHighBoost;
        }
        else if (starGrowth == MonsterStarGrowthModel.DP)
        {
			bonusTakenByDP = GlobalGameConfigManager.Instance.GameConfig.StarHighBoost;
        }
        else if (starGrowth == MonsterStarGrowthModel.HPAndDP)
        {
			bonusTakenByDP = Math.Sqrt(GlobalGameConfigManager.Instance.GameConfig.StarPowerBoost);
		}

		return (int)Math.Round(InterpolateValueByLevel(level, DpMin, DpMax) * (float)LinearStarGrowth(bonusTakenByDP, stars));
	}

	/// <summary>
	/// The boost adds up linearly per star instead of compounding. Example: boost 1.2 at 3 stars
	/// gives 1 + 0.2*3 = 1.6.
	/// </summary>
	public double LinearStarGrowth(double powerBoost, int stars)
	{
		return 1 + (powerBoost - 1) * stars;
	}

  	/// <summary>
  	/// Scales Cost by the same linear star factor, using the full StarPowerBoost, and rounds to the
  	/// nearest integer.
  	/// </summary>
  	public int Power(int stars)
  	{
		  return (int)Math.Round(Cost * (float)LinearStarGrowth(GlobalGameConfigManager.Instance.GameConfig.StarPowerBoost, stars));
    }

  	/// <summary>
  	/// Level 1 yields min and level LvlMax yields max, with the result floored in between. Example:
  	/// min 100, max 200, level 25 of 50 gives 100 + floor(24/49*100) = 148.
  	/// </summary>
  	public int InterpolateValueByLevel(int level, int min, int max)
	{
		float ratioOnLevelSlice = (float)(level - 1) / (float)(this.LvlMax - 1);
		return min + (int)Math.Floor(ratioOnLevelSlice * (max - min));
	}
	
	/// <summary>
	/// Shallow copy: the needs arrays, StarsMonsterNeeded and the Animation object stay shared with
	/// the source, so changes made inside them show in both copies.
	/// </summary>
	public MonsterDefinition Clone()
	{
		return (MonsterDefinition) this.MemberwiseClone();
	}
}

[System.Serializable]
public class MonsterAnimation
{	
	[JsonProperty("offsetX")]
	public float OffsetX = 0;
	[JsonProperty("offsetY")]
	public float OffsetY = 0;
	
	[JsonProperty("floatX")]
	public float FloatX = 0;
	[JsonProperty("floatY")]
	public float FloatY = 0;
	[JsonProperty("scale")]
	public float Scale = 0.8f;
	[JsonProperty("breatheX")]
	public float BreatheX = 0.05f;
	[JsonProperty("breatheY")]
	public float BreatheY = 0.05f;
	[JsonProperty("breatheSpeed")]
	public float BreatheSpeed = 1f;
	[JsonProperty("breathePhase")]
	public float BreathePhase = 1.5f;	
	
	[JsonProperty("floatXSpeed")]
	public float FloatXSpeed = 1f;
	[JsonProperty("floatYSpeed")]
	public float FloatYSpeed = 1f;
	
	[JsonProperty("shadowSize")]
	public float ShadowSize = 1;
	
	[JsonProperty("bouncyness")]
	public float Bouncyness = 1;
	[JsonProperty("jumpyness")]
	public float Jumpyness = 1;
}
