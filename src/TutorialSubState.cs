/// <summary>
/// Named sub-steps, compared with TutorialManager.SubStateIs, which takes the int sub-step.
/// </summary>
public static class TutorialSubState
{
    /// <summary>
    /// At WaitForEnoughMonsters, the sub-step that the not-unchained tutorial pop-up advances to
    /// (SetState left it at 0); the update prompt waits while it shows.
    /// </summary>
    public const int FTUEPopUp = 1;
}
