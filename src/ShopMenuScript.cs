/*
 * Runs the shop screen, which has two views: a zone of category buttons and a shop slot holding a
 * ShopWidget filled with one category's offers. A category button fills the widget, and SwitchZone
 * then slides one view out and the other in. The back button, or GoBackAction while the shop slot
 * shows, slides back, and any pending back callback runs once the hiding tween completes.
 * Components are built lazily by ResolveComponents, which Start or AlternativeBackground can reach
 * first. The sub-header's coins and gems follow the shared header through OnHeaderUpdated, and
 * each button carries a badge counting unseen active promotions.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System;
using System.Collections.Generic;

public class ShopMenuScript : MenuMonoBehaviour {
    Transform _shopSlot;
    ShopWidget _shopWidget;
    GameObject _BG;

    Text _coinText;
    Text _gemText;
    Transform _buttonZone;
    Button _diamondsButton;
    Button _coinsButton;
    Button _itemsButton;
    Button _backButton;

    /// <summary>
    /// Displayed coin and gem counts, which trail the progression values while their counter tweens
    /// run.
    /// </summary>
    long _gems;
    long _coins;
    NumberedNotificationWidget _numberWidgetDiamonds;
    NumberedNotificationWidget _numberWidgetCoins;
    NumberedNotificationWidget _numberWidgetItems;

    void Awake() {
        //Instantiate de subHeader here, in Awake to have it when the header is created
        _subHeader = Utils.InstantiatePrefab("ScreenPrefabs/ShopMenuSubHeader");
    }

    // Use this for initialization
    void Start() {
        // Components must exist before a deep-linked category can be selected.
        ResolveComponents();
        VerifyShopCategoryIfCalledByDL();

        updateReadystate(true);
    }

    /// <summary>
    /// Pending purchase validations are checked every time the menu is displayed, not only on first
    /// start.
    /// </summary>
    public override void OnDisplayed() {
        base.OnDisplayed();
        InAppManager.Instance.CheckPendingPurchaseValidations();
    }


    void VerifyShopCategoryIfCalledByDL() {
        // When opened by a deep link, _params[0] is "shop" and _params[1] is the shop category to open.
        if (_isCalledByDeepLink && _params.Length > 1) {
            SelectShop(_params[1]);
        }
    }

    public override void GoBackAction() {
        base.GoBackAction();
    }

    /// <summary>
    /// Builds everything once, guarded by _shopSlot. The shop slot starts inactive, leaving the
    /// button zone as the first view; calling OnHeaderUpdated with a null sender fills the
    /// sub-header texts without animation.
    /// </summary>
    void ResolveComponents() {
        if (_shopSlot == null) {
            _shopSlot = transform.FindChild("ShopSlot");
            _buttonZone = transform.FindChild("ButtonZone");

            _BG = Resources.Load("BackgroundPrefabs/ShopBG") as GameObject;

            _coinText = Utils.FindComponent<Text>(_subHeader, "Coin/Text");
            _gemText = Utils.FindComponent<Text>(_subHeader, "Gem/Text");
            OnHeaderUpdated(null, null);

            _shopWidget = ShopWidget.Instantiate();
            _shopSlot.gameObject.SetActive(false);
            Utils.KeepSizeButChangeParent(_shopWidget.transform, _shopSlot, new Vector3(0, 9));
            // Removed again in OnDestroy.
            MenuManager.Instance.HeaderPanel.HeaderUpdated += OnHeaderUpdated;

            _diamondsButton = Utils.FindComponent<Button>(_buttonZone.gameObject, "DiamondsButton");
            _diamondsButton.onClick.AddListener(delegate { SelectShop("DiamondShop"); });

            _itemsButton = Utils.FindComponent<Button>(_buttonZone.gameObject, "ItemsButton");
            _itemsButton.onClick.AddListener(delegate { SelectShop("ItemsShop"); });

            _coinsButton = Utils.FindComponent<Button>(_buttonZone.gameObject, "CoinsButton");
            _coinsButton.onClick.AddListener(delegate { SelectShop("GoldShop"); });

            _backButton = Utils.FindComponent<Button>(_shopSlot.gameObject, "BackButton");
            // This back button sits inside the shop slot and only slides back to the category
            // buttons.
            _backButton.onClick.AddListener(SwitchZone);

            // Each badge takes a callback that returns its count as a string; UpdateNumberWidgets
            // refreshes all three.
            _numberWidgetItems = NumberedNotificationWidget.Instantiate(GetItemsPromoCount, new Vector2(87,111), _itemsButton.transform);
            _numberWidgetItems.transform.localScale = new Vector3(1.5f, 1.5f);

            _numberWidgetDiamonds = NumberedNotificationWidget.Instantiate(GetDiamondsPromoCount, new Vector2(87,111), _diamondsButton.transform);
            _numberWidgetDiamonds.transform.localScale = new Vector3(1.5f, 1.5f);

            _numberWidgetCoins = NumberedNotificationWidget.Instantiate(GetCoinsPromoCount, new Vector2(87,111), _coinsButton.transform);
            _numberWidgetCoins.transform.localScale = new Vector3(1.5f, 1.5f);
        }
    }

    string GetItemsPromoCount() {
        return CountUnShownPromotionsForCategory("ItemsShop").ToString();
    }

    string GetDiamondsPromoCount() {
        return CountUnShownPromotionsForCategory("DiamondShop").ToString();
    }

    string GetCoinsPromoCount() {
        return CountUnShownPromotionsForCategory("GoldShop").ToString();
    }

    /// <summary>
    /// Sum of the three category counts, e.g. 1, 0 and 2 give "3".
    /// </summary>
    public static string GetUnseenPromosCount() {
        return (CountUnShownPromotionsForCategory("ItemsShop") 
                + CountUnShownPromotionsForCategory("DiamondShop") 
                + CountUnShownPromotionsForCategory("GoldShop")).ToString();
    }

    /// <summary>
    /// Counts offers whose promotion is active for that offer and not yet marked seen; e.g. one
    /// offer without a promotion, one active and seen, one active and unseen give 1.
    /// </summary>
    static int CountUnShownPromotionsForCategory(string category) {
        List<Offer> offerList = OfferManager.Instance.GetOffersByCategory(category);
        int amount = 0;
        foreach (Offer o in offerList) {
            if(o.Promotion != null && o.Promotion.IsActive(o.Id) && !ProgressionManager.Instance.PlayerData.HasPromotionBeSeen(o.Id))
            {
                amount++;
            }
        }
        return amount;
    }

    public void UpdateNumberWidgets() {
        _numberWidgetItems.UpdateWidget();
        _numberWidgetDiamonds.UpdateWidget();
        _numberWidgetCoins.UpdateWidget();
    }

    /// <summary>
    /// The diamond category needs the in-app store; when it is not ready a popup shows and the view
    /// stays on the buttons.
    /// </summary>
    void SelectShop(string category) {
        if (category == "DiamondShop" && !InAppManager.Instance.IAPReady) {
            PopUpManager.Instance.ShowMessage("inapp_storenotreached_title", "inapp_storenotreached_body", "ok_button");
            return;
        }

        if (category != "DiamondShop") {
            AnalyticsManager.Instance.TrackDesign("OpenShopTab", "Id", category);
        }else {
            AnalyticsManager.Instance.TrackDesign("OpenIAPShopTab");
        }

        _shopWidget.SetOffersByCategory(category);

        SwitchZone();
    }

    /// <summary>
    /// Badges are refreshed on every switch, in either direction.
    /// </summary>
    void SwitchZone() {
        UpdateNumberWidgets();
        // Prevent switching if there is no category to show for the shop.
        if(!_shopWidget.HasOffersToShow) return;

        Vector3 showPosition, hidePosition;

        // The button zone's active state tells which view is showing, because OnSwitchComplete
        // deactivates whichever view slid out.
        if (_buttonZone.gameObject.activeSelf) {
            // Button Zone is displayed, let's "hide" it and show the shop slot
            showPosition = Vector3.zero;
            hidePosition = new Vector3(0.0f,  -_buttonZone.transform.GetComponent<RectTransform>().sizeDelta.y,  0.0f);

            Utils.SetInputEventsEnables(_buttonZone.gameObject, false);
            Utils.KillAllTweens(_buttonZone, false);
            GameObject tmpGO = _buttonZone.gameObject;
            _buttonZone.transform.DOLocalMove(hidePosition, 0.20f).SetEase(Ease.OutQuad).OnComplete(() => OnSwitchComplete(tmpGO));

            // The shop slot starts 960 / ReScaleFactor units to the right and, after 0.1 s, slides
            // to the origin with an overshooting ease, playing the swoosh as it starts.
            _shopSlot.localPosition = new Vector3(960.0f / (MenuManager.ReScaleFactor), 0.0f, 0.0f);
            _shopSlot.gameObject.SetActive(true);
            Utils.SetInputEventsEnables(_shopSlot.gameObject, true);
            Utils.KillAllTweens(_shopSlot, false);
            _shopSlot.transform.DOLocalMove(showPosition, 0.20f).SetEase(Ease.OutBack).SetDelay(0.1f).OnStart(PlaySwoosh);
        }else {
            Utils.SetInputEventsEnables(_shopSlot.gameObject, false);

            // Reverse switch: the shop slot slides down by its own height and is deactivated,
            // while the button zone starts one height below and rises to the origin after 0.2 s,
            // when the slot's 0.2 s move is done.
            showPosition = new Vector3(0.0f,  -_shopSlot.transform.GetComponent<RectTransform>().sizeDelta.y,  0.0f);
            hidePosition = Vector3.zero;

            Utils.KillAllTweens(_shopSlot, false);
            GameObject _shopSlot_tmp = _shopSlot.gameObject;
            _shopSlot.transform.DOLocalMove(showPosition, 0.20f).SetEase(Ease.OutQuad).OnComplete(() => OnSwitchComplete(_shopSlot_tmp));

            _buttonZone.localPosition = new Vector3(0.0f,  -_buttonZone.transform.GetComponent<RectTransform>().sizeDelta.y,  0.0f);
            _buttonZone.gameObject.SetActive(true);
            Utils.SetInputEventsEnables(_buttonZone.gameObject, true);
            Utils.KillAllTweens(_buttonZone, false);
            _buttonZone.transform.DOLocalMove(hidePosition, 0.20f).SetEase(Ease.OutQuad).SetDelay(0.2f).OnStart(PlaySwoosh);
        }
    }

    public void PlaySwoosh() {
        SoundManager.instance.PlaySound("Sound/SoundFX/swoosh");
    }

    /// <summary>
    /// Only the hiding tween calls this, so a callback stored by GoBackAction runs once the
    /// outgoing view is gone, and clearing it keeps it from running twice.
    /// </summary>
    void OnSwitchComplete(GameObject obj) {
        obj.SetActive(false);
        if (_backButtonCallBack != null) {
            _backButtonCallBack(null);
            _backButtonCallBack = null;
        }
    }

    /// <summary>
    /// The sub-header replaces the shared header, while the footer stays.
    /// </summary>
    public override bool NeedHeader { 
            get { 
                return false; 
            } 
        }

    public override bool NeedFooter { 
            get { 
                return true; 
            } 
        }

	/// <summary>
	/// Can be read before Start, so it resolves components to load the background prefab; the
	/// loaded asset itself is returned.
	/// </summary>
	public override GameObject AlternativeBackground { 
			get { 
				ResolveComponents();
				return _BG;
			} 
		}

    /// <summary>
    /// Does nothing until progression is loaded. A null sender, as from ResolveComponents, sets
    /// both values directly; a header event instead animates each changed value over 0.2 s through
    /// Coins and Gems.
    /// </summary>
    public void OnHeaderUpdated(object sender, EventArgs e) {
        if (!ProgressionManager.Instance.IsLoaded) {
            return;
        }

        if (sender == null) {
            _coins = (long)ProgressionManager.Instance.PlayerProgression.Coins;
            _gems = (long)ProgressionManager.Instance.PlayerProgression.Gems;

            _coinText.text = _coins.ToString();
            _gemText.text = _gems.ToString();

            BestFitStaticFont.UpdateFontSize(_coinText);
            BestFitStaticFont.UpdateFontSize(_gemText);
        }else {
            Utils.KillAllTweens(this, false);

            if (Coins != ProgressionManager.Instance.PlayerProgression.Coins) {
                DOTween.To(() => Coins, val => Coins = val, (long)ProgressionManager.Instance.PlayerProgression.Coins, 0.20f);
            }

            if (Gems != ProgressionManager.Instance.PlayerProgression.Gems) {
                DOTween.To(() => Gems, val => Gems = val, (long)ProgressionManager.Instance.PlayerProgression.Gems, 0.20f);
            }
        }
    }

    /// <summary>
    /// Destroys the sub-header made in Awake and unsubscribes, so header updates no longer call
    /// into this destroyed menu.
    /// </summary>
    public void OnDestroy() {
        if (_subHeader != null) {
            GameObject.Destroy(_subHeader);
        }
        MenuManager.Instance.HeaderPanel.HeaderUpdated -= OnHeaderUpdated;
    }

    /// <summary>
    /// Tween target for the coin display; each change bumps the text and refits its font, and an
    /// equal value does nothing.
    /// </summary>
    public long Coins {
        get {
            return _coins;
        }

        set {
            if (value != _coins) {
                Utils.KillAllTweens(_coinText.transform, false);
                Utils.BumpAnim(_coinText.transform);
                _coins = value;
                _coinText.text = value.ToString();
                BestFitStaticFont.UpdateFontSize(_coinText);
            }
        }
    }

    /// <summary>
    /// Works like Coins, for the gem display.
    /// </summary>
    public long Gems {
        get {
            return _gems;
        }

        set {
            if (value != _gems) {
                Utils.KillAllTweens(_gemText.transform, false);
                Utils.BumpAnim(_gemText.transform);
                _gems = value;
                _gemText.text = value.ToString();
                BestFitStaticFont.UpdateFontSize(_gemText);
            }
        }
    }

    /// <summary>
    /// Leaves the menu only from the button view; from the shop view it keeps the callback for
    /// OnSwitchComplete and slides back to the buttons instead.
    /// </summary>
    public override void GoBackAction(CallbackInvoker.EventCallback callBAck) {
        if (_buttonZone.gameObject.activeSelf) {
            base.GoBackAction(callBAck);
        }else {
            _backButtonCallBack = callBAck;
            SwitchZone();
        }
    }

//Class
}
