using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Amazing.Maze_Generator
{
	/// <summary>
	/// A fight placed in a maze cell: the monsters to beat and what the last kill drops. FightNode
	/// spawns it and marks it complete.
	/// </summary>
	[Serializable]
	public class FightDefinition
	{
		[JsonProperty("monsters")]
		public List<NPCMonster> Monsters = new List<NPCMonster>();
		/// <summary>
		/// Health dropped when the fight is won; 0 drops none.
		/// </summary>
		[JsonProperty("hpGain")]
		public int HpGain;
		/// <summary>
		/// Torches dropped when the fight is won; 0 drops none.
		/// </summary>
		[JsonProperty("torchGain")]
		public int TorchGain;
		/// <summary>
		/// Won during this run; not read from the maze file.
		/// </summary>
		[JsonIgnore]
		public bool Complete;
	}
}
