/*
 * Runs one shared stack of UI pop-ups on a canvas. Prefabs are loaded by name, parented under a
 * slot object and pushed onto a list whose last entry is the top; a pushed pop-up is shown only
 * once its optional delay has passed, it reports ready and the loading manager finishes. Showing
 * the top animates it in, shrinks and hides the one beneath, fades the slot background and slides
 * a currency bar in or out, while closing destroys it and restores the new top. Input is switched
 * so only the top pop-up and the currency bar receive events. Queued dialog sequences play through
 * this stack one dialog pop-up at a time. BindToScene must run before any push.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;

using DG.Tweening;

using AssemblyCSharp;

public class PopUpManager {

    /// <summary>
    /// Created eagerly and reached only through Instance, because the constructor is private.
    /// </summary>
    private static PopUpManager _instance = new PopUpManager();

	/// <summary>
	/// Each member name is used as-is as a prefab file name under the Resources folder
	/// PopUpPrefabs, so renaming a member needs a matching prefab rename.
	/// </summary>
	public enum EPopUp {
		TorchOutPopUp,
		LifeOutPopUp,
		WinPopUp,
		SortingPopUp,
		MessagePopUp,
        QuestionPopUp,
        LevelUpPopUp,
		MonsterPopUp,
		LoadingPopUp,
		OfferPopUp,
        MiniShopPopUp,
        RefillPopUp,
        EnterNamePopUp,
        SendGreetingPopUp,
        InboxMessagePopUp
		}

	/// <summary>
	/// QuadFromLeft and ScaleUp use their own fixed durations, while the two Elastic variants use
	/// AnimatePopUp's duration argument.
	/// </summary>
	public enum EPopUpAnimation
	{
		ElasticFromBottom,
		ElasticFromTop,
		QuadFromLeft,
		ScaleUp,
		None
	}

	public delegate void CallbackHandler(object sender);

	/// <summary>
	/// Raised once per shown pop-up in HandleLoadingComplete, after font fitting and before the
	/// appear animation starts.
	/// </summary>
	public event CallbackHandler APopUpGotDisplayed;

	private GameObject _popUpSlot;

	public GameObject PopUpSlot
	{
		get{ return _popUpSlot; }
	}

	/// <summary>
	/// Time.time of the last ClosePopup call made with a non-null pop-up, recorded even when that
	/// pop-up was not on the stack.
	/// </summary>
	private float _lastClose;

	public float LastClose{
		get{ return _lastClose; } 
	}

	private bool _ownedCurrencyVisible;

	/// <summary>
	/// Matches the exact runtime type only, so a subclass of LoadingPopUp is not found; returns the
	/// lowest one on the stack when several exist.
	/// </summary>
	public LoadingPopUp GetLoadingPopup()
	{
		if (_popUpStack == null)
			return null;
		foreach(PopUpGeneric popUp in _popUpStack)
		{
			if (popUp.GetType() == typeof(LoadingPopUp))
				return (LoadingPopUp)popUp;
		}

		return null;
	}

	private GameObject _canvasContext;

	private List<PopUpGeneric> _popUpStack = new List<PopUpGeneric>();

	/// <summary>
	/// The top may still be waiting for its delay or for loading, so a non-null value does not mean
	/// it is visible yet.
	/// </summary>
	public PopUpGeneric CurrentPopUp
	{
		get
		{ 
			if (_popUpStack.Count == 0)
				return null;
			return _popUpStack[_popUpStack.Count - 1];
		}
	}

	public MonsterPopUp OriginOfMonsterLinker;
    

    /// <summary>
    /// The dialog sequence now playing; null means no sequence is active. _currentDialog indexes
    /// into it.
    /// </summary>
    private List<DialogModel> _dialogs = null;
    private EventHandler _dialogCompleteCallback = null;
    private int _currentDialog = 0;
    /// <summary>
    /// These three queues are parallel: ShowDialog enqueues one entry in each and ShowNextDialog
    /// dequeues one from each, so they must always grow and shrink together.
    /// </summary>
    private Queue<List<DialogModel>> _nextDialogs = new Queue<List<DialogModel>>();
    private Queue<FightNode> _nextDialogsFightNodes = new Queue<FightNode>();
    private Queue<EventHandler> _nextDialogCallBacks = new Queue<EventHandler>();

    /// <summary>
    /// Set false on every push and true once a push's delay has run out; HandleLoadingComplete
    /// refuses to show anything while it is false.
    /// </summary>
    private bool _waitDelayReached = false;

    /// <summary>
    /// Clears the stack without destroying its entries and hides the slot, which PushPopup
    /// re-activates. CreatePopUp, PushPopup and UpdateEvents all depend on the references stored
    /// here.
    /// </summary>
    public void BindToScene(GameObject CanvasContext, GameObject PopUpSlot) {
        _popUpSlot = PopUpSlot;
		_canvasContext = CanvasContext;
        _popUpSlot.SetActive(false);
        _popUpStack.Clear();
    }

	public PopUpGeneric PushPopup(EPopUp popUpWanted, float delay = 0.0f, EPopUpAnimation AppearAnimation = EPopUpAnimation.ScaleUp) {
		return PushPopup (this.CreatePopUp(popUpWanted), delay, AppearAnimation);
	}

    public PopUpGeneric PushPopup(string prefabName, float delay = 0.0f, EPopUpAnimation AppearAnimation = EPopUpAnimation.ScaleUp)
    {
        return PushPopup(this.CreatePopUp(prefabName), delay, AppearAnimation);
    }

    /// <summary>
    /// True from the moment a ready pop-up starts waiting on the loading manager until
    /// HandleLoadingComplete shows it.
    /// </summary>
    public bool APopUpIsGoingToPop()
    {
        return popUpCurrentWaiting != null;
    }

    public bool HasLoadingPopup()
    {
        foreach (PopUpGeneric popUp in _popUpStack)
        {
            if (popUp.GetType() == typeof(LoadingPopUp))
                return true;
        }
        return false;
    }

    public bool HasMonsterPopUp()
    {
        foreach (PopUpGeneric popUp in _popUpStack)
        {
            if (popUp.GetType() == typeof(MonsterPopUp))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The pop-up joins the stack and input moves to it at once, even when its display is delayed.
    /// With delay 0.5 it becomes CurrentPopUp immediately but is only subscribed and animated half
    /// a second later through a DOTween delayed call.
    /// </summary>
    public PopUpGeneric PushPopup(GameObject popUp, float delay = 0.0f, EPopUpAnimation AppearAnimation = EPopUpAnimation.ScaleUp)
	{
        if (popUp == null)
            throw new UnityException("Popup cannot be null");
		PopUpGeneric newPopUp = null;
		_popUpSlot.SetActive(true);
		newPopUp = popUp.GetComponent<PopUpGeneric>();
		_popUpStack.Add(newPopUp);

        UpdateEvents();

        _waitDelayReached = false;

        if (delay == 0)
            DisplayPopUpNow(popUp, AppearAnimation);
        else
        {
			// Copies captured by the delayed lambda.
			GameObject tmpGo = popUp;
			EPopUpAnimation popAnimTmp = AppearAnimation;
			DOVirtual.DelayedCall(delay, () => {DisplayPopUpNow(tmpGo, popAnimTmp); });
        }

        
		return newPopUp;
    }

	private EPopUpAnimation _nextAnim = EPopUpAnimation.None;

    /// <summary>
    /// A pop-up that is not ready yet is left waiting here; it is shown only when OnIsReady is
    /// later called with it.
    /// </summary>
    private void DisplayPopUpNow(GameObject PopUp, EPopUpAnimation anim)
    {
        _waitDelayReached = true;
		_nextAnim = anim;

        if (PopUp != null)
		{
			PopUpGeneric popUpTmp = PopUp.GetComponent<PopUpGeneric>();
			if (popUpTmp != null)
			{
				// Every displayed pop-up closing itself goes through ClosePopup.
				popUpTmp.PopUpClosed += HandlePopUpClosed;
				if (popUpTmp.IsReady)
				{
					popUpCurrentWaiting = popUpTmp;
					LoadingManager.Instance.WaitEverythingLoaded(HandleLoadingComplete);
				}
			}
		}
    }

    public void OnIsReady(PopUpGeneric newPopUp)
    {
        popUpCurrentWaiting = newPopUp;
        LoadingManager.Instance.WaitEverythingLoaded(HandleLoadingComplete);
    }

    /// <summary>
    /// A notification for a pop-up that is no longer the top, or that arrives before its delay has
    /// passed, is dropped. In that case popUpCurrentWaiting is left as it was.
    /// </summary>
    private void HandleLoadingComplete()
    {
		LoadingManager.Instance.Unsubscribe(HandleLoadingComplete);
        if (popUpCurrentWaiting != CurrentPopUp || _waitDelayReached == false)
            return;
		popUpCurrentWaiting = null;
        
        if (CurrentPopUp != null)
        {
            BestFitStaticFont.UpdateFontSizes(CurrentPopUp.gameObject);
            if (APopUpGotDisplayed != null)
                APopUpGotDisplayed(this);

            AnimatePopUp(CurrentPopUp.gameObject, _nextAnim);
            // A pop-up asking for this shrinks and hides the one below it; RescaleTopPopUp brings
            // that one back when the top closes.
            if (CurrentPopUp.NeedScalePreviousPopUps)
                ScalePreviousPopUp();

            UpdateFadeAndCurrencyDisplay();
        }


    }

    private PopUpGeneric popUpCurrentWaiting = null;

    private void HandlePopUpClosed(object sender)
    {
        ClosePopup(sender as PopUpGeneric);
    }

    #region Popup Controller

    /// <summary>
    /// The fade is wanted if any stacked pop-up asks for it, but the currency bar depends only on
    /// the top one. Null entries, meaning pop-ups destroyed elsewhere since Unity objects compare
    /// equal to null after Destroy, are removed as they are met. The removal stops at the first
    /// pop-up needing the fade.
    /// </summary>
    private void UpdateFadeAndCurrencyDisplay()
	{
        //FadeScreen
		bool needFade = false;
		for (int i = 0; i < _popUpStack.Count; i++)
		{
			PopUpGeneric popUp = _popUpStack[i];
			if (popUp != null && popUp.NeedBackgroundFade)
			{
				needFade = true;
				break;
			}
            if (popUp == null)
            {
                _popUpStack.RemoveAt(i);
                // Stepping back keeps the element that shifted into slot i from being skipped.
                i--;
            }
		}
        ToggleFadeScreen(needFade, 0f);

        //Ressources

        bool needCurrency = false;
        if (_popUpStack.Count > 0)
        {
            PopUpGeneric current = _popUpStack[_popUpStack.Count - 1];
            if (current.NeedCurrencyDisplayed)
            {
                needCurrency = true;
            }
        }
        ToggleOwnedCurrency(needCurrency);
    }

    /// <summary>
    /// Update inputEvents on views
    /// </summary>
	private void UpdateEvents()
	{
        /// UpdateInputEvents
		if (_popUpStack.Count == 0) {
			// An empty stack gives input back to the whole canvas.
			Utils.SetInputEventsEnables(_canvasContext, true);
		}
		else {
			PopUpGeneric currentPopUp = _popUpStack[_popUpStack.Count - 1];
			if (currentPopUp != null)
			{
				// Disables the whole canvas first, then re-enables the top pop-up's subtree and
				// the currency bar, so the order of these three calls matters.
				Utils.SetInputEventsEnables(_canvasContext, false);
				Utils.SetInputEventsEnables(currentPopUp.gameObject, true);
                Utils.SetInputEventsEnables(UIComponentManager.Instance.OwnedCurrency, true);
			}
		}
	}

	#endregion


	#region Core

    public GameObject CreatePopUp(string popUpWanted)
    {
        GameObject newPopup = null;
        // Instantiates the prefab and hands it to configurePopUp, so the new pop-up arrives
        // inactive under the slot with the slot's size.
        newPopup = this.configurePopUp((GameObject)GameObject.Instantiate(Resources.Load<GameObject>("PopUpPrefabs/" + popUpWanted.ToString())), _popUpSlot);
        return newPopup;
    }

    public GameObject CreatePopUp(EPopUp popUpWanted) {
        return CreatePopUp(popUpWanted.ToString());
    }

    /// <summary>
    /// To call after each popup closed to resoort currencies
    /// </summary>
    private void ToggleOwnedCurrency(bool needCurrency)
	{     
        if (_ownedCurrencyVisible != needCurrency)
		{
			_ownedCurrencyVisible = needCurrency;

			GameObject ownedCur = UIComponentManager.Instance.OwnedCurrency;
			RectTransform ownedCurTr = ownedCur.transform as RectTransform;

            ownedCur.SetActive(true);
            Vector3 pos = ownedCurTr.anchoredPosition;
            pos.y = needCurrency ? -47 : 57;
            Utils.KillAllTweens(ownedCurTr);
            Tweener t = ownedCurTr.DOAnchorPos3D(pos, 0.2f);
            if (!needCurrency)
                t.OnComplete(() => { ownedCur.SetActive(false); });
                        
        }
        // Runs on every call while shown, so the gem count is refreshed even when visibility did
        // not change.
        if (needCurrency)
        {
            Text curText = Utils.FindComponent<Text>(UIComponentManager.Instance.OwnedCurrency, "Text");
            curText.text = ProgressionManager.Instance.PlayerProgression.Gems.ToString();
			UIComponentManager.Instance.OwnedCurrency.transform.FindChild("ButtonMoreDiamonds").gameObject.SetActive(true);
			UIComponentManager.Instance.OwnedCurrency.transform.FindChild("PlusButton").gameObject.SetActive(true);
        }
        
	}	

    /// <summary>
    /// Display or not a black screen depending on the need
    /// </summary>
    /// <param name="dark"></param>
    /// <param name="delay"></param>
    public void ToggleFadeScreen(bool dark = false, float delay = 0.0f, float alphaValue = 0.6f, float duration = 0.2f)
    {
        if (_popUpSlot == null)
            _popUpSlot = GameObject.Find("PopUpSlot");

        Image img = _popUpSlot.GetComponent<Image>();
        Color color = img.color;
        Color endColor = new Color(color.r, color.g, color.b, dark ? alphaValue : 0.0f);
        Utils.KillAllTweens(img);
        img.DOColor(endColor, duration)
                .SetEase(Ease.InQuad)
                .OnComplete(OnToggleFadeScreenDone);
    }

    /// <summary>
    /// Hides the whole slot once a fade ends with nothing left on the stack.
    /// </summary>
    private void OnToggleFadeScreenDone()
    {
        if (CurrentPopUp == null)
            _popUpSlot.SetActive(false);
    }

    /// <summary>
    /// configurePopUp resets the pop-up's scale and size and deactivates it, so it is re-activated
    /// right after. Each branch places the pop-up at its start state before tweening to the centre
    /// or full scale.
    /// </summary>
    private void AnimatePopUp(GameObject popUp, EPopUpAnimation appearAnimation, float duration = 0.8f) {

        FrameRateController.Instance.DeclareActivity(1);
        RectTransform popUpTr = popUp.transform as RectTransform;
        RectTransform popUpParentTr = popUp.transform.parent as RectTransform;

        configurePopUp(popUp, popUpParentTr.gameObject);

        Utils.KillAllTweens(popUpTr);

        Tweener tween = null;
        popUp.SetActive(true);
        switch (appearAnimation)
        {
            case EPopUpAnimation.ElasticFromBottom:
                // Starts one full parent height below the centre; with a 1920-high parent it
                // begins at y -1920 and bounces up to 0.
                popUpTr.anchoredPosition = new Vector2(0, -popUpParentTr.rect.height);
                tween = popUpTr.DOAnchorPos(Vector2.zero, duration)
                    .SetEase(Ease.OutBounce);
                break;
            case EPopUpAnimation.ElasticFromTop:
                popUpTr.anchoredPosition = new Vector2(0, popUpParentTr.rect.height);
                tween = popUpTr.DOAnchorPos(Vector2.zero, duration)
                    .SetEase(Ease.OutBounce);
                break;
            case EPopUpAnimation.QuadFromLeft:
                popUpTr.anchoredPosition = new Vector2(0, 0);
                // From() turns this into a tween from x -960 to the position set on the line
                // above, in a fixed 0.13 s.
                tween = popUpTr.DOAnchorPos(new Vector2(-960, 0), 0.13f)
                    .SetEase(Ease.OutQuad)
                    .From();
                break;
            case EPopUpAnimation.ScaleUp:
                popUpTr.localScale = Vector3.zero;
                tween = popUpTr.DOScale(Vector3.one, 0.2f)
                   .SetEase(Ease.OutQuad);
                break;
            case EPopUpAnimation.None:
            default:
                popUpTr.anchoredPosition = Vector3.zero;
                // A zero-length tween is still created so OnComplete, and with it
                // OnPopUpAnimationEnded, runs for every animation type.
                tween = popUpTr.DOAnchorPos(Vector2.zero, 0f);
                break;
        }

		GameObject tmpPopUp = popUp;
        tween.OnComplete(() => { OnPopUpAnimComplete(tmpPopUp); });
        // OnPopUpOpened runs as soon as the tween starts, well before OnPopUpAnimationEnded.
        tmpPopUp.GetComponent<PopUpGeneric>().OnPopUpOpened();
    }

    private void OnPopUpAnimComplete(GameObject popUp)
    {
        // The pop-up may have been destroyed during its animation, which the Unity null check
        // catches.
        if (popUp != null)
        {
            popUp.GetComponent<PopUpGeneric>().OnPopUpAnimationEnded();
            // Snaps to exactly centred and unscaled in case the tween ended slightly off.
            popUp.transform.localPosition = Vector2.zero;
            popUp.transform.localScale = Vector2.one;
        }
    }

    /// <summary>
    /// Hide a popup, attach it to the parent and fit it to the parent's size.
    /// </summary>
    /// <param name="thePopUp"></param>
    /// <param name="parent"></param>
    /// <returns></returns>
    public GameObject configurePopUp(GameObject thePopUp, GameObject parent)
	{
		if (thePopUp != null)
		{
			RectTransform tr = thePopUp.transform as RectTransform;
			thePopUp.gameObject.SetActive(false);
			thePopUp.transform.SetParent(parent.transform, false);
			tr.localScale = Vector3.one;
			// Copies sizeDelta, not the laid-out rect size, so the match depends on how both
			// RectTransforms are anchored.
			tr.sizeDelta = (parent.transform as RectTransform).sizeDelta;
		}
		return thePopUp;
	}

    #endregion

    #region Stacking

    public void CloseTopPopup() {
        ClosePopup(CurrentPopUp);
    }

    /// <summary>
    /// Define how one popup is removed from the stack and redisplay the next one.
    /// </summary>
    /// <param name="popup"></param>
	public void ClosePopup(PopUpGeneric popup) {
        if (popup == null)
            return;

		_lastClose = Time.time;

		popup.PopUpClosed -= HandlePopUpClosed;

		int indexToClose = _popUpStack.IndexOf(popup);
		if (indexToClose != -1) {
			_popUpStack.RemoveAt(indexToClose);
			Utils.SetInputEventsEnables(popup.gameObject, false);
			this.ClosePopupNow(popup);

			// Restores whichever pop-up is now on top, which ScalePreviousPopUp may have shrunk
			// and deactivated.
			if (_popUpStack.Count >= 1) {
				RescaleTopPopUp();
			}
		}
	}

    public void CloseAllPopUps()
    {
        // Closing always removes index 0, so the loop ends once every stacked pop-up is gone; one
        // destroyed without being closed (its scene gone) is only dropped from the stack.
        while (_popUpStack.Count > 0)
        {
            if (_popUpStack[0] == null)
                _popUpStack.RemoveAt(0);
            else
                ClosePopup(_popUpStack[0]);
        }
    }

    /// <summary>
    /// To call after each popup closed to if was on the stack of popups.
    /// </summary>
    private void RescaleTopPopUp()
	{
        // Called only while the stack holds at least one entry, so this index is valid.
        PopUpGeneric popupToRescale = _popUpStack[_popUpStack.Count - 1];
        GameObject popup = popupToRescale.gameObject;
        // Kills any running shrink tween first, so its OnComplete cannot deactivate the pop-up
        // after it has been restored.
        Utils.KillAllTweens(popup.transform, true);
        popup.SetActive(true);
        
        popup.transform.DOScale(Vector3.one, 0.2f)
            .SetEase(Ease.OutQuad);
    }

    /// <summary>
    /// Reduce the scale of the PopUp before the currentPopUp in the stack
    /// </summary>
    private void ScalePreviousPopUp()
	{
		// Only the pop-up directly under the top is shrunk. Lower ones were already hidden when
		// they were in that position.
		if (_popUpStack.Count > 1)
		{
			PopUpGeneric previous = _popUpStack[_popUpStack.Count - 2];
			if (previous != null)
			{
				Utils.KillAllTweens(previous.transform, true);
                // Shrinks to a quarter size over 0.2 s, then deactivates it so it neither renders
                // nor takes input behind the new top.
                previous.transform.DOScale(new Vector3(0.25f, 0.25f, 1f), 0.2f)
                    .SetEase (Ease.OutQuad)
					.OnComplete(() => {DesableBackGroundedPopUp(previous);});
			
			}		
		}
	}

    private void DesableBackGroundedPopUp(PopUpGeneric previous)
    {
        previous.gameObject.SetActive(false);
    }

    /// <summary>
    /// Destroy a GameObject.
    /// </summary>
    private void ClosePopupNow(PopUpGeneric popup)
    {
        // Detaching before Destroy takes the object out of the slot at once, since Unity only
        // removes destroyed objects at the end of the frame. The fade, currency and input updates
        // then see the stack without it.
        popup.gameObject.SetActive(false);
        popup.transform.SetParent(null, false);
        GameObject.Destroy(popup.gameObject);
        UpdateFadeAndCurrencyDisplay();
        UpdateEvents();
    }

	#endregion

    #region Utilities

    /// <summary>
    /// Configure runs right after the push, even when the display is delayed. The MessagePopUp
    /// prefab must carry a MessagePopUp component, otherwise the cast yields null and Configure
    /// throws.
    /// </summary>
    public MessagePopUp ShowMessage(String title, String body, String button = "ok_button", float popUpSize = -1, EPopUpAnimation animation = EPopUpAnimation.ScaleUp, float delay = 0.0f) {
		MessagePopUp resultPopUp = this.PushPopup(EPopUp.MessagePopUp, delay, animation) as MessagePopUp;
        resultPopUp.Configure(title, body, button, popUpSize);
        return resultPopUp;
    }

    public MessagePopUp ShowImageMessage(String title, String body, string imagePath, float imageHeight = -1, bool positionImageUp = false, String button = "ok_button", float popUpSize = -1, EPopUpAnimation animation = EPopUpAnimation.ScaleUp, float delay = 0.0f)
    {
        MessagePopUp resultPopUp = this.PushPopup(EPopUp.MessagePopUp, delay, animation) as MessagePopUp;
        resultPopUp.Configure(title, body, button, popUpSize, imagePath, imageHeight, positionImageUp);
        return resultPopUp;
    }

    /// <summary>
    /// A null offer shows nothing and returns null, so callers must check the result.
    /// </summary>
    public OfferPopUp ShowOffer(Offer offer, EPopUpAnimation animation = EPopUpAnimation.ScaleUp, float delay = 0.0f, string shop = null)
    {
        if (offer == null)
            return null;
        OfferPopUp resultPopUp = this.PushPopup(EPopUp.OfferPopUp, delay, animation) as OfferPopUp;        
        resultPopUp.Configure(offer, shop);
        return resultPopUp;
    }

    /// <summary>
    /// For diamonds while the store is unreachable, only a message is shown; no mini-shop opens and
    /// neither callback is attached. Otherwise the shop spends the valuable when the player already
    /// owns it, and in every other case offers a store category chosen from the valuable's type.
    /// </summary>
    public void RequestForValuable(String title, String description, Valuable neededValuable, String source, PopUpGeneric.CallbackHandler validated = null, PopUpGeneric.CallbackHandler declined = null, EPopUpAnimation animation = EPopUpAnimation.ScaleUp, float delay = 0.0f)
    {
        if (neededValuable != null && neededValuable.ItemType == ValuableType.Diamond && !InAppManager.Instance.IAPReady)
        {
			PopUpManager.Instance.ShowMessage("inapp_storenotreached_title", "inapp_storenotreached_body");
            return;
        }

        MiniShopPopUp resultPopUp = this.PushPopup(EPopUp.MiniShopPopUp, delay, animation) as MiniShopPopUp;
        if (validated != null)
            resultPopUp.PopUpValidated += validated;       
        if (declined != null)
            resultPopUp.PopUpDeclined += declined;

        if (neededValuable != null && OfferManager.Instance.HasValuable(neededValuable))
            resultPopUp.ConfigureSpendValuableMode(title, description, neededValuable, source);
        else
        {
            string categorieComesFrom;
            switch (neededValuable.ItemType)
            {
                // A special item maps by id: HPBottle gives HealthMiniShop and FireBottle gives
                // TorchMiniShop. Any other id throws NotSupportedException after the mini-shop has
                // already been pushed.
                case ValuableType.SpecialItem://on fait des équivalences avec les items
                    if (neededValuable.ItemId == "HPBottle")
                        categorieComesFrom = "HealthMiniShop";
                    else if (neededValuable.ItemId == "FireBottle")
                        categorieComesFrom = "TorchMiniShop";
                    else
                        throw new System.NotSupportedException();
                    break;

                case ValuableType.Diamond:
                    categorieComesFrom = "DiamondMiniShop";
                    break;

                case ValuableType.Gold:
                    categorieComesFrom = "GoldMiniShop";
                    break;
                default:
                    throw new System.NotSupportedException();
            }
            resultPopUp.ConfigureShopMode(title, description, categorieComesFrom, source, neededValuable);
        }
    }

    public MiniShopPopUp ShowMiniShop(String title, String description, String category, String source, EPopUpAnimation animation = EPopUpAnimation.ScaleUp, float delay = 0.0f)
    {
        MiniShopPopUp resultPopUp = this.PushPopup(EPopUp.MiniShopPopUp, delay, animation) as MiniShopPopUp;

        resultPopUp.ConfigureShopMode(title, description, category, source);

        return resultPopUp;
    }

    public QuestionPopUp ShowQuestionPopUp(string title, string body, string acceptText = "accept_button", string declineText = "decline_button", PopUpGeneric.CallbackHandler validated = null, PopUpGeneric.CallbackHandler declined = null, EPopUpAnimation animation = EPopUpAnimation.ScaleUp, float delay = 0.0f)
    {
        QuestionPopUp resultPopUp = this.PushPopup(EPopUp.QuestionPopUp, delay, animation) as QuestionPopUp;
        resultPopUp.Configure(title, body, acceptText, declineText, validated, declined);
        return resultPopUp;
    }


    /// <summary>
    /// Drops the active and queued dialog sequences without running their callbacks, then closes
    /// every pop-up, dialog pop-ups included.
    /// </summary>
    public void ClearDialogPool()
    {
        _dialogs = null;
        _dialogCompleteCallback = null;
        _fightNode = null;
        _nextDialogs.Clear();
        _nextDialogsFightNodes.Clear();
        _nextDialogCallBacks.Clear();
		CloseAllPopUps();
    }

    private FightNode _fightNode = null;
	private bool _automaticAttractHide = false;
    /// <summary>
    /// Wraps one dialog in a one-item sequence.
    /// </summary>
    public void ShowDialog(DialogModel dialog, EventHandler dialogComplete = null, FightNode fight = null, bool automaticAttractHide = true)
    {
		ShowDialog (new List<DialogModel> (new DialogModel[]{dialog}), dialogComplete, fight, automaticAttractHide);
    }

    /// <summary>
    /// Warms the image cache with each dialog's character image and, when present, its legend
    /// image, so the pop-ups created later do not wait on them.
    /// </summary>
    public void PreCacheDialog(List<DialogModel> dialogs)
    {
        if (dialogs == null) return;
        foreach (DialogModel dialog in dialogs)
        {
            string image = DialogPopupScript.GetCharacterImage(dialog.CharacterName, dialog.Image);
            ImageManager.Instance.PreCache(image);
            if (!string.IsNullOrEmpty(dialog.LegendImage))
            {
                ImageManager.Instance.PreCache(dialog.LegendImage);
            }
        }
    }

    /// <summary>
    /// Queues a sequence and starts it at once only when none is playing; otherwise it waits for
    /// the current one to finish. The attract-hide flag is overwritten by each call, so the latest
    /// caller's value applies to whatever plays next.
    /// </summary>
    public void ShowDialog(List<DialogModel> dialogs, EventHandler dialogComplete = null, FightNode fight = null, bool automaticAttractHide = true)
    {
        _automaticAttractHide = automaticAttractHide;
        _nextDialogs.Enqueue(dialogs);
        _nextDialogCallBacks.Enqueue(dialogComplete);
        _nextDialogsFightNodes.Enqueue(fight);

        if (_dialogs != null && Instance.CurrentPopUp == null)
            _dialogs = null;//kill the dialog before current because it is closing after complete

        if (_dialogs == null)
        {
            ShowNextDialog();
        }
    }

    /// <summary>
    /// A null target, which GameObject.Find returns when no object has that name, leaves the flash
    /// where it was and in its current visibility.
    /// </summary>
    public void SetAttractToGameObject(GameObject gotgt)
    {
        Transform trf = UIComponentManager.Instance.AttractFlash.transform;
        if (gotgt != null)
        {
            trf.position = gotgt.transform.position;
            UIComponentManager.Instance.AttractFlash.SetActive(true);
        }
    }

    private DialogPopupScript _currentDialogPopUp;
    /// <summary>
    /// Sequential dialog showing
    /// </summary>
    private void ShowNextDialog()
    {
        // Also taken when _dialogs is null, which is how ShowDialog starts the first queued
        // sequence.
        if (_dialogs == null || _currentDialog >= _dialogs.Count)
        {
            if (_dialogCompleteCallback != null)
                _dialogCompleteCallback(_dialogs, null);
            _dialogCompleteCallback = null;
            _dialogs = null;
            _fightNode = null;
            _currentDialog = 0;
            if (_currentDialogPopUp != null)
            {
                _currentDialogPopUp.ValidateAndClose();
            }
            _currentDialogPopUp = null;
            if (_nextDialogs.Count > 0)
            {
                _dialogs = _nextDialogs.Dequeue();
                _fightNode = _nextDialogsFightNodes.Dequeue();
                _dialogCompleteCallback = _nextDialogCallBacks.Dequeue();
                if (_automaticAttractHide)   UIComponentManager.Instance.AttractFlash.SetActive(false);
                ShowNextDialog();
            }
            else
            {
                UIComponentManager.Instance.AttractFlash.SetActive(false);
            }
        }
        else
		{
			GameObject thePopUp = CreatePopUp ("DialogPopup");	
			
			DialogPopupScript pu = thePopUp.GetComponent<DialogPopupScript>();

            _currentDialogPopUp = pu;
			
			pu.Configure (_dialogs[_currentDialog]);

            if (!string.IsNullOrEmpty(_dialogs[_currentDialog].Attract))
            {
                GameObject go = GameObject.Find(_dialogs[_currentDialog].Attract);
                SetAttractToGameObject(go);
            }
            else if (_automaticAttractHide) 
            {
                UIComponentManager.Instance.AttractFlash.SetActive(false);
            }

			if (_fightNode != null)
			{
				// Uses the dialog's image name, or the character name when no image is set.
				string imageName = _dialogs[_currentDialog].Image ?? _dialogs[_currentDialog].CharacterName;
				_fightNode.CharacterSpeak(imageName);
			}
			
			// Subscribed before PushPopup also attaches HandlePopUpClosed. Both run when the
			// dialog closes; the second one finds it gone from the stack, so it is removed only
			// once.
			pu.PopUpClosed += HandleDialogPopUpClosed;
			
			PushPopup (thePopUp, 0f, EPopUpAnimation.QuadFromLeft);
		}
    }

    /// <summary>
    /// Closing before advancing means the next dialog is pushed onto a stack that no longer holds
    /// the previous one.
    /// </summary>
    void HandleDialogPopUpClosed(object sender)
    {
        ClosePopup(sender as PopUpGeneric);
		(sender as PopUpGeneric).PopUpClosed -= HandleDialogPopUpClosed;	
		
		_currentDialog++;
		
		ShowNextDialog();
    }

    /// <summary>
    /// Matches the EventHandler signature so it can be attached directly as an event handler.
    /// </summary>
    public void CloseAllCallback(object sender, EventArgs e)
    {
        CloseAllPopUps();
    }

    /// <summary>
    /// CloseAllPopUps empties the stack, so the second close inside ClearDialogPool finds nothing
    /// left to close.
    /// </summary>
    public void ResetForReboot()
    {
        CloseAllPopUps();
        ClearDialogPool();
    }
    #endregion

    public static PopUpManager Instance {
        get {
            return _instance;
        }
    }
    
    private PopUpManager() {
        
    }
}
