/// <summary>
/// The tutorial's main steps, in the order the player goes through them: the code compares the
/// current step by value (StateIsHigherThan and the like), and the save keeps it as a number, so
/// the order must not change. FirstDungeon is the default of a new save.
/// </summary>
public enum TutorialStep
{
    /// <summary>
    /// The scripted first dungeon; the unboxing that follows it moves on to InboxMenuRail.
    /// </summary>
    FirstDungeon,
    InboxMenuRail,
    GachaRail,
    TeamBuildingRail,
    /// <summary>
    /// Sends the player to the next dungeon; the return from it moves on to WaitForEnoughMonsters.
    /// </summary>
    NextDungeonRail,
    /// <summary>
    /// Waits for five spare monsters below rare to start the fusion rail.
    /// </summary>
    WaitForEnoughMonsters,
    FusionTutoRail,
    WaitingEndDungeon2,
    EvoTutoRail,
    /// <summary>
    /// Never set: from here on a save needs the full content rather than the first-time-user pack
    /// (UpdateManager.needFullInstall), so it sits just below TutorialComplete.
    /// </summary>
    Bonus,
    TutorialComplete
}
