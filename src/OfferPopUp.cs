using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows one offer (from a deep link "Offer:&lt;id&gt;") with its content, price and promotion, and
/// buys it like a shop row. Validated once the offer is bought and credited; the closing cross
/// declines.
/// </summary>
public class OfferPopUp : PopUpGeneric
{
    [SerializeField] private LocalizedTextField _title;
    [SerializeField] private Text _content;
    [SerializeField] private OfferDisplay _offerDisplay;
    [SerializeField] private Text _price;
    [SerializeField] private Button _buyButton;
    [SerializeField] private Button _closingCross;
    [SerializeField] private Text _annotation;
    [SerializeField] private GameObject _tag;
    [SerializeField] private Text _tagText;

    private Offer _offer;
    private string _shop;

    public OfferPopUp()
    {
        _isReady = false;
    }

    public override bool NeedCurrencyDisplayed
    {
        get { return _offer != null && _offer.PriceType != PriceType.InAppPurchase; }
    }

    /// <summary>
    /// shop names where the offer is bought from, for the store's reports.
    /// </summary>
    public OfferPopUp Configure(Offer offer, string shop)
    {
        _offer = offer;
        _shop = shop;

        _title.LocalizedText = !string.IsNullOrEmpty(offer.Caption) ? offer.Caption : (string)offer.Id;
        _content.text = offer.GiftContentCaption;
        Valuable first = offer.Items.Count > 0 ? offer.Items[0] : null;
        string image = !string.IsNullOrEmpty(offer.ImageOverride) || first == null ? offer.ImageTexturePath : OfferDisplay.ImagePathOf(first);
        _offerDisplay.Init(null, image, true);
        _price.text = offer.FormattedPrice;

        bool promoted = offer.Promotion != null && offer.Promotion.IsActive(offer.Id);
        bool annotated = promoted && !string.IsNullOrEmpty(offer.Promotion.annotation);
        _annotation.gameObject.SetActive(annotated);
        if (annotated)
        {
            // A leading '_' marks a struck-through text (the former price).
            _annotation.text = LocalizationManager.Instance.Localize(offer.Promotion.annotation.TrimStart('_'));
        }
        bool tagged = promoted && !string.IsNullOrEmpty(offer.Promotion.tagText);
        _tag.SetActive(tagged);
        if (tagged)
        {
            _tagText.text = LocalizationManager.Instance.Localize(offer.Promotion.tagText);
        }
        if (offer.Promotion != null)
        {
            ProgressionManager.Instance.PlayerData.MarkPromotionAsSeen(offer.Id);
        }

        _buyButton.onClick.RemoveAllListeners();
        _buyButton.onClick.AddListener(BuyAction);
        _closingCross.onClick.RemoveAllListeners();
        _closingCross.onClick.AddListener(QuitAction);

        AnalyticsManager.Instance.TrackDesign("OpenOfferPopUp", "Id", (string)offer.Id, "Source", shop ?? string.Empty);

        updateReadystate(true);
        return this;
    }

    public void BuyAction()
    {
        ShopWidget.ProceedOffer(_offer, _shop, OnOfferBought);
    }

    private void OnOfferBought(Offer offer)
    {
        // The purchase can end after the pop-up was closed another way.
        if (this == null)
        {
            return;
        }
        OnPopUpValidated();
        OnPopUpClosed();
    }

    public void QuitAction()
    {
        OnPopUpDeclined();
        OnPopUpClosed();
    }
}
