/// <summary>
/// Ordered from the most common to the rarest: the code compares rarities by value (ChestScript
/// gives Epic and above the best box and Elite the rare one, Sell and XpFusion warn from rare up,
/// the trash keeps MythicA and above, the box sorts by it) and indexes the rarity sprites with it.
/// The names are the keys of the config's rarity tables (through ToString) and the values read
/// from the content ("rarity"), so renaming a member breaks both.
/// </summary>
public enum MonsterRarity
{
    /// <summary>
    /// Below rare: the fusion tutorial counts and picks these as fuel.
    /// </summary>
    common,
    rare,
    Elite,
    Epic,
    legendary,
    MythicA
}
