/// <summary>
/// Which stat takes the bigger per-star boost (MonsterDefinition.HP and DP): HP, DP, or both
/// evenly. Each monster carries its own (Monster.StarGrowth).
/// </summary>
public enum MonsterStarGrowthModel
{
    HP,
    DP,
    HPAndDP
}
