/// <summary>
/// How a monster-ownership quest filters the owned monsters of its id: Has counts them all, the
/// others test the level, ability level or stars against their maximum or against
/// QuestDefinition.MonsterFilterValue.
/// </summary>
public enum MonsterFilter
{
    Has,
    LevelMaxed,
    SkillMaxed,
    StarMaxed,
    LevelEqual,
    SkillEqual,
    StarEqual,
    LevelGreaterOrEqual,
    SkillGreaterOrEqual,
    StarGreaterOrEqual
}
