/// <summary>
/// The sort modes of the monster box, in the order the sorting pop-up lists them. The names are
/// used as strings: the pop-up choice is parsed back with Enum.Parse, the localisation keys are
/// "monstersortingtype_&lt;name&gt;", and MonsterBox removes some by name. The player's favourite
/// is saved as a number, so new members go at the end.
/// </summary>
public enum MonsterSortingType
{
    index,
    name,
    rarity,
    level,
    stars,
    hp,
    element,
    attack,
    cost,
    latest,
    skill,
    initiative
}
