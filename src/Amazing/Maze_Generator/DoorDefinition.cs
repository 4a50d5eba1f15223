using System;
using Newtonsoft.Json;

namespace Amazing.Maze_Generator
{
	/// <summary>
	/// A door on one side of a maze cell (MazeCell.bottomDoor or rightDoor). Its name is kept in the
	/// saves (MazeProgression.OpenedDoors) and listed in the quest index, so it must stay stable.
	/// </summary>
	[Serializable]
	public class DoorDefinition
	{
		[JsonProperty("name")]
		public string Name;
		/// <summary>
		/// A golden door takes a saved gold key; the others take a silver key found in the run.
		/// </summary>
		[JsonProperty("golden")]
		public bool Golden;
		/// <summary>
		/// Open in this run, or recorded open in the progression; not read from the maze file.
		/// </summary>
		[JsonIgnore]
		public bool isOpen;

		public DoorDefinition Clone()
		{
			return new DoorDefinition { Name = Name, Golden = Golden };
		}
	}
}
