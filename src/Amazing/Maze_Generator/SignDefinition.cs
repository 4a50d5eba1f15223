/*
 * Holds a sign's Direction and its display text, read from JSON; the text starts empty.
 */
using System;
using Newtonsoft.Json;

namespace Amazing.Maze_Generator
{	
	[Serializable]
	public class SignDefinition
	{
		[JsonProperty("direction")]
		public Direction Direction;
		[JsonProperty("text")]
		public string Text = string.Empty;
	}
	
}
