/// <summary>
/// What an offer costs: a currency amount, or a store in-app purchase.
/// </summary>
public enum PriceType
{
    Diamond,
    Gold,
    InAppPurchase
}
