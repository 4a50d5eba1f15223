// Stand-in for Stan's Assets iOS Native (Game Center results): the shapes of the results; nothing produces them here.
public class ISN_Error
{
    public string Description { get; private set; }
}

public class ISN_Result
{
    public ISN_Error Error { get; private set; }
    public bool IsSucceeded { get { return Error == null; } }
    public bool IsFailed { get { return Error != null; } }
}

public class GK_Player
{
    public string Id { get; private set; }
    public string DisplayName { get; private set; }
    public string Alias { get; private set; }
}

public class GK_AchievementTemplate
{
    public string Id { get; private set; }
    public float Progress { get; private set; }
}

public class GK_UserInfoLoadResult : ISN_Result
{
    public GK_Player playerTemplate { get; private set; }
}

public class GK_AchievementProgressResult : ISN_Result
{
    public GK_AchievementTemplate Achievement { get; private set; }
}
