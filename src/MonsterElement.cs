/// <summary>
/// Values are explicit: the order is the index of the config's AttackMatrix and of the card and
/// element sprites, and it matches ExtendedElement and AbilityTargetFilter, which the code casts to
/// and from. The lower-case names are read from the content ("element") and parsed from ability
/// parameters.
/// </summary>
public enum MonsterElement
{
    wood = 0,
    water = 1,
    fire = 2,
    shadow = 3,
    light = 4
}
