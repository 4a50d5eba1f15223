/*
 * Holds the one shared registry of monster definitions, keyed by MonsterID. LoadContent starts an
 * asynchronous read of Monsters.json, and OnJSONLoaded fills the dictionary and DefaultTeam before
 * it signals completion, so lookups only find entries after that callback has run. GetMonster
 * returns a definition by id, or a shared "glitch" definition cloned from MushroomShadow for
 * unknown ids. The rest of the model (FinalEvolution, monster instances, random generation) goes
 * through this instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// The MonsterDefinitionManager Class, that lists all monster definitions loaded from a JSON file.
/// MonsterDefinitionManager is a singleton class.
/// </summary>
public class MonsterDefinitionManager : InitialLoadable
{		
	/// <summary>
	/// Team read from the same file's "defaultTeam"; it stays null until the JSON callback runs.
	/// </summary>
	public FakeMonsterTeam DefaultTeam;
    private Dictionary<string, MonsterDefinition> _monsters = new Dictionary<string, MonsterDefinition>();

    private MonsterDefinitionManager() { }

	#region Singleton Management, Loading and Parsing
	private static MonsterDefinitionManager _instance = new MonsterDefinitionManager();
	public static MonsterDefinitionManager Instance { get { return _instance; } }
		
	/// <summary>
	/// Static, so it is built once per process and kept across reloads of the definitions.
	/// </summary>
	private static MonsterDefinition _glitchedMonsterDefinition = null;

	public override void LoadContent()
	{
		base.LoadContent();
		FileManager.Instance.GetJSONObjectAsync<MonsterDefinitions>("Monsters.json", OnJSONLoaded, true);
	}
	
	/// <summary>
	/// Clears the dictionary before refilling it, so a second load replaces the old entries instead
	/// of merging with them.
	/// </summary>
	private void OnJSONLoaded(string fileName, MonsterDefinitions monsters)
	{
		_isLoaded = true;

		_monsters.Clear();
		
		// Index is 1-based in file order. A repeated MonsterID overwrites the earlier entry, but
		// the counter still moves on, so the indexes can have gaps.
		int index = 1;
		foreach(MonsterDefinition monster in monsters.Monsters)
		{
			monster.Index = index++;
			_monsters[monster.MonsterID] = monster;
		}

		_isLoaded = true;
		DefaultTeam = monsters.DefaultTeam;
		OnLoadingComplete();
	}
	#endregion
	#region Definition Accessors

	/// <summary>
	/// Returns null for an unknown id when HandleUnknown is false. Otherwise it returns the glitch
	/// fallback, which has Index -1 and no evolution or star requirements.
	/// </summary>
	public MonsterDefinition GetMonster(string monsterID, bool HandleUnknown = true)
	{
		MonsterDefinition def = null;
		_monsters.TryGetValue(monsterID, out def);
		if (def == null)
		{
			if(HandleUnknown)
			{
				if(_glitchedMonsterDefinition == null)
	            {
					// The fallback is built once from MushroomShadow and shared, so only the first
					// unknown id is tracked. If MushroomShadow itself is missing, no fallback
					// is built and null is returned.
					MonsterDefinition shadowDefinition = GetMonster("MushroomShadow", false);
					if (shadowDefinition == null)
						return null;
					_glitchedMonsterDefinition = shadowDefinition.Clone();
	                _glitchedMonsterDefinition.MonsterID = "glitch";
					_glitchedMonsterDefinition.XpMax = 20000;
					_glitchedMonsterDefinition.LvlMax = 200;
					_glitchedMonsterDefinition.Index = -1;
					_glitchedMonsterDefinition.EvolutionMonsterNeeded = null;
					_glitchedMonsterDefinition.EvolvedMonster = null;
					_glitchedMonsterDefinition.StarsMonsterNeeded = null;
					AnalyticsManager.Instance.TrackErrorEvent(GameAnalyticsSDK.GAErrorSeverity.Error, "UnknownMonster", monsterID + " not found");
				}
				def = _glitchedMonsterDefinition;
			}
		}
		return def;
	}
	

    /// <summary>
    /// Live views of the dictionary, so they reflect later reloads.
    /// </summary>
    public ICollection<MonsterDefinition> AllMonsters
    {
		get { return _monsters.Values; }
    }

    public ICollection<string> AllMonstersId
    {
        get { return _monsters.Keys; }
    }

    /// <summary>
    /// Linear scan that returns the first definition whose EvolvedMonster equals monsterID, or null
    /// if none does. When several match, dictionary enumeration order decides which one comes back.
    /// </summary>
    public MonsterDefinition IsEvolvedFrom(string monsterID)
    {
        MonsterDefinition definition = null;
        foreach (MonsterDefinition eachDefinition in AllMonsters)
        {
            if (eachDefinition.EvolvedMonster == monsterID)
            {
                definition = eachDefinition;
                break;
            }
        }
        return definition;
    }
	#endregion
}
