/*
 * Offers to refill the player's energy to its maximum for diamonds, using the "RefillTorch" offer.
 * Start loads the offer and shows its price, the daily refills left for the player's VIP level,
 * and any promotion annotation or tag. It also keeps the purchase button inactive until a delayed
 * callback enables it. ValidateAction checks the daily allowance, then spends diamonds or asks the
 * player to get more. ValidateEnergyRefill then lowers the allowance and saves progress, and
 * ValidatePopUp fills energy, records the promotion use and closes. The static
 * CheckDisplayConditions tells callers whether the last dungeon needed more food than the player
 * has.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class RefillEnergyPopUp
    : PopUpGeneric
{
    private Offer _offer;

    [SerializeField]
    private LocalizedTextField _title;
    [SerializeField]
    private LocalizedTextField _description;
    [SerializeField]
    private Text _price;
    [SerializeField]
    private Button _purchaseButton;
    [SerializeField]
    private Text _refillNumber;

    public Image OfferImage;
    public Text OfferText;
    public Text AnnotationText;
    public GameObject AnnotationStrikethrough;
    public Sprite RedTab;

    public Offer Offer
    {
        get { return _offer; }
        set
        {
            _offer = value;
        }
    }

    /// <summary>
    /// Set in OnDestroy so the delayed EnableUseButton callback does nothing once the popup is
    /// gone.
    /// </summary>
    private bool _destroyed;


    public override bool NeedCurrencyDisplayed
    {
        get
        {
            return true;
        }
    }

    private void EnableUseButton(object context)
    {
        // The delayed callback can arrive after destruction or while the button is hidden, so the
        // button is enabled only if it is still alive and active.
        if (!_destroyed && _purchaseButton.gameObject != null && _purchaseButton.gameObject.activeInHierarchy)
        {
            _purchaseButton.interactable = true;
            _purchaseButton.enabled = true;
        }
    }

    private void Start()
    {
        AnalyticsManager.Instance.TrackDesign("EnergyRefillPopUp");

        // Subscribed here and removed in OnDestroy; OnHeaderUpdated has an empty body in this
        // class.
        MenuManager.Instance.HeaderPanel.HeaderUpdated += OnHeaderUpdated;

        _offer = OfferManager.Instance.GetOfferById("RefillTorch", true);
        // The Price setter writes the offer price into the price label.
        Price = Offer.Price;

        OnHeaderUpdated(null, null);

        _purchaseButton.onClick.AddListener(()=> { ValidateAction(); });
        // Blocks taps right after opening; EnableUseButton turns the button back on after the 0.7
        // delay.
        _purchaseButton.interactable = false;
        CallbackInvoker.Instance.InvokeCallback(EnableUseButton, null, 0.7f);

        OfferImage.gameObject.SetActive(false);
        AnnotationText.gameObject.SetActive(false);

        int vipLevel = ProgressionManager.Instance.PlayerData.CurrentVIPLevel;
        VIPLevel[] vipLevels = GlobalGameConfigManager.Instance.GameConfig.VIPLevels;

        // Without a VIP entry for the player's level, the refill line is left empty.
        if (vipLevels != null && vipLevels.Length > vipLevel)
        {
            int max = vipLevels[vipLevel].FoodRefillPerDay;
            long left = ProgressionManager.Instance.PlayerData.EnergyRefillLeft.Value;
            // Uses the singular text for 1 or fewer left. Example: 2 left with a maximum of 3
            // formats the plural text with 2 and 3.
            string v1 = LocalizationManager.Instance.Localize(left <= 1? "fullrefillpopup_refillnumberleft" : "fullrefillpopup_refillnumberleft_plural");

            _refillNumber.text = string.Format(v1, left, max);
        }
        else
        {
            _refillNumber.text = string.Empty;
        }

        if (_offer.Promotion != null)
        {
            string annotation = _offer.Promotion.annotation;
            if (!string.IsNullOrEmpty(annotation))
            {
                AnnotationText.gameObject.SetActive(true);
                // A leading underscore marks the annotation to be shown struck through; the
                // underscore is stripped before the rest is localized.
                if (annotation.StartsWith("_"))
                {
                    annotation = annotation.Substring(1);
                    AnnotationStrikethrough.SetActive(true);
                }
                else
                {
                    AnnotationStrikethrough.SetActive(false);
                }
                AnnotationText.text = LocalizationManager.Instance.Localize(annotation);
                BestFitStaticFont.UpdateFontSize(AnnotationText);
            }

            if (!string.IsNullOrEmpty(_offer.Promotion.tagImage) || !string.IsNullOrEmpty(_offer.Promotion.tagText))
            {
                string tag = string.Empty;

                OfferImage.gameObject.SetActive(true);

                if (!string.IsNullOrEmpty(_offer.Promotion.tagText))
                {
                    tag = _offer.Promotion.tagText;
                }

                OfferText.text = LocalizationManager.Instance.Localize(tag);
                BestFitStaticFont.UpdateFontSize(OfferText);

                // "gold" or no image keeps the image's current sprite, and "red" uses RedTab. Any
                // other value is loaded as an image through an added ContentImage component.
                if (_offer.Promotion.tagImage == "gold" || string.IsNullOrEmpty(_offer.Promotion.tagImage))
                {

                }
                else if (_offer.Promotion.tagImage == "red")
                {
                    OfferImage.sprite = RedTab;
                }
                else
                {
                    var img = OfferImage.gameObject.AddComponent<ContentImage>();
                    img.LoadImage(_offer.Promotion.tagImage, null, true);
                }
            }
        }
    }

    private void OnDestroy()
    {
        MenuManager.Instance.HeaderPanel.HeaderUpdated -= OnHeaderUpdated;
        _destroyed = true;
    }

    public long Price
    {
        get
        {
            // Parses the label text, so it depends on the setter having written a number there
            // first.
            return int.Parse(_price.text);
        }

        set
        {
            _price.text = value.ToString();
        }
    }

    #region Events

    public void QuitAction()
    {
        AnalyticsManager.Instance.TrackDesign("CancelEnergyRefillPopUp");

        OnPopUpDeclined();

        OnPopUpClosed();
    }

    public void ValidateAction(bool spend = true)
    {
        var vipLevels = GlobalGameConfigManager.Instance.GameConfig.VIPLevels;

        // The daily allowance applies only when VIP levels are configured. With none left, the VIP
        // status popup replaces this one.
        if (vipLevels != null && vipLevels.Length > 0)
        {
            if (ProgressionManager.Instance.PlayerData.EnergyRefillLeft <= 0)
            {
                VIPLowStatusPopUp popup = PopUpManager.Instance.PushPopup("VIPLowStatusPopUp") as VIPLowStatusPopUp;
                popup.Configure();

                OnPopUpDeclined();
                OnPopUpClosed();
                return;
            }
        }
                
        // PurchasedValuableToRefill, the callback passed to RequestForValuable, calls this with
        // false. The allowance is then checked again and the refill granted without spending
        // diamonds here.
        if (spend)
        {
            if (OfferManager.Instance.HasValuable(new Valuable(ValuableType.Diamond, _offer.Price)))
            {
                ProgressionManager.Instance.SpendDiamonds(_offer.Price, Offer.Id);

                ValidateEnergyRefill();
            }
            else
            {
                // Without enough diamonds, the player is asked to obtain them; QuitPopUp handles
                // the decline path.
                PopUpManager.Instance.RequestForValuable("shoppopup_notenoughdiamond_title", "shoppopup_notenoughdiamond_body", new Valuable(ValuableType.Diamond, _offer.Price),
                    "EnergyRefill", PurchasedValuableToRefill, QuitPopUp);
            }
        }
        else
        {
            ValidateEnergyRefill();
        }
    }

    private void ValidateEnergyRefill()
    {
        var vipLevels = GlobalGameConfigManager.Instance.GameConfig.VIPLevels;
        long refillLeft = ProgressionManager.Instance.PlayerData.EnergyRefillLeft.Value;

        if (vipLevels != null && vipLevels.Length > 0)
        {
            // The allowance is floored at 0, so 1 left becomes 0 and 0 stays 0.
            ProgressionManager.Instance.PlayerData.EnergyRefillLeft.Value = System.Math.Max(refillLeft - 1, 0);
        }
        else
        {
            // With no VIP levels configured, -1 is stored instead of a count.
            ProgressionManager.Instance.PlayerData.EnergyRefillLeft.Value = -1;
        }
        ProgressionManager.Instance.SaveProgressionToDisk(false);
        ValidatePopUp(null);
    }

    private void PurchasedValuableToRefill(object sender)
    {
        ValidateAction(false);
    }

    private void ValidatePopUp(object sender)
    {
        // On the path from ValidateEnergyRefill, sender is null, so "ProcessInApp" is logged as
        // "false".
        AnalyticsManager.Instance.TrackDesign("ConfirmEnergyRefillPopUp", new string[]{"ProcessInApp", sender != null ? "true" : "false"});

        // Energy is set straight to the maximum, not increased by a fixed amount.
        ProgressionManager.Instance.PlayerData.CurrentEnergy = ProgressionManager.Instance.PlayerData.EnergyMaximum;
        PromotionDefinition.RegisterPromotionConsumption(_offer);

        MenuManager.Instance.HeaderPanel.AnimateEnergyDisplay(ProgressionManager.Instance.PlayerData.CurrentEnergy);

        SoundManager.instance.PlaySound("Sound/SoundFX/revive_by_hp_potion");

        // Challenge progress counts only once the tutorial is complete.
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("BuyFoodRefill", 1);
        }

        OnPopUpValidated();
        OnPopUpClosed();

        MenuManager.Instance.FooterPanel.EnableFooterButton(true, true, true, true, true, true);
    }

    public void QuitPopUp(object sender)
    {
        QuitAction();
    }

    #endregion

    #region UI Events

    public void OnHeaderUpdated(object sender, System.EventArgs e)
    {

    }
    #endregion

    #region Utils

    public static int lastDungeonFoodNeed;
    internal static bool CheckDisplayConditions()
    {
        // True when current energy is below the last dungeon's food need, and the stored need is
        // then reset to 0. Example: need 20 and energy 5 returns true; a second call compares 5 <
        // 0 and returns false unless the need was set again.
        var shouldDisplay = ProgressionManager.Instance.PlayerData.CurrentEnergy < lastDungeonFoodNeed;
        if (shouldDisplay) lastDungeonFoodNeed = 0;
        return shouldDisplay;
    }
    #endregion
}
