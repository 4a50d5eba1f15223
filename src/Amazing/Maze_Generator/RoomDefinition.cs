using System;
using Newtonsoft.Json;

namespace Amazing.Maze_Generator
{
	/// <summary>
	/// A named room of a maze cell. "Entrance" is where a run starts, facing Direction; reaching
	/// "Exit" ends the run cleared.
	/// </summary>
	[Serializable]
	public class RoomDefinition
	{
		public const string EntranceName = "Entrance";
		public const string ExitName = "Exit";

		[JsonProperty("name")]
		public string Name;
		/// <summary>
		/// The facing of the player who starts in this room.
		/// </summary>
		[JsonProperty("direction")]
		public Direction Direction;

		public RoomDefinition Clone()
		{
			return new RoomDefinition { Name = Name, Direction = Direction };
		}
	}
}
