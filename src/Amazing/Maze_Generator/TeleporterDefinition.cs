using System;
using Newtonsoft.Json;

namespace Amazing.Maze_Generator
{
	/// <summary>
	/// A teleporter in a maze cell: stepping on it takes the player to the cell (X, Y) of the floor
	/// Floor, keeping the facing.
	/// </summary>
	[Serializable]
	public class TeleporterDefinition
	{
		[JsonProperty("floor")]
		public int Floor;
		[JsonProperty("x")]
		public int X;
		[JsonProperty("y")]
		public int Y;

		public TeleporterDefinition Clone()
		{
			return new TeleporterDefinition { Floor = Floor, X = X, Y = Y };
		}
	}
}
