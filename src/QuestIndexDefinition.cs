/*
 * Index of dungeons read from the "dungeons" JSON key. It supports lookup by id or by list
 * position, and totals chests over a list of dungeons.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Quest definition (dungeon + boss)
/// </summary>
[System.Serializable]
public class QuestIndexDefinition
{
    [JsonProperty("dungeons")]
    public List<DungeonIndexDefinition> DungeonIndexes = new List<DungeonIndexDefinition>();
    

    /// <summary>
    /// Linear scan that returns the first entry with an equal Id, or null.
    /// </summary>
    public DungeonIndexDefinition FindDungeon(string id)
    {
        for (int i = 0; i < DungeonIndexes.Count; i++)
        {
            if (DungeonIndexes[i].Id == id)
            {
                return DungeonIndexes[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null when idx is at or past Count.
    /// </summary>
    public DungeonIndexDefinition FindDungeonByIndex(int idx)
    {
        if (idx >= DungeonIndexes.Count)
        {
            return null;
        }
        else
        {
            return DungeonIndexes[idx];
        }
        
    }

    /// <summary>
    /// Adds the ChestNb of the index entry for each dungeon's Id. Dungeons with no entry add
    /// nothing, and a repeated dungeon is counted again. For example, entries with 3 and 2 chests
    /// plus one unknown dungeon give 5.
    /// </summary>
    public int CountChestsByRange(List<DungeonDefinition> dungeons)
    {
        int numChests = 0;
        DungeonIndexDefinition dungeonIndexDef = null;
        for (int i = 0; i < dungeons.Count; i++)
        {
            dungeonIndexDef = FindDungeon(dungeons[i].Id);
            if (dungeonIndexDef != null)
            {
                numChests += dungeonIndexDef.ChestNb;
            }
        }

        return numChests;
    }

}

public class DungeonIndexDefinition
{
    [JsonProperty("chestNb")]
    public int ChestNb;

    [JsonProperty("stepNb")]
    public int StepNb;

    [JsonProperty("id")]
    public string Id = string.Empty;

    [JsonProperty("bossId")]
    public string BossId = string.Empty;
    
    [JsonProperty("chests")]
    public List<string> chests;

    [JsonProperty("doors")]
    public List<string> doors;
}
