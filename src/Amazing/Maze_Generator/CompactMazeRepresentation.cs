using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Amazing.Maze_Generator
{
	/// <summary>
	/// A dungeon's maze as the content stores it, one file a dungeon
	/// ("Campaigns/&lt;path&gt;/&lt;id&gt;.json", "Events/&lt;path&gt;/&lt;id&gt;.json", "Tutorial/tutoDungeon.json"):
	/// its economy and its floors, each a wall grid and the list of the cells that hold something.
	/// It is kept as loaded; each run plays an expanded copy (Expand).
	/// </summary>
	[Serializable]
	public class CompactMazeRepresentation
	{
		[JsonProperty("economy")]
		public MazeEconomy Economy = new MazeEconomy();
		[JsonProperty("floors")]
		public List<MazeFloor> Floors = new List<MazeFloor>();

		public Maze Expand()
		{
			Maze maze = new Maze();
			maze.Economy = Economy ?? new MazeEconomy();
			for (int i = 0; i < Floors.Count; i++)
				maze.Floors.Add(Floors[i].Expand(i));
			return maze;
		}
	}
}
