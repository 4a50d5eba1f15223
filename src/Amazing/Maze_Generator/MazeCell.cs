using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Amazing.Maze_Generator
{
	/// <summary>
	/// One square cell of a maze floor, 10 world units wide. In a maze file a cell entry names its
	/// position and what it holds; its walls come from the floor's "walls" grid. Each shared edge
	/// keeps its door once: the door toward y-1 is the cell's bottomDoor, the one toward x+1 its
	/// rightDoor. A door edge has no wall: the door blocks until it is opened.
	/// </summary>
	[Serializable]
	public class MazeCell
	{
		[JsonProperty("x")]
		public int X;
		[JsonProperty("y")]
		public int Y;
		[JsonProperty("room")]
		public RoomDefinition room;
		[JsonProperty("bottomDoor")]
		public DoorDefinition bottomDoor;
		[JsonProperty("rightDoor")]
		public DoorDefinition rightDoor;
		[JsonProperty("chest")]
		public ChestDefinition chest;
		[JsonProperty("teleporter")]
		public TeleporterDefinition teleporter;
		[JsonProperty("fight")]
		public FightDefinition fight;
		[JsonProperty("signs")]
		public List<SignDefinition> signs;

		/// <summary>
		/// Wall bits, 1 &lt;&lt; Direction: Up 1, Right 2, Bottom 4, Left 8.
		/// </summary>
		[JsonIgnore]
		public int Walls;
		/// <summary>
		/// Walked on in this run or a saved one.
		/// </summary>
		[JsonIgnore]
		public bool discovered;

		public MazeCell()
		{
		}

		public MazeCell(int x, int y)
		{
			X = x;
			Y = y;
		}

		public bool HasWall(Direction side)
		{
			return (Walls & (1 << (int)side)) != 0;
		}

		public void SetWall(Direction side, bool wall)
		{
			if (wall)
				Walls |= 1 << (int)side;
			else
				Walls &= ~(1 << (int)side);
		}
	}
}
