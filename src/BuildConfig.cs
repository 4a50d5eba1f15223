using System.Collections.Generic;

/// <summary>
/// What this build is set up with: the Adjust token of each event the game tracks (by the names
/// AnalyticsManager.LogAdjust takes).
/// </summary>
public static class BuildConfig
{
	public static readonly Dictionary<string, string> AdjustEvents = new Dictionary<string, string>
	{
		{ "StartGame", "YOUR_ADJUST_STARTGAME_TOKEN" },
		{ "InstallGameContentSuccess", "YOUR_ADJUST_INSTALLCONTENT_TOKEN" },
		{ "TutorialComplete", "YOUR_ADJUST_TUTORIALCOMPLETE_TOKEN" },
		{ "DoFirstMorphEvo", "YOUR_ADJUST_FIRSTMORPHEVO_TOKEN" },
		{ "DoFirstStarEvo", "YOUR_ADJUST_FIRSTSTAREVO_TOKEN" },
	};
}
