using System;
using System.Collections.Generic;

/// <summary>
/// The shop catalogue (the offers of Offers.json, an OffersModel) and the wallet: it counts,
/// debits and credits valuables on the player's data. Once the offers are loaded it hands the
/// in-app SKUs to InAppManager.Init.
/// </summary>
public class OfferManager : InitialLoadable
{
	private static OfferManager _instance = new OfferManager();
	public static OfferManager Instance { get { return _instance; } }

	/// <summary>
	/// Raised when the offers, or the promotions shown on them, change.
	/// </summary>
	public event Utils.CallbackHandler OnOffersUpdate;

	private OffersModel _offers = new OffersModel();

	private OfferManager() { }

	#region Loading
	public override void LoadContent()
	{
		base.LoadContent();
		FileManager.Instance.GetJSONObjectAsync<OffersModel>("Offers.json", OnJSONLoaded, true);
	}

	private void OnJSONLoaded(string fileName, OffersModel offers)
	{
		// A missing file leaves an empty shop.
		_offers = offers ?? new OffersModel();
		_isLoaded = true;

		List<string> skus = new List<string>();
		foreach (Offer offer in _offers.Offers)
		{
			if (offer.PriceType == PriceType.InAppPurchase && !string.IsNullOrEmpty(offer.InAppIdGooglePlay) && !skus.Contains(offer.InAppIdGooglePlay))
			{
				skus.Add(offer.InAppIdGooglePlay);
			}
		}
		InAppManager.Instance.Init(skus);

		OffersUpdated();
		OnLoadingComplete();
	}
	#endregion

	#region Catalogue
	public List<Offer> GetAllOffers()
	{
		return _offers.Offers;
	}

	/// <summary>
	/// The offer with this id, or null. With withPromotionSubstitute, an offer that an active
	/// promotion replaces (PromotionDefinition.replaces) gives that promotion's offer instead.
	/// </summary>
	public Offer GetOfferById(string id, bool withPromotionSubstitute = false)
	{
		Offer found = _offers.Offers.Find(o => o.Id == id);

		if (found != null && withPromotionSubstitute)
		{
			IPromotionableContent substitute;
			PromotionDefinition.ShouldBeDisplayed(found, _offers.Offers.ConvertAll(o => (IPromotionableContent)o), out substitute);
			if (substitute != null)
			{
				return (Offer)substitute;
			}
		}
		return found;
	}

	/// <summary>
	/// The offers listed in a shop category, in file order, whatever their promotions: the shop
	/// decides which to show (PromotionDefinition.ShouldBeDisplayed).
	/// </summary>
	public List<Offer> GetOffersByCategory(string category)
	{
		return _offers.Offers.FindAll(o => o.shopCategories != null && o.shopCategories.Contains(category));
	}

	/// <summary>
	/// The offer sold in the stores under this SKU, or null.
	/// </summary>
	public Offer GetOfferbySKU(string sku)
	{
		return _offers.Offers.Find(o => o.InAppIdGooglePlay == sku || o.InAppIdAppleStore == sku);
	}

	/// <summary>
	/// The number of active promotions not seen yet in the shop's tabs, as a badge text.
	/// </summary>
	public string GetNewOffersPromotions()
	{
		return ShopMenuScript.GetUnseenPromosCount();
	}

	private void OffersUpdated()
	{
		if (OnOffersUpdate != null)
		{
			OnOffersUpdate(this);
		}
	}
	#endregion

	#region Wallet
	public long CountValuable(Valuable valuable)
	{
		return ProgressionManager.Instance.PlayerProgression.GetValuableCount(valuable);
	}

	public bool HasValuable(Valuable valuable)
	{
		return CountValuable(valuable) >= valuable.Amount;
	}

	/// <summary>
	/// Takes the valuable from the player, when the player has it, and tracks the spending under
	/// source unless noTracking (for callers that track it themselves). Returns false, changing
	/// nothing, when the player has too little.
	/// </summary>
	public bool DebitValuable(Valuable valuable, string source, bool noTracking = false)
	{
		if (!HasValuable(valuable))
		{
			return false;
		}

		long amount = valuable.Amount;
		if (amount == 0)
		{
			return true;
		}

		PlayerProgressionModel progression = ProgressionManager.Instance.PlayerProgression;
		switch (valuable.ItemType)
		{
			case ValuableType.Diamond:
				long courtesySpent;
				progression.SpendGems(amount, out courtesySpent);
				break;
			case ValuableType.Gold:
				progression.Coins = progression.Coins - amount;
				break;
			case ValuableType.GoldKey:
				progression.CompressedData.AddSpecialItem("GoldKey", -amount);
				break;
			case ValuableType.Cristal:
			case ValuableType.SpecialItem:
				progression.CompressedData.AddSpecialItem(valuable.ItemId, -amount);
				break;
			default:
				throw new NotImplementedException("DebitValuable call exception : not implemented valuable type " + valuable.ItemType);
		}

		if (!noTracking)
		{
			AnalyticsManager.Instance.TrackResource(TransactionType.Debit, valuable.ItemString, amount, "DebitValuable", source);
		}
		return true;
	}

	/// <summary>
	/// Gives the valuable to the player. Diamonds given rather than bought are courtesy gems; a
	/// monster counts for the achievements when updateAchievement is set (and is refused by a full
	/// inventory).
	/// </summary>
	public void CreditValuable(Valuable valuable, bool courtesy = false, bool updateAchievement = true)
	{
		long amount = valuable.Amount;
		PlayerProgressionModel progression = ProgressionManager.Instance.PlayerProgression;

		switch (valuable.ItemType)
		{
			case ValuableType.Diamond:
				progression.AddGems(amount, courtesy);
				break;
			case ValuableType.Gold:
				ProgressionManager.Instance.AddCoins(amount);
				break;
			case ValuableType.GoldKey:
				progression.CompressedData.AddSpecialItem("GoldKey", amount);
				break;
			case ValuableType.Cristal:
			case ValuableType.SpecialItem:
				progression.CompressedData.AddSpecialItem(valuable.ItemId, amount);
				break;
			case ValuableType.Monster:
				for (long i = 0; i < amount; i++)
				{
					progression.CompressedData.AddMonster(valuable.MonsterValuable, updateAchievement);
				}
				break;
			case ValuableType.MonsterBoxSlot:
				progression.CompressedData.PurchasedMonsterSlot = progression.CompressedData.PurchasedMonsterSlot + amount;
				break;
			default:
				throw new NotImplementedException("CreditValuable call exception : not implemented valuable type " + valuable.ItemType);
		}
	}

	/// <summary>
	/// Credits a bought offer: its items, its VIP points and its dollar value to the player's
	/// total, and consumes its one-time promotion. The price is not debited here.
	/// </summary>
	public void CreditOffer(Offer offer)
	{
		foreach (Valuable item in offer.Items)
		{
			CreditValuable(item, false, true);
		}

		PlayerProgressionModel progression = ProgressionManager.Instance.PlayerProgression;
		int vipPoints = offer.VIPPoints;
		if (vipPoints > 0)
		{
			progression.CompressedData.AddSpecialItem("VIPPoint", vipPoints);
		}
		progression.TotalValue += offer.DollarValue;

		PromotionDefinition.RegisterPromotionConsumption(offer);
		OffersUpdated();
	}

	/// <summary>
	/// Credits a gift's items, as courtesy.
	/// </summary>
	public void CreditGift(Gift gift)
	{
		foreach (Valuable item in gift.Items)
		{
			CreditValuable(item, true, true);
		}
	}
	#endregion
}
