using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;


/// <summary>
/// Team definition.
/// A team is composed of five monsters.
/// The first one is the leader.
/// </summary>
[System.Serializable]
public class TeamDefinition
{
    /// <summary>
    /// Slots hold monster ids. -1 marks an empty slot, and AllyMonsterGenericID (-2) is a generic
    /// ally id.
    /// </summary>
    [JsonProperty("monsters")]
    public List<int> Monsters = new List<int>(5);

    [JsonIgnore]
    public static int LeaderIdx { get { return 0; } }

    [JsonIgnore]
    public int LeaderMonster {
        get { return Monsters[LeaderIdx]; }}

    /// <summary>
    /// The last of five slots; FriendMonster throws if the list is shorter than five.
    /// </summary>
    [JsonIgnore]
    public static int FriendIdx { get { return 4; } }

    [JsonIgnore]
    public int FriendMonster {
        get {return Monsters[FriendIdx];}}

    [JsonIgnore]
    public static int AllyMonsterGenericID { get { return -2; } }

    /// <summary>
    /// Is the same as the given team?
    /// </summary>
    public bool Same(TeamDefinition other)
    {
        // Only the first four slots are compared, so teams that differ only in the friend slot
        // count as the same. Both lists need at least four entries.
        for (int i = 0; i < 4; i++)
        {
            if (Monsters[i] != other.Monsters[i])
            {
                return false;
            }
        }

        return true;
    }

    public List<PlayerMonster> GetMonstersTeam()
    {
        List<PlayerMonster> MonstersTeam = new List<PlayerMonster>();
        // Trims extra entries to five in place, which changes the stored team.
        if(Monsters.Count > 5)
        {
            Monsters = Monsters.GetRange(0, 5);
        }
        for (int i = 0; i < Monsters.Count; i++)
        {
            // Empty slots stay as null, so the result keeps slot positions aligned with Monsters.
            if (Monsters[i] != -1)
                MonstersTeam.Add(ProgressionManager.Instance.PlayerData.GetMonsterById(Monsters[i]));
            else
                MonstersTeam.Add(null);
        }

        return MonstersTeam;
    }
    
    /// <summary>
    /// Total power of the monsters in the team.
    /// </summary>
    [JsonIgnore]
    public int Cost {
        get
        {
            // Null slots add nothing. Each read rebuilds the list, so it also trims Monsters.
            List<PlayerMonster> listMonsters = GetMonstersTeam();
            
            int totalCost = 0;
            for (int i = 0; i < listMonsters.Count; i ++)
            {
                if (listMonsters[i] != null)
                    totalCost += listMonsters[i].Power;
            }

            return totalCost;
        }
    }

    /// <summary>
    /// Check if every monster of the team is here
    /// </summary>
    public bool IsComplete()
    {
        // The friend slot is ignored, so a team with an empty fifth slot still counts as complete.
        for (int i = 0; i < 4; i++)
        {
            if(Monsters[i] == -1)
            {
                return false;
            }
        }

        return true;
    }

    public void Reinit() {
        // Five empty slots, restoring the leader and friend positions.
        Monsters = new List<int> { -1, -1, -1, -1, -1 };
    }
}
