/// <summary>
/// How a loot drop leaves when collected (LootDrop.CollectAnim). Special takes the fallback branch,
/// which waits for the particles to fade before the drop is released.
/// </summary>
public enum LootAnimation
{
    Normal,
    QuestItem,
    spinAndRise,
    Special
}
