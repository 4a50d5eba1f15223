/// <summary>
/// One summon button of a gacha: its price, in the gacha's currency, and how many monsters it
/// gives, the first includedGaranteeNumber of them drawn from the guaranteed table.
/// </summary>
public class GachaPricePoint
{
	/// <summary>
	/// For the crystal gacha, the number of crystal colours to give.
	/// </summary>
	public int price;
	public int lootAmount = 1;
	public int includedGaranteeNumber;
}
