using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Thanks the player for a store purchase and shows what was credited (prefab
/// "ConfirmationOfPurchase"). Its button closes it, which goes on with the purchase flow.
/// </summary>
public class PurchaseConfirmationPopUp : PopUpGeneric
{
    [SerializeField] private LocalizedTextField _title;
    [SerializeField] private Text _content;
    [SerializeField] private OfferDisplay _offerDisplay;
    [SerializeField] private Button _okButton;

    public PurchaseConfirmationPopUp()
    {
        _isReady = false;
    }

    public override bool NeedCurrencyDisplayed
    {
        get { return true; }
    }

    public PurchaseConfirmationPopUp Configure(Offer offer)
    {
        _title.LocalizedText = "purchaseconfirmation_title";
        _content.text = offer.GiftContentCaption;
        Valuable first = offer.Items.Count > 0 ? offer.Items[0] : null;
        string image = !string.IsNullOrEmpty(offer.ImageOverride) || first == null ? offer.ImageTexturePath : OfferDisplay.ImagePathOf(first);
        _offerDisplay.Init(null, image, true);

        _okButton.onClick.RemoveAllListeners();
        _okButton.onClick.AddListener(ValidateAndClose);

        OpeningSound = "fireworks";
        updateReadystate(true);
        return this;
    }
}
