using System;
using Newtonsoft.Json;

namespace Amazing.Maze_Generator
{
	/// <summary>
	/// What one run of a dungeon yields, read from its maze file ("economy"). The fight values are
	/// totals over all the maze's fights: each enemy killed gets its share (total / number of
	/// enemies), scaled by the difficulty. Raids use the totals directly.
	/// </summary>
	[Serializable]
	public class MazeEconomy
	{
		[JsonProperty("fightsGold")]
		public float fightsGold;
		[JsonProperty("fightsXP")]
		public float fightsXP;
		/// <summary>
		/// Expected number of common mystery boxes dropped by the fights of one run.
		/// </summary>
		[JsonProperty("fightsCommonDrop")]
		public float fightsCommonDrop;
		/// <summary>
		/// Expected number of rare mystery boxes dropped by the fights of one run.
		/// </summary>
		[JsonProperty("fightsRareDrop")]
		public float fightsRareDrop;
		/// <summary>
		/// Expected number of event quest items dropped by the fights of one run.
		/// </summary>
		[JsonProperty("fightsQuestItemDrop")]
		public float fightsQuestItemDrop;
		/// <summary>
		/// Gold of one gold chest; 0 gives the share of one fight (fightsGold / number of fights).
		/// </summary>
		[JsonProperty("chestsGold")]
		public float chestsGold;
	}
}
