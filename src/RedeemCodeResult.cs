/*
 * Server reply to a code redemption: gift, client-time check and server time.
 */
using System;
public class RedeemCodeResult
{
	public bool invalidClientTime;

	public PromotionalGiftModel redeemedGift;

	public bool authFlag = true;

	public DateTime serverTime = DateTime.MinValue;
}
