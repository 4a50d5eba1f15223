namespace Amazing.Maze_Generator
{
	/// <summary>
	/// The four sides of a maze cell, clockwise from the top, as MazeScript.ViewDirection counts
	/// them (0 = up). Up is toward growing y, Right toward growing x. Read from the maze files
	/// (signs' and rooms' "direction").
	/// </summary>
	public enum Direction
	{
		Up,
		Right,
		Bottom,
		Left
	}
}
