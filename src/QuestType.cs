/// <summary>
/// Count quests follow a challenge counter, Own quests the currencies and special items held, and
/// OwnMonster quests the monsters held (filtered by QuestDefinition.MonsterFilter). Their counters
/// are named "own_&lt;id&gt;" and "ownmonster_&lt;id&gt;" (GlobalGameConfigManager.IsCounterUsedByQuest).
/// </summary>
public enum QuestType
{
    Count,
    Own,
    OwnMonster
}
