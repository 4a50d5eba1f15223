using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the gift of a redeemed promotional code. The gift is credited (and recorded, and saved)
/// as soon as the pop-up gets it, so a code the server has used up is never lost; the button
/// only closes it. The back key does not close it (AndroidBackButtonHandler).
/// </summary>
public class PromotionalGiftPopUp : PopUpGeneric
{
    [SerializeField] private LocalizedTextField _title;
    [SerializeField] private Text _content;
    [SerializeField] private OfferDisplay _offerDisplay;
    [SerializeField] private Button _claimButton;

    private PromotionalGiftModel _gift;

    public PromotionalGiftPopUp()
    {
        _isReady = false;
    }

    public PromotionalGiftPopUp Configure(PromotionalGiftModel gift)
    {
        _gift = gift;

        _title.LocalizedText = "promotionalgift_title";
        _content.text = gift.gift.GiftContentCaption;
        if (gift.gift.Items.Count > 0)
        {
            Valuable first = gift.gift.Items[0];
            string image = !string.IsNullOrEmpty(gift.gift.ImageOverride) ? gift.gift.ImageTexturePath : OfferDisplay.ImagePathOf(first);
            _offerDisplay.Init(null, image, true);
        }

        ProgressionManager.Instance.PlayerData.RedeemPromotionalGift(gift);
        MenuManager.Instance.RefreshHeader();

        _claimButton.onClick.RemoveAllListeners();
        _claimButton.onClick.AddListener(ValidateAndClose);

        OpeningSound = "fireworks";
        updateReadystate(true);
        return this;
    }
}
