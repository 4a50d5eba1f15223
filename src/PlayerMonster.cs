/*
 * Describes a monster the player owns, identified by a uid, with XP, obtain date and ability
 * level. Level is not stored: each access recomputes it from Xp through the definition's curve,
 * and HP, DP, sell price and strength are derived from that. Monsters can be converted from
 * NPCMonster, or generated at random from the loaded definitions with a shared static Random.
 * CapValues clamps XP, ability level and stars to the limits of the definition and its ability.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class PlayerMonster : Monster
{
	[XmlAttribute("uid")]
	[JsonProperty("uid")]
	public int Id;
	[XmlAttribute("xp")]
	[JsonProperty("xp")]
	public int Xp;
	[XmlAttribute("obtained")]
	[JsonProperty("obtained")]
	public DateTime ObtainedDate;
	[XmlAttribute("abLvl")]
	[JsonProperty("abLvl")]
	public int AbilityLevel = 1;
	
	public PlayerMonster(string monsterId, int xp = 0, int abilityLevel = 1, int stars = 0, MonsterStarGrowthModel growthtype = MonsterStarGrowthModel.HPAndDP)
	{
		MonsterId = monsterId;
		Xp = xp;
		AbilityLevel = abilityLevel;
		Stars = stars;
		StarGrowth = growthtype;
    }

    public PlayerMonster(NPCMonster monster)
	{
		MonsterId = monster.MonsterId;
        // Uses the smallest XP for the NPC's level, so the player copy starts at the very
        // beginning of that level.
        Xp = Definition.XPForLevel(monster.Level);
		Stars = monster.Stars;
		StarGrowth = monster.StarGrowth;
	}
	
	public PlayerMonster()
	{
		Xp = 0;
    }

    /// <summary>
    /// Shared by all calls and not synchronized.
    /// </summary>
    private static System.Random random = new System.Random();
    public static PlayerMonster RandomPlayerMonster(int minLvl, string monsterId = null)
    {
        PlayerMonster monster = new PlayerMonster();

        if(monsterId == null)
        {
            List<string> monsterNameList = new List<string>();
            monsterNameList.AddRange(MonsterDefinitionManager.Instance.AllMonstersId);
            if (monsterNameList.Count != 0)
            {
                // Next's upper bound is exclusive, so any index in the list can be picked.
                monsterId = monsterNameList[random.Next(0, monsterNameList.Count)];
            }
        }

        monster.MonsterId = monsterId;
        // The level is drawn from minLvl to the definition's LvlMax. A null id when no definitions
        // are loaded goes to the glitch definition.
        monster.Xp = monster.Definition.XPForLevel(random.Next(minLvl, monster.Definition.LvlMax + 1));

        return monster;
    }

    /// <summary>
    /// A value of -1 means "use this monster's own". The result is the fraction of the way from the
    /// level's XP threshold to the next one, clamped to 0..1. Example: thresholds 4898 and 5103
    /// with xp 5000 give 102/205 ≈ 0.50.
    /// </summary>
    public float GetXpRatioInLevel(int xp = -1, int level = -1)
    {
        if(level == -1)
        {
            level = this.Level;
        }

        if(xp == -1)
        {
            xp = this.Xp;
        }

        int lowerLimit = Definition.XPForLevel(level);
        int upperLimit = Definition.XPForLevel(level + 1);

        xp -= lowerLimit;

        upperLimit -= lowerLimit;
        return Mathf.Clamp01((float)xp / (float)upperLimit);
    }
    
    [JsonIgnore]
    public int SellPrice
    {
        get
        {
            int basePrice;
            MonsterDefinition monsterDef = Definition;
            // A positive GoldGainOverride replaces the rarity-based price from the config table.
            if (monsterDef.GoldGainOverride <= 0)
            {
                basePrice = (int)IndexedFloatPair<string>.GetValueForIndex(GlobalGameConfigManager.Instance.GameConfig.SellRarityBasePrice, monsterDef.Rarity.ToString()); ;
            }
            else
            {
                basePrice = monsterDef.GoldGainOverride;
            }
            float bonus = IndexedFloatPair<int>.GetValueForIndex(GlobalGameConfigManager.Instance.GameConfig.SellStarBonus, Stars); ;
            // Base price times level times the star bonus, truncated by the int cast. Example: 100
            // * 10 * 1.5 = 1500.
            return (int)(basePrice * Level * bonus);
        }
    }
	
	[JsonIgnore]
	public int Level
	{
        get
		{
            var def = this.Definition;
            return def.LevelForXP(Xp);
		}
	}
	
	[JsonIgnore]
	public int Hp
	{
        get
        {
            var def = this.Definition;
            return def.HP(def.LevelForXP(Xp), Stars, StarGrowth);
        }
	}
	
	[JsonIgnore]
	public int Dp
	{
        get
        {
            var def = this.Definition;
            return def.DP(def.LevelForXP(Xp), Stars, StarGrowth);
        }
    }
    
    [JsonIgnore]
    public int UnitStrength
    {
        get
        {
			float score = 0f;
			MonsterDefinition monsterDef = this.Definition;

			if(monsterDef != null)
			{
				var level = monsterDef.LevelForXP(Xp);
				int hp = monsterDef.HP(level, Stars, StarGrowth);
				int dp = monsterDef.DP(level, Stars, StarGrowth);

				// Uses the raw AttackInitiative, not EnemyInitiative as NPCMonster does. The 0.001
				// scale and rounding are applied once, after the product.
				score = hp * dp * monsterDef.AttackInitiative;
			}
			return (int) Math.Round(score * 0.001f);
        }
	}

	/// <summary>
	/// Lowers Xp to XpMax, AbilityLevel to the ability's maxLevel when that ability is found, and
	/// Stars to the number of star tiers. It returns true if anything changed.
	/// </summary>
	public bool CapValues()
	{
		MonsterDefinition def = Definition;
		bool hasBeenCapped = false;
		if (def != null)
		{
			if(Xp > def.XpMax)
			{
				hasBeenCapped = true;
				Xp = def.XpMax; 
			}

			var ability = AbilityDefinitionsManager.Instance.GetAbility(def.Ability);
			if(ability != null && AbilityLevel > ability.maxLevel)
			{
				hasBeenCapped = true;
				AbilityLevel = ability.maxLevel;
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
