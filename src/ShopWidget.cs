using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The list of the offers of one shop category (the shop screen's tabs, the mini-shops). Tapping
/// an offer buys it: an in-app offer through the store (InAppManager credits it), a diamond or
/// gold offer by debiting its price and crediting it here (asking for the missing currency first
/// when the player has too little). OnOfferProceeded is raised once the offer is credited.
/// </summary>
public class ShopWidget : MonoBehaviour
{
    public const string PrefabPath = "ScreenPrefabs/ShopWidget";

    /// <summary>
    /// Raised with the offer once it has been bought and credited.
    /// </summary>
    public event Action<Offer> OnOfferProceeded;

    /// <summary>
    /// One row, kept inactive: a Button with an OfferDisplay, and the children "Price" (Text),
    /// optionally "Tag" with "Tag/Text" (the promotion tag) and "Annotation" (Text).
    /// </summary>
    [SerializeField]
    private GameObject _itemTemplate;
    /// <summary>
    /// Where the rows go (the scroll view's content).
    /// </summary>
    [SerializeField]
    private Transform _content;

    private string _category;
    private List<Offer> _offers = new List<Offer>();
    private List<GameObject> _items = new List<GameObject>();

    /// <summary>
    /// Creates a shop widget, under parent when one is given.
    /// </summary>
    public static ShopWidget Instantiate(Transform parent = null)
    {
        GameObject go = (GameObject)UnityEngine.Object.Instantiate(Resources.Load<GameObject>(PrefabPath));
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        return go.GetComponent<ShopWidget>();
    }

    public string Category
    {
        get { return _category; }
    }

    public bool HasOffersToShow
    {
        get { return _offers.Count > 0; }
    }

    private void ResolveObjects()
    {
        if (_itemTemplate == null)
        {
            _itemTemplate = transform.FindChild("ItemTemplate").gameObject;
        }
        if (_content == null)
        {
            _content = _itemTemplate.transform.parent;
        }
        _itemTemplate.SetActive(false);
    }

    /// <summary>
    /// Lists the offers of the category that are shown now: those with an active promotion in
    /// place of the ones it replaces, in shop order. Their promotions count as seen.
    /// </summary>
    public void SetOffersByCategory(string category)
    {
        ResolveObjects();
        _category = category;

        foreach (GameObject item in _items)
        {
            item.transform.SetParent(null, false);
            Destroy(item);
        }
        _items.Clear();
        _offers.Clear();

        List<Offer> inCategory = OfferManager.Instance.GetOffersByCategory(category);
        List<IPromotionableContent> candidates = inCategory.ConvertAll(o => (IPromotionableContent)o);
        foreach (Offer offer in inCategory)
        {
            IPromotionableContent substitute;
            if (PromotionDefinition.ShouldBeDisplayed(offer, candidates, out substitute))
            {
                Offer shown = substitute != null ? (Offer)substitute : offer;
                if (!_offers.Contains(shown))
                {
                    _offers.Add(shown);
                }
            }
        }
        // Offers without a sort index keep their file order, after the sorted ones.
        List<Offer> fileOrder = new List<Offer>(_offers);
        _offers.Sort((a, b) =>
        {
            int ia = a.ShopSortIndex < 0 ? int.MaxValue : a.ShopSortIndex;
            int ib = b.ShopSortIndex < 0 ? int.MaxValue : b.ShopSortIndex;
            return ia != ib ? ia.CompareTo(ib) : fileOrder.IndexOf(a).CompareTo(fileOrder.IndexOf(b));
        });

        foreach (Offer offer in _offers)
        {
            if (offer.Promotion != null)
            {
                ProgressionManager.Instance.PlayerData.MarkPromotionAsSeen(offer.Id);
            }
            _items.Add(CreateItem(offer));
        }
    }

    private GameObject CreateItem(Offer offer)
    {
        GameObject item = (GameObject)UnityEngine.Object.Instantiate(_itemTemplate);
        item.name = "Offer_" + (string)offer.Id;
        item.transform.SetParent(_content, false);
        item.transform.localScale = Vector3.one;
        item.SetActive(true);

        OfferDisplay display = item.GetComponent<OfferDisplay>();
        Valuable first = offer.Items.Count > 0 ? offer.Items[0] : null;
        string caption = !string.IsNullOrEmpty(offer.Caption) ? offer.Caption : offer.GiftContentCaption;
        string image = !string.IsNullOrEmpty(offer.ImageOverride) || first == null ? offer.ImageTexturePath : OfferDisplay.ImagePathOf(first);
        display.Init(caption, image);

        Text price = Utils.FindComponent<Text>(item, "Price");
        if (price != null)
        {
            price.text = offer.FormattedPrice;
        }

        bool promoted = offer.Promotion != null && offer.Promotion.IsActive(offer.Id);
        Transform tagTr = item.transform.FindChild("Tag");
        if (tagTr != null)
        {
            GameObject tag = tagTr.gameObject;
            tag.SetActive(promoted && !string.IsNullOrEmpty(offer.Promotion.tagText));
            Text tagText = Utils.FindComponent<Text>(item, "Tag/Text");
            if (tagText != null && tag.activeSelf)
            {
                tagText.text = LocalizationManager.Instance.Localize(offer.Promotion.tagText);
            }
        }
        Text annotation = Utils.FindComponent<Text>(item, "Annotation");
        if (annotation != null)
        {
            bool annotated = promoted && !string.IsNullOrEmpty(offer.Promotion.annotation);
            annotation.gameObject.SetActive(annotated);
            if (annotated)
            {
                // A leading '_' marks a struck-through text (the former price).
                annotation.text = LocalizationManager.Instance.Localize(offer.Promotion.annotation.TrimStart('_'));
            }
        }

        Button button = item.GetComponent<Button>();
        Offer tapped = offer;
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => { Proceed(tapped); });
        return item;
    }

    /// <summary>
    /// Buys the tapped offer, then refreshes the list and raises OnOfferProceeded.
    /// </summary>
    public void Proceed(Offer offer)
    {
        ProceedOffer(offer, _category, OfferProceeded);
    }

    /// <summary>
    /// Buys an offer: in-app through the store (InAppManager credits it); with diamonds or gold
    /// by debiting its price and crediting it, or first through a mini-shop for the missing
    /// currency (which debits the price itself once bought). onProceeded gets the offer once it
    /// is credited; a cancelled or failed purchase does not call it.
    /// </summary>
    public static void ProceedOffer(Offer offer, string shop, Action<Offer> onProceeded)
    {
        if (offer.PriceType == PriceType.InAppPurchase)
        {
            InAppManager.Instance.PurchaseInApp(offer, shop, (success) =>
            {
                if (success && onProceeded != null)
                {
                    onProceeded(offer);
                }
            });
            return;
        }

        Valuable price = new Valuable(offer.PriceType == PriceType.Diamond ? ValuableType.Diamond : ValuableType.Gold, offer.Price);
        if (OfferManager.Instance.DebitValuable(price, "Shop_" + (string)offer.Id))
        {
            CreditBoughtOffer(offer, onProceeded);
        }
        else
        {
            string key = price.ItemType == ValuableType.Diamond ? "shoppopup_notenoughdiamond" : "shoppopup_notenoughgold";
            PopUpManager.Instance.RequestForValuable(key + "_title", key + "_body", price, "Shop_" + shop, (sender) => { CreditBoughtOffer(offer, onProceeded); });
        }
    }

    private static void CreditBoughtOffer(Offer offer, Action<Offer> onProceeded)
    {
        OfferManager.Instance.CreditOffer(offer);
        ProgressionManager.Instance.SaveProgressionToDisk(false);
        MenuManager.Instance.RefreshHeader();
        SoundManager.instance.PlaySound("Sound/SoundFX/sell_item");
        if (onProceeded != null)
        {
            onProceeded(offer);
        }
    }

    private void OfferProceeded(Offer offer)
    {
        // The lists of this category may have changed (a one-time promotion is gone once bought).
        if (this != null && !string.IsNullOrEmpty(_category))
        {
            SetOffersByCategory(_category);
        }
        if (OnOfferProceeded != null)
        {
            OnOfferProceeded(offer);
        }
    }
}
