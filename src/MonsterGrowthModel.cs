/// <summary>
/// Picks the exponent of the XP curve (XPGrowthRatioFast, Normal or Slow in the config).
/// </summary>
public enum MonsterGrowthModel
{
    Fast,
    Normal,
    Slow
}
