/// <summary>
/// One monster that a gacha can give: its id, stars and level, with its weight in the draw.
/// </summary>
public class GachaLoot
{
	public string monsterId;
	public int stars;
	public int level = 1;

	/// <summary>
	/// The chance of this loot is its weight over the table's total weight. Defaults to 1.
	/// </summary>
	public float weight = 1f;
}
