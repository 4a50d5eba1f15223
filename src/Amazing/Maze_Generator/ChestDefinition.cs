using System;
using Newtonsoft.Json;

namespace Amazing.Maze_Generator
{
	/// <summary>
	/// A chest standing in a maze cell. Its name is kept in the saves (MazeProgression.OpenedChests)
	/// and listed in the quest index, so it must stay stable.
	/// </summary>
	[Serializable]
	public class ChestDefinition
	{
		[JsonProperty("name")]
		public string Name;
		/// <summary>
		/// Gold (the default), SilverKey, GoldKey, Cristal or SpecialItem.
		/// </summary>
		[JsonProperty("content")]
		public ValuableType Content = ValuableType.Gold;
		/// <summary>
		/// The special item of a SpecialItem chest ("HPBottle", "StarBox"...).
		/// </summary>
		[JsonProperty("item")]
		public string ItemId;
		/// <summary>
		/// Open in this run, or recorded open in the progression; not read from the maze file.
		/// </summary>
		[JsonIgnore]
		public bool isOpen;

		public ChestDefinition Clone()
		{
			return new ChestDefinition { Name = Name, Content = Content, ItemId = ItemId };
		}
	}
}
