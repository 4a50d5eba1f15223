/// <summary>
/// The debug console, for testers and players the server allows it to: it shows the game's log.
/// </summary>
public static class DebugCommands
{
	private static bool _consoleInitialized;

	/// <summary>
	/// Turns the console on (once): the log is written from then on.
	/// </summary>
	public static void InitializeDebugConsole()
	{
		if (_consoleInitialized)
		{
			return;
		}
		_consoleInitialized = true;
		Debug.EnableDebug = true;
		Debug.Log("Debug console enabled");
	}
}
