/*
 * Records a player's progress through one generated maze for saving: a per-floor bitset of
 * discovered cells, sets of opened door and chest names, loot flags and play counters.
 * CommitProgression rebuilds the bitsets from a live maze by first calling init, which allocates
 * them and stamps each floor's Index. SetCellVisited and IsCellVisited depend on that Index.
 * SyncWithIndex prunes names a dungeon index no longer lists. IsCompleted compares chest and loot
 * counts against a dungeon definition.
 */
using System;
using System.Collections.Generic;
using Amazing.Maze_Generator;
using ArmsDealer.Model;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class MazeProgression
{
  /// <summary>
  /// Number of cell flags packed into each uint word of a floor's bitset.
  /// </summary>
  [JsonIgnore]
  private const int usedBits = 32;
  [JsonProperty("cell")]
  public uint[][] VisitedCells;
  [JsonProperty("openedDoors")]
  public HashSet<string> OpenedDoors = new HashSet<string>();
  [JsonProperty("openedChests")]
  public HashSet<string> OpenedChests = new HashSet<string>();
  [JsonProperty("bonusLoot")]
  public bool BonusLoot;
  [JsonProperty("commonLoot")]
  public bool[] CommonLoot = new bool[2];
  [JsonProperty("rareLoot")]
  public bool[] RareLoot = new bool[2];
  [JsonProperty("cleared")]
  public bool Cleared;
  /// <summary>
  /// Without a JsonProperty attribute, Newtonsoft still serializes these public fields, using their
  /// field names as keys.
  /// </summary>
  public int plays;
  public int fails;
  [JsonProperty(("lastPlayed"))]
  public DateTime LastPlayed = DateTime.MinValue;
  [JsonProperty("seed")]
  public int Seed;
  public int xpToWin = -1;

  public MazeProgression()
  {
    // The integer overload of Range excludes its upper bound, so the seed falls in 0 to 99999.
    this.Seed = UnityEngine.Random.Range(0, 100000);
  }

  /// <summary>
  /// Replaces all stored cell bits with zeroed arrays, using a ceiling division to size each floor.
  /// For example, a 5 by 7 floor has 35 cells, and (35 - 1) / 32 + 1 gives 2 words.
  /// </summary>
  public void init(Amazing.Maze_Generator.Maze maze)
  {
    this.VisitedCells = new uint[maze.Floors.Count][];
    for (int floorIndex = 0; floorIndex < maze.Floors.Count; ++floorIndex)
    {
      MazeFloor floor = maze.Floors[floorIndex];
      floor.Index = floorIndex;
      int cellCount = floor.Width * floor.Height;
      int length = (cellCount - 1) / usedBits + 1;
      this.VisitedCells[floorIndex] = new uint[length];
    }
  }

  /// <summary>
  /// init runs first, so visited bits reflect only the cells currently marked discovered. Door and
  /// chest names are only ever added, so they accumulate across commits, and they are recorded only
  /// when cleared is true.
  /// </summary>
  public void CommitProgression(Amazing.Maze_Generator.Maze maze, bool cleared)
  {
    this.init(maze);
    for (int flooridx = 0; flooridx < maze.Floors.Count; ++flooridx)
    {
      MazeFloor floor = maze.Floors[flooridx];
      for (int y = 0; y < floor.Height; ++y)
      {
        for (int x = 0; x < floor.Width; ++x)
        {
          MazeCell cell = floor.Cells[x][y];
          if (cell.discovered)
            this.SetCellVisited(floor, x, y);
          if (cleared)
          {
            // Each cell contributes only its bottom and right doors.
            if (cell.bottomDoor != null && cell.bottomDoor.isOpen)
              this.OpenedDoors.Add(cell.bottomDoor.Name);
            if (cell.rightDoor != null && cell.rightDoor.isOpen)
              this.OpenedDoors.Add(cell.rightDoor.Name);
            if (cell.chest != null && cell.chest.isOpen)
              this.OpenedChests.Add(cell.chest.Name);
          }
        }
      }
    }
  }

  /// <summary>
  /// Cells are numbered row by row. On a floor 10 wide, cell x 3, y 4 becomes 43, which is word 1,
  /// bit 11. init must have run for this maze so that floor.Index and the arrays match, because
  /// there is no bounds check here.
  /// </summary>
  public void SetCellVisited(MazeFloor floor, int x, int y)
  {
    uint[] visitedCell = this.VisitedCells[floor.Index];
    int cellIndex = y * floor.Width + x;
    int index = cellIndex / usedBits;
    int bit = cellIndex % usedBits;
    visitedCell[index] |= 1U << bit;
  }

  public void SetDoorOpened(string name) => this.OpenedDoors.Add(name);

  public void SetChestOpened(string name) => this.OpenedChests.Add(name);

  /// <summary>
  /// Unlike SetCellVisited, this returns false instead of failing when there is no bitset, the
  /// floor index is past the array, or the word is missing. One such case is after SyncWithIndex
  /// clears VisitedCells.
  /// </summary>
  public bool IsCellVisited(MazeFloor floor, int x, int y)
  {
    if (this.VisitedCells == null || this.VisitedCells.Length <= floor.Index)
      return false;
    uint[] visitedCell = this.VisitedCells[floor.Index];
    int cellIndex = y * floor.Width + x;
    int index = cellIndex / usedBits;
    int bit = cellIndex % usedBits;
    return visitedCell.Length > index && (visitedCell[index] & (1U << bit)) != 0U;
  }

  public bool IsDoorOpened(string name) => this.OpenedDoors.Contains(name);

  public bool IsChestOpened(string name) => this.OpenedChests.Contains(name);

  public int CountRareLootObtained() => (this.RareLoot[0] ? 1 : 0) + (this.RareLoot[1] ? 1 : 0);

  public int CountCommonLootObtained() => (this.CommonLoot[0] ? 1 : 0) + (this.CommonLoot[1] ? 1 : 0);

  public int CountTotalLoot() => this.CountRareLootObtained() + this.CountCommonLootObtained();

  /// <summary>
  /// True while LastPlayed still holds its default of DateTime.MinValue.
  /// </summary>
  public bool IsNew() => this.LastPlayed == DateTime.MinValue;

  /// <summary>
  /// Requires exact equality, so a chest count above or below ChestNb fails. A dungeon without an
  /// index is never completed.
  /// </summary>
  public bool IsCompleted(DungeonDefinition dungeon)
  {
    bool allChestsOpened = dungeon.DungeonIndex != null && dungeon.DungeonIndex.ChestNb == this.OpenedChests.Count;
    bool allCommonLootObtained = dungeon.CountTotalLoots(true, false, false) == this.CountCommonLootObtained();
    bool allRareLootObtained = dungeon.CountTotalLoots(false, true, false) == this.CountRareLootObtained();
    return allChestsOpened && allCommonLootObtained && allRareLootObtained;
  }

  /// <summary>
  /// Names are collected before removal, because changing a HashSet while enumerating it throws.
  /// Unknown chests are only pruned. Any unknown door also wipes all cells, doors and chests for
  /// the dungeon. Nothing happens when the index lacks its door or chest lists.
  /// </summary>
  public void SyncWithIndex(DungeonIndexDefinition dungeonIndex)
  {
    if (dungeonIndex.doors == null || dungeonIndex.chests == null)
      return;
    List<string> unknownDoors = new List<string>();
    List<string> unknownChests = new List<string>();
    foreach (string openedDoor in this.OpenedDoors)
    {
      if (!dungeonIndex.doors.Contains(openedDoor))
        unknownDoors.Add(openedDoor);
    }
    foreach (string openedChest in this.OpenedChests)
    {
      if (!dungeonIndex.chests.Contains(openedChest))
        unknownChests.Add(openedChest);
    }
    foreach (string str in unknownDoors)
      this.OpenedDoors.Remove(str);
    foreach (string str in unknownChests)
      this.OpenedChests.Remove(str);
    if (unknownDoors.Count <= 0)
      return;
    Debug.LogWarning("Reset progression for dungeon : " + dungeonIndex.Id);
    this.VisitedCells = null;
    this.OpenedDoors = new HashSet<string>();
    this.OpenedChests = new HashSet<string>();
  }

  /// <summary>
  /// Reopens for play one randomly chosen opened chest whose content is a silver key, by removing
  /// its name. Nothing changes when no such chest is found.
  /// </summary>
  public void CloseARandomKeyChest(Amazing.Maze_Generator.Maze maze)
  {
    List<string> keyChests = new List<string>();
    foreach (string openedChest in this.OpenedChests)
    {
      ChestDefinition chest = maze.FindChest(openedChest);
      if (chest != null && chest.Content == ValuableType.SilverKey)
        keyChests.Add(openedChest);
    }
    if (keyChests.Count <= 0)
      return;
    int index = UnityEngine.Random.Range(0, keyChests.Count);
    this.OpenedChests.Remove(keyChests[index]);
  }
}
