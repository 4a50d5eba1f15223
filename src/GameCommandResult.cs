using System;

/// <summary>
/// The envelope of every command answer from the game's backend: the command's own answer in
/// response, plus the server's view of the client clock and the player's channel.
/// </summary>
public class GameCommandResult<T>
{
	public T response;

	/// <summary>
	/// False when the server rejects the client clock. Defaults to true when the answer leaves it
	/// unset.
	/// </summary>
	public bool validTime = true;

	public DateTime serverTime;

	/// <summary>
	/// 0 for a normal player; any other value isolates the player (see PlayerProgressionModel.Isolated).
	/// </summary>
	public int channel;
}
