using System.Collections.Generic;

namespace Amazing.Maze_Generator
{
	/// <summary>
	/// A dungeon's maze as one run plays it, expanded from its CompactMazeRepresentation: the floors
	/// with their full cell grids and this run's door, chest and fight states.
	/// </summary>
	public class Maze
	{
		public List<MazeFloor> Floors = new List<MazeFloor>();
		public MazeEconomy Economy = new MazeEconomy();

		/// <summary>
		/// Monsters over all the fights of the maze; each gets its share of the economy.
		/// </summary>
		public int EnemyCount
		{
			get
			{
				int count = 0;
				foreach (MazeCell cell in AllCells())
				{
					if (cell.fight != null)
						count += cell.fight.Monsters.Count;
				}
				return count;
			}
		}

		public int FightCount
		{
			get
			{
				int count = 0;
				foreach (MazeCell cell in AllCells())
				{
					if (cell.fight != null)
						count++;
				}
				return count;
			}
		}

		public IEnumerable<MazeCell> AllCells()
		{
			foreach (MazeFloor floor in Floors)
			{
				for (int x = 0; x < floor.Width; x++)
				{
					for (int y = 0; y < floor.Height; y++)
						yield return floor.Cells[x][y];
				}
			}
		}

		public ChestDefinition FindChest(string name)
		{
			foreach (MazeCell cell in AllCells())
			{
				if (cell.chest != null && cell.chest.Name == name)
					return cell.chest;
			}
			return null;
		}

		public DoorDefinition FindDoor(string name)
		{
			foreach (MazeCell cell in AllCells())
			{
				if (cell.bottomDoor != null && cell.bottomDoor.Name == name)
					return cell.bottomDoor;
				if (cell.rightDoor != null && cell.rightDoor.Name == name)
					return cell.rightDoor;
			}
			return null;
		}

		/// <summary>
		/// The floor and cell of the first room of that name, or false when there is none.
		/// </summary>
		public bool FindRoom(string name, out MazeFloor floor, out MazeCell cell)
		{
			foreach (MazeFloor f in Floors)
			{
				for (int x = 0; x < f.Width; x++)
				{
					for (int y = 0; y < f.Height; y++)
					{
						MazeCell c = f.Cells[x][y];
						if (c.room != null && c.room.Name == name)
						{
							floor = f;
							cell = c;
							return true;
						}
					}
				}
			}
			floor = null;
			cell = null;
			return false;
		}
	}
}
