/// <summary>
/// The effects of a PvP team's columns: the first column holds the leaders, the last the casters.
/// Its values are the column indexes that the menus pass to MenuMonsterCardScript.DisplaySpecialText.
/// </summary>
public class TailModel
{
    public enum EffectType
    {
        Leader = 0,
        Ability = 2
    }
}
