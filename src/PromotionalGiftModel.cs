/// <summary>
/// Adds a code and a gift to a redeemed gift record.
/// </summary>
public class PromotionalGiftModel : RedeemedPromotionalGiftPrint
{ 
	public SecureValue<string> code;
	public Gift gift;
}
