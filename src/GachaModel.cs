using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// A gacha (summon chest) of Gachas.json: what it costs, what it gives, and how its tab and panel
/// look.
/// </summary>
public class GachaModel : IPromotionableContent
{
	public string id;
	public GachaType type;

	/// <summary>
	/// The currency item of a SpecialItem gacha (e.g. "FriendCoin").
	/// </summary>
	public string specialItem;

	/// <summary>
	/// The summon menus that show it ("Main", "PvP"); none listed means "Main".
	/// </summary>
	public List<string> contexts;

	public List<GachaPricePoint> pricePoints = new List<GachaPricePoint>();
	public List<GachaLoot> loots = new List<GachaLoot>();

	/// <summary>
	/// The table of the guaranteed draws; when empty they come from loots.
	/// </summary>
	public List<GachaLoot> guaranteedLoots = new List<GachaLoot>();

	[JsonProperty("promo")]
	public PromotionDefinition Promotion { get; set; }

	[JsonIgnore]
	public string ContentId { get { return id; } }

	/// <summary>
	/// Localization keys of the panel's texts; titleShort names the tab (title when left out).
	/// </summary>
	public string title;
	public string titleShort;
	public string description;

	/// <summary>
	/// Pictures, paths in Content.
	/// </summary>
	[JsonProperty("icon")]
	public string IconTexturePath;
	[JsonProperty("banner")]
	public string BannerTexturePath;
	[JsonProperty("chest")]
	public string ChestTexturePath;

	/// <summary>
	/// Title colours, as hex strings (Utils.ParseColor).
	/// </summary>
	public string topColor;
	public string bottomColor;
	public string outlineColor;
	public string shadowColor;

	[JsonIgnore]
	public string Title { get { return LocalizationManager.Instance.Localize(title); } }

	[JsonIgnore]
	public string TitleShort { get { return LocalizationManager.Instance.Localize(string.IsNullOrEmpty(titleShort) ? title : titleShort); } }

	[JsonIgnore]
	public string Description { get { return LocalizationManager.Instance.Localize(description); } }

	/// <summary>
	/// The currency's name, for analytics.
	/// </summary>
	[JsonIgnore]
	public string CurrencyString { get { return GetCurrencyValuable().ItemString; } }

	public bool IsShownIn(string context)
	{
		return contexts == null || contexts.Count == 0 ? context == "Main" : contexts.Contains(context);
	}

	/// <summary>
	/// A new valuable of the gacha's currency, with an amount of 0 for the caller to set.
	/// </summary>
	public Valuable GetCurrencyValuable()
	{
		switch (type)
		{
			case GachaType.HardCurrency:
				return new Valuable(ValuableType.Diamond, 0);
			case GachaType.SpecialItem:
				return new Valuable(ValuableType.SpecialItem, 0, specialItem);
			default:
				return new Valuable(ValuableType.Cristal, 0);
		}
	}

	/// <summary>
	/// The price point's price in the gacha's currency: gems, the special item, or (crystal gacha)
	/// the number of crystals.
	/// </summary>
	public Valuable GetPriceInValuable(GachaPricePoint pricePoint)
	{
		Valuable price = GetCurrencyValuable();
		price.Amount = pricePoint.price;
		return price;
	}

	/// <summary>
	/// Draws one loot by weight, from the guaranteed table when asked and it has any.
	/// </summary>
	public GachaLoot DrawRandomLoot(bool guaranteed = false)
	{
		List<GachaLoot> table = guaranteed && guaranteedLoots != null && guaranteedLoots.Count > 0 ? guaranteedLoots : loots;

		float total = 0f;
		foreach (GachaLoot loot in table)
		{
			total += loot.weight;
		}

		float roll = UnityEngine.Random.value * total;
		foreach (GachaLoot loot in table)
		{
			roll -= loot.weight;
			if (roll < 0f)
			{
				return loot;
			}
		}
		// Reached when the roll lands exactly on the total.
		return table[table.Count - 1];
	}

	/// <summary>
	/// A copy whose lists can be changed without changing this gacha (their elements are shared).
	/// </summary>
	public GachaModel Copy()
	{
		GachaModel copy = (GachaModel)MemberwiseClone();
		copy.pricePoints = new List<GachaPricePoint>(pricePoints);
		copy.loots = new List<GachaLoot>(loots);
		copy.guaranteedLoots = guaranteedLoots != null ? new List<GachaLoot>(guaranteedLoots) : null;
		copy.contexts = contexts != null ? new List<string>(contexts) : null;
		return copy;
	}
}
