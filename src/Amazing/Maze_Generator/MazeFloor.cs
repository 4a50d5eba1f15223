using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Amazing.Maze_Generator
{
	/// <summary>
	/// One floor of a maze: Width x Height cells, Cells[x][y]. y grows toward Direction.Up and x
	/// toward Direction.Right; cell (x, y) stands at world (10x, 0, 10y). In a maze file, "walls"
	/// holds one row of wall bits per y (row 0 first), one value per x (see MazeCell.Walls), and
	/// "cells" lists only the cells that hold something.
	/// </summary>
	[Serializable]
	public class MazeFloor
	{
		[JsonProperty("width")]
		public int Width;
		[JsonProperty("height")]
		public int Height;
		[JsonProperty("walls")]
		public int[][] WallRows;
		[JsonProperty("cells")]
		public List<MazeCell> CellEntries = new List<MazeCell>();

		/// <summary>
		/// The floor's position in Maze.Floors (set by MazeProgression.init too).
		/// </summary>
		[JsonIgnore]
		public int Index;
		[JsonIgnore]
		public MazeCell[][] Cells;
		/// <summary>
		/// Pillars, [Width+1, Height+1]: a corner where at least one wall or door ends.
		/// </summary>
		[JsonIgnore]
		public bool[,] Corners;

		public MazeCell GetCell(int x, int y)
		{
			if (Cells == null || x < 0 || y < 0 || x >= Width || y >= Height)
				return null;
			return Cells[x][y];
		}

		public MazeCell GetNeighbour(MazeCell cell, Direction side)
		{
			int dx, dy;
			Step(side, out dx, out dy);
			return GetCell(cell.X + dx, cell.Y + dy);
		}

		/// <summary>
		/// The door on that side of the cell, wherever it is kept.
		/// </summary>
		public DoorDefinition GetDoor(MazeCell cell, Direction side)
		{
			switch (side)
			{
				case Direction.Bottom:
					return cell.bottomDoor;
				case Direction.Right:
					return cell.rightDoor;
				case Direction.Up:
				{
					MazeCell up = GetNeighbour(cell, Direction.Up);
					return up != null ? up.bottomDoor : null;
				}
				default:
				{
					MazeCell left = GetNeighbour(cell, Direction.Left);
					return left != null ? left.rightDoor : null;
				}
			}
		}

		public static void Step(Direction side, out int dx, out int dy)
		{
			dx = 0;
			dy = 0;
			switch (side)
			{
				case Direction.Up: dy = 1; break;
				case Direction.Right: dx = 1; break;
				case Direction.Bottom: dy = -1; break;
				default: dx = -1; break;
			}
		}

		public static Direction Opposite(Direction side)
		{
			return (Direction)(((int)side + 2) % 4);
		}

		/// <summary>
		/// A run's own copy of the floor: the full grid from the file's walls and cell entries, with
		/// the outline walled, each wall on both of its sides, and fresh door, chest and fight
		/// states.
		/// </summary>
		public MazeFloor Expand(int index)
		{
			MazeFloor floor = new MazeFloor();
			floor.Width = Width;
			floor.Height = Height;
			floor.Index = index;
			floor.Cells = new MazeCell[Width][];
			for (int x = 0; x < Width; x++)
			{
				floor.Cells[x] = new MazeCell[Height];
				for (int y = 0; y < Height; y++)
				{
					MazeCell cell = new MazeCell(x, y);
					if (WallRows != null && y < WallRows.Length && WallRows[y] != null && x < WallRows[y].Length)
						cell.Walls = WallRows[y][x] & 15;
					floor.Cells[x][y] = cell;
				}
			}

			foreach (MazeCell entry in CellEntries)
			{
				MazeCell cell = floor.GetCell(entry.X, entry.Y);
				if (cell == null)
					continue;
				if (entry.room != null) cell.room = entry.room.Clone();
				if (entry.bottomDoor != null) cell.bottomDoor = entry.bottomDoor.Clone();
				if (entry.rightDoor != null) cell.rightDoor = entry.rightDoor.Clone();
				if (entry.chest != null) cell.chest = entry.chest.Clone();
				if (entry.teleporter != null) cell.teleporter = entry.teleporter.Clone();
				if (entry.fight != null)
				{
					cell.fight = new FightDefinition();
					cell.fight.Monsters = new List<NPCMonster>(entry.fight.Monsters);
					cell.fight.HpGain = entry.fight.HpGain;
					cell.fight.TorchGain = entry.fight.TorchGain;
				}
				if (entry.signs != null)
				{
					cell.signs = new List<SignDefinition>();
					foreach (SignDefinition sign in entry.signs)
						cell.signs.Add(new SignDefinition { Direction = sign.Direction, Text = sign.Text });
				}
			}

			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					MazeCell cell = floor.Cells[x][y];
					for (int side = 0; side < 4; side++)
					{
						Direction dir = (Direction)side;
						MazeCell other = floor.GetNeighbour(cell, dir);
						if (other == null)
						{
							cell.SetWall(dir, true);
						}
						else if (cell.HasWall(dir))
						{
							other.SetWall(Opposite(dir), true);
						}
					}
				}
			}
			// A door opens its edge: the wall bits there are dropped.
			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					MazeCell cell = floor.Cells[x][y];
					if (cell.bottomDoor != null)
					{
						MazeCell other = floor.GetNeighbour(cell, Direction.Bottom);
						if (other != null)
						{
							cell.SetWall(Direction.Bottom, false);
							other.SetWall(Direction.Up, false);
						}
					}
					if (cell.rightDoor != null)
					{
						MazeCell other = floor.GetNeighbour(cell, Direction.Right);
						if (other != null)
						{
							cell.SetWall(Direction.Right, false);
							other.SetWall(Direction.Left, false);
						}
					}
				}
			}

			floor.Corners = new bool[Width + 1, Height + 1];
			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					MazeCell cell = floor.Cells[x][y];
					// Corner (x, y) is the cell's Bottom-Left corner, (x+1, y+1) its Up-Right one.
					if (cell.HasWall(Direction.Bottom) || cell.bottomDoor != null)
					{
						floor.Corners[x, y] = true;
						floor.Corners[x + 1, y] = true;
					}
					if (cell.HasWall(Direction.Up))
					{
						floor.Corners[x, y + 1] = true;
						floor.Corners[x + 1, y + 1] = true;
					}
					if (cell.HasWall(Direction.Left))
					{
						floor.Corners[x, y] = true;
						floor.Corners[x, y + 1] = true;
					}
					if (cell.HasWall(Direction.Right) || cell.rightDoor != null)
					{
						floor.Corners[x + 1, y] = true;
						floor.Corners[x + 1, y + 1] = true;
					}
				}
			}
			return floor;
		}
	}
}
