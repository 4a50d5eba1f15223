/*
 * A Gift sold in the shop, read from JSON with price type and amount, dollar value, store product
 * ids, a promotion, caption, sort index and categories. VIPPoints uses the explicit override, or
 * else the dollar value times the configured rate, rounded up. FormattedPrice shows currency
 * prices with localized names and asks InAppManager for in-app prices.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;


public class Offer : Gift, IPromotionableContent
{
  [JsonProperty("showPopUp")]
  public bool ShowPopUp;
  [JsonIgnore]
  public string ContentId { get { return (string) Id; } }
  [JsonIgnore]
  public int VIPPoints
  {
    get
    {
      // A zero override means none, so the value is computed. For example, 4.99 dollars at 10
      // points per dollar gives 49.9, rounded up to 50.
      if (VIPPointsOverride != 0)
      {
        return VIPPointsOverride;
      }

      return (int) Math.Ceiling(DollarValue * GlobalGameConfigManager.Instance.GameConfig.VipPointsPerDollar);
    }
  }
  [JsonProperty("priceType")]
  public PriceType PriceType;
  [JsonProperty("price")]
  public SecureValue<long> Price = 0L;
  [JsonProperty("dollarValue")]
  public float DollarValue;
  [JsonProperty("vipPoints")]
  public int VIPPointsOverride;
  [JsonProperty("inAppIdGooglePlay")]
  public string InAppIdGooglePlay;
  [JsonProperty("inAppIdAppleStore")]
  public string InAppIdAppleStore;
  [JsonProperty("promo")]
  public PromotionDefinition Promotion { get; set; }
  [JsonProperty("caption")]
  public string Caption;
  /// <summary>
  /// -1 when the JSON gives no sort index.
  /// </summary>
  [JsonProperty("shopSortIndex")]
  public int ShopSortIndex = -1;
  [JsonProperty("shopCategories")]
  public List<string> shopCategories = new List<string>();

  public Offer()
  {
  }

  /// <summary>
  /// True for a valuable of this type; a SpecialItem must also have this item id.
  /// </summary>
  public bool Contains(ValuableType type, string itemId)
  {
    foreach (Valuable val in Items)
    {
      if (type == val.ItemType && (type != ValuableType.SpecialItem || val.ItemId == itemId))
      {
        return true;
      }
    }

    return false;
  }

  public string FormattedPrice
  {
    get
    {
      // Diamond and Gold prices are written as the amount plus the currency name localized for
      // that amount. In-app prices are looked up by the Google Play id, and any other price type
      // gives an empty string.
      string priceString = string.Empty;
      switch (PriceType)
      {
        case PriceType.Diamond:
          return Price + " " + LocalizationManager.Instance.Localize(new Valuable(ValuableType.Diamond, Price).ItemString, Price);
        case PriceType.Gold:
          return Price + " " + LocalizationManager.Instance.Localize(new Valuable(ValuableType.Gold, Price).ItemString, Price);
        case PriceType.InAppPurchase:
          priceString = InAppManager.Instance.GetFormattedPriceOfInApp(InAppIdGooglePlay);
          break;
      }

      return priceString;
    }
  }
}
