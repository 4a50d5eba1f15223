/// <summary>
/// The kind of a Valuable. Read from the content and saves ("itemType"); ToString gives the image
/// and localisation key of the currencies ("Gold", "Diamond"...).
/// </summary>
public enum ValuableType
{
    Gold,
    Diamond,
    GoldKey,
    SilverKey,
    Cristal,
    SpecialItem,
    Monster,
    MonsterBoxSlot
}
