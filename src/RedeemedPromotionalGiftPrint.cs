/*
 * Records a redeemed gift's object id, when it was gifted, and when it ends.
 */
using System;

public class RedeemedPromotionalGiftPrint 
{
	public SecureValue<string> objectId;
	public DateTime endAt;
	public DateTime giftedAt;
}
