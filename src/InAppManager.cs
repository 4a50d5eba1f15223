/*
 * Runs in-app purchases through a single shared instance. It loads a saved list of offers awaiting
 * purchase, registers SKUs with UnityInAppProxy and listens to its store events, then takes each
 * purchase through server validation, crediting and a chain of popups. Control flows from
 * PurchaseInApp to the proxy, then OnProductPurchaseComplete, ValidateInAppPurchase, the
 * "InAppValidation" game command, PurchaseValidationCallback and
 * CallBackSuccessOfServerValidation, and on through the success, auto-gift and VIP popups to
 * OnPurchaseFlowComplete. _isProcessingAPurchase, _currentOfferToPurchase and
 * _pendingProductToValidate hold the purchase in flight, and OnPurchaseFlowComplete,
 * PromptInAppValidationFailure and ResetPurchaseProcess clear them. PurchaseInApp uses the pending
 * list, so LoadContent must finish first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;



public class InAppManager : InitialLoadable
{
    #region Constructor

    /// <summary>
    /// The constructor is private, and the static field creates the one instance, so callers reach
    /// it only through Instance.
    /// </summary>
    InAppManager()
    {
        _iapReady = false;
    }

    #endregion

    #region Private delegate

    /// <summary>
    /// The callback gets true when the purchase was credited and its popup chain finished, and
    /// false on rejection, cancellation or failure.
    /// </summary>
    public delegate void InAppCallback(bool result);

    #endregion

    #region Static fields

    private static InAppManager _instance = new InAppManager();

    #endregion

    #region Overrides

    public override void LoadContent()
    {
        base.LoadContent();
        // Loading is asynchronous, and completion is signalled only from
        // PendingOfferPurchasesLoaded, so the loader waits for this file read.
        FileManager.Instance.GetJSONObjectAsync<List<Offer>>("pOffs.json", PendingOfferPurchasesLoaded);
    }

    #endregion

    #region private Methods
    /// <summary>
    /// Starts from an empty list and takes the loaded list when the file produced one, so
    /// _offersPendingPurchase is non-null after this runs. Null content leaves the empty list in
    /// place.
    /// </summary>
    private void PendingOfferPurchasesLoaded(string fileName, List<Offer> fileContent)
    {
        if (_offersPendingPurchase == null)
        {
            _offersPendingPurchase = new List<Offer>();
        }
        else
        {
            _offersPendingPurchase.Clear();
        }
        if(fileContent != null)
        {
            _offersPendingPurchase = fileContent;
        }
        OnLoadingComplete();
    }
    #endregion

    #region Properties

    public static InAppManager Instance
    {
        get
        {
            return _instance;
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Clears the per-session purchase state, including _iapReady, so the next Init registers with
    /// the store again. _purchaseCallBack and the pending offers list are kept.
    /// </summary>
    public void ResetForReboot()
    {
        _iapReady = false;
        _waitPurchasePopUp = null;
        _purchaseOrigin = null;
        _allowedToDisplay = false;
        _currentOfferToPurchase = null;
        _pendingProductToValidate = null;
        _isProcessingAPurchase = false;
    }

    /// <summary>
    /// Resets the in-flight purchase state on every call. SKU registration and store initialization
    /// run only while the store has not reported a successful initialization.
    /// </summary>
    public void Init(List<string> skus)
    {
        _allowedToDisplay = false;
        _isProcessingAPurchase = false;
        _pendingProductToValidate = null;
        _currentOfferToPurchase = null;
        if (!_iapReady)
        {
            
            UnityInAppProxy.Instance.PreInitialize();
            foreach (string sku in skus)
            {
                UnityInAppProxy.Instance.RegisterSKU(sku);
            }
            // Removing each handler before adding it keeps a single subscription per event, even
            // when Init runs several times before the store is ready.
            UnityInAppProxy.Instance.StoreInitialized -= new CallbackInvoker.EventCallback(StoreInitialized);
            UnityInAppProxy.Instance.ProductPurchaseComplete -= new CallbackInvoker.EventCallback(OnProductPurchaseComplete);
            UnityInAppProxy.Instance.ProductPurchaseFailed -= new CallbackInvoker.EventCallback(OnProductPurchaseFailed);

            UnityInAppProxy.Instance.StoreInitialized += new CallbackInvoker.EventCallback(StoreInitialized);
            UnityInAppProxy.Instance.ProductPurchaseComplete += new CallbackInvoker.EventCallback(OnProductPurchaseComplete);
            UnityInAppProxy.Instance.ProductPurchaseFailed += new CallbackInvoker.EventCallback(OnProductPurchaseFailed);

            UnityInAppProxy.Instance.Initialize();
        }
    }

    /// <summary>
    /// The result arrives as a boxed bool. On success the handler unsubscribes itself and marks the
    /// store ready. On false it stays subscribed and _iapReady stays false, so a later Init call
    /// tries again.
    /// </summary>
    void StoreInitialized(object param)
    {
        if ((bool)param)
        {
            UnityInAppProxy.Instance.StoreInitialized -= new CallbackInvoker.EventCallback(StoreInitialized);
            _iapReady = true;
        }

    }

    /// <summary>
    /// Returns the proxy's price string, or "N/A" when that string is null or empty.
    /// </summary>
    public string GetFormattedPriceOfInApp(string sku)
    {
        string inAppPrice = UnityInAppProxy.Instance.GetInAppPrice(sku);
        if (string.IsNullOrEmpty(inAppPrice))
        {
            return "N/A";
        }
        return inAppPrice;
    }

    /// <summary>
    /// Rejects with callback(false) while a purchase is being processed or when the offer is null.
    /// Otherwise it stores the offer, origin and callback, shows a loading popup, records the offer
    /// as pending, and asks the proxy to buy it. The outcome arrives later through the proxy events
    /// subscribed in Init.
    /// </summary>
    public void PurchaseInApp(Offer offer, string shopType, InAppCallback callback = null)
    {
        if (_isProcessingAPurchase)
        {
            if (callback != null)
            {
                callback(false);
            }
            return;
        }

        // With a non-zero VRef, this branch shows an error popup and returns without invoking the
        // callback. Closing the popup calls CallUpdateAfterTimeCheat.
        if (ProgressionManager.Instance.PlayerData.VRef != 0)
        {
            string title = "error_nonvalid_vref_title";
            string message = "error_nonvalid_vref_body";
            MessagePopUp popup = PopUpManager.Instance.ShowMessage(title, message, "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp);
            popup.PopUpClosed += UpdateManager.Instance.CallUpdateAfterTimeCheat;
            return;
        }
        if (offer == null)
        {
            Debug.LogError("Offer is null");
            if (callback != null)
            {
                callback(false);
            }
            AnalyticsManager.Instance.TrackErrorEvent(GameAnalyticsSDK.GAErrorSeverity.Critical, "OfferNull", "lost offer reference");
            return;
        }
        // A null callback leaves any previously stored _purchaseCallBack in place.
        if (callback != null)
        {
            _purchaseCallBack = callback;
        }
        _currentOfferToPurchase = offer;
        _purchaseOrigin = shopType;
        
        _waitPurchasePopUp = (LoadingPopUp)PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp);

        _waitPurchasePopUp.Configure("waiting_purchase_info");

        string offerSKU = string.Empty;

        // Only the Google Play SKU of the offer is used for the store purchase.
        offerSKU = offer.InAppIdGooglePlay;
        //Add the offer to the pending purchase list
        if(_offersPendingPurchase.Find( O=>O.Id == offer.Id) == null)
        {
            // The list holds each offer Id at most once and is rewritten to pOffs.json on every
            // addition. A purchase interrupted by a restart can then still be matched in
            // GetPendingOfferToValidate.
            _offersPendingPurchase.Add(offer);
            FileManager.Instance.SaveJSONObject<List<Offer>>("pOffs.json", _offersPendingPurchase);
        }

        UnityInAppProxy.Instance.PurchaseProduct(offerSKU);
    }

    #endregion
    
    #region Private callback implementation

    /// <summary>
    /// Handles store completions, both fresh purchases and ones the platform replays. The product
    /// is stored before any check, so CheckPendingPurchaseValidations can replay it.
    /// Already-processed transactions are finalized without crediting. New ones wait until display
    /// is allowed, are recorded and saved, and then go to server validation, or to the retry popup
    /// when no offer is in memory.
    /// </summary>
    private void OnProductPurchaseComplete(object param)
    {
        Product purchase = (Product)param;
        _pendingProductToValidate = purchase;
        
        if(_isProcessingAPurchase)
        {
            //Ignore platform pending purchase validations until current one is finished
            return;
        }
        _isProcessingAPurchase = true;
        if(!ProgressionManager.Instance.IsInAppRecProcessed(purchase.transactionID))
        {
            // Until CheckPendingPurchaseValidations sets this flag, the purchase is not
            // registered. The lock is released, and _pendingProductToValidate keeps the product
            // for replay.
            if(_allowedToDisplay)
            {
                //register inApp purchase so we can launch validation process later when popup are ok to display
                IAPRec record = new IAPRec(purchase.transactionID, DateTime.UtcNow.ToUniversalTime().ToString());
                // The transaction is recorded with a UTC timestamp and saved to disk before the
                // server is contacted.
                ProgressionManager.Instance.RegisterInApp(record);
                ProgressionManager.Instance.SaveProgressionToDisk(true);
                Debug.Log("Success purchase : ");
                Debug.Log("Transaction ID : " + purchase.transactionID);
                Debug.Log("SKU : " + purchase.definition.storeSpecificId);
                Debug.Log("receipt : " + purchase.receipt);
                
                
                if (_currentOfferToPurchase != null)
                {
                    ValidateInAppPurchase(purchase);
                }
                else
                {
                    //Most likely, this purchase is a leftover from a last play session, when player left the screen before server validation came back
                    ShowRequestInAppValidationPupUp();
                }
            }
            else
            {
                _isProcessingAPurchase = false;
            }
        }
        else
        {
            // Known transaction: the proxy finalizes it, any loading popup closes, and the lock
            // and pending product clear with no second credit.
            UnityInAppProxy.Instance.ValidatePurchaseAndClean(purchase.transactionID);
            if (_waitPurchasePopUp != null)
            {
                _waitPurchasePopUp.Close();
            }
            _isProcessingAPurchase = false;
            _pendingProductToValidate = null;
        }
    }

    /// <summary>
    /// Builds a PurchaseModel from the store metadata, the offer totals and device identifiers, and
    /// sends it as the "InAppValidation" command. The reply arrives in PurchaseValidationCallback.
    /// _currentOfferToPurchase must be set before this runs.
    /// </summary>
    private void ValidateInAppPurchase(Product purchase)
    {
        PurchaseModel purchaseData = new PurchaseModel();
        purchaseData.Price = purchase.metadata.localizedPriceString;        
        purchaseData.ContentSummary = _currentOfferToPurchase.ContentSummary;
        purchaseData.HCAmount = _currentOfferToPurchase.TotalHC;
        purchaseData.SCAmout = _currentOfferToPurchase.TotalSC;
        purchaseData.OfferId = _currentOfferToPurchase.Id;
        purchaseData.PurchaseID = purchase.transactionID;
        purchaseData.Sku = purchase.definition.storeSpecificId;
        purchaseData.DollarValue = _currentOfferToPurchase.DollarValue;        
        purchaseData.AndAI = Utils.GetAndroidAdvertiserID();
        purchaseData.Android_id = Utils.GenerateDeviceUniqueIdentifier();
        purchaseData.Currency = purchase.metadata.isoCurrencyCode;
        purchaseData.RawPrice = (float)purchase.metadata.localizedPrice;
        purchaseData.TimeRec = string.Format("{0:O}", DateTime.Now, DateTimeKind.Utc);
        purchaseData.UnityReceipt = purchase.receipt;
        // The MAC is sent three ways: without colons, as an MD5 of that upper-cased form, and as a
        // SHA1 of the upper-cased form with colons kept. For example, "aa:bb" gives Ma "aabb", the
        // MD5 of "AABB" and the SHA1 of "AA:BB".
        string mac = Utils.GetMACAdress();
        string strippedMac = mac.Replace(":", string.Empty);
        string macMd5 = Utils.Md5Sum(strippedMac.ToUpper());
        string macSHA1 = Utils.HashToSHA1(mac.ToUpper()); 
        purchaseData.Ma = strippedMac;
        purchaseData.Mam5 = macMd5;
        purchaseData.Mas1 = macSHA1;

        ConfigRegistry reg = UpdateManager.GetLocalRegistry();
        // The timeout is 10 unless the server boot config supplies InAppValidationTimeOut.
        float timeout = 10;
        if (reg.ServerBootData != null && reg.ServerBootData.config != null)
        {
            timeout = reg.ServerBootData.config.InAppValidationTimeOut;
        }
        Dictionary<string, object> gameParams = new Dictionary<string, object>();
        gameParams.Add("iAPData", purchaseData);
        gameParams.Add("platform", Utils.GetCurrentPlateform());
        GameCommandManager.RunGameCommand<PurchaseValidationResult>("InAppValidation", gameParams, PurchaseValidationCallback, false, timeout);
    }

    /// <summary>
    /// A user cancel drops the offer from the pending list and resets quietly with callback(false).
    /// Any other reason shows the failure popup, which also reports false but keeps the offer in
    /// the pending list.
    /// </summary>
    private void OnProductPurchaseFailed(object param)
    {
        PurchaseFailureReason failureReason = (PurchaseFailureReason)param;
        Debug.Log("Failed purchase because : " + failureReason);
        if (failureReason == PurchaseFailureReason.UserCancelled)
        {
            RemovePendingOffer(_currentOfferToPurchase.Id);
            ResetPurchaseProcess();
        }
        else
        {
            PromptInAppValidationFailure();
        }
        
    }

    private void WaitPurchaseTime(System.Object e)
    {
        ValidateEditorPurchase();
    }

    /// <summary>
    /// Credits without server validation: it closes the loading popup, removes the pending offer,
    /// increments the transaction count, credits, saves, and starts the success popup chain. No
    /// validation record or analytics is written.
    /// </summary>
    private void ValidateEditorPurchase()
    {
        if (_waitPurchasePopUp != null)
        {
            _waitPurchasePopUp.Close();
        }

        RemovePendingOffer(_currentOfferToPurchase.Id);

        // This VIP level is captured before crediting, so ShowVIPLevelUpPopUp can tell whether the
        // credit raised it.
        _oldVIPLevel = ProgressionManager.Instance.PlayerData.CurrentVIPLevel;

        //Update the transaction number
        ProgressionManager.Instance.PlayerProgression.TransactionNumber++;
        OfferManager.Instance.CreditOffer(_currentOfferToPurchase);
        ProgressionManager.Instance.SaveProgressionToDisk(false);
        ShowSuccesPurchasePopUp(_currentOfferToPurchase);
    }

    /// <summary>
    /// On a failed request, the retry popup is offered while an offer is in memory or any pending
    /// offer remains, and _isProcessingAPurchase stays true. Otherwise the flow fails. A successful
    /// request forwards its typed result.
    /// </summary>
    private void PurchaseValidationCallback(object response, RequestResultType status, string error)
    {
        
        if(status != RequestResultType.Success)
        {
            Debug.Log("purchase validation error :: "+error);
            if (_currentOfferToPurchase != null || (_offersPendingPurchase !=null && _offersPendingPurchase.Count > 0))
            {
                ShowRequestInAppValidationPupUp(); //So we have a better chance to register purchase
            }
            else
            {
                Debug.Log("validation command didn't succeed, run failure");
                PromptInAppValidationFailure(); // else, they won't get a chance to purchase this item.
                return;
            }
        }
        else
        {
            Debug.Log("Validation request is successfull");
            PurchaseValidationResult res = (response as PurchaseValidationResult);
            CallBackSuccessOfServerValidation(res);
        }
    }

    /// <summary>
    /// Uses the in-memory pending product first, then the proxy's WaitingValidationPurchase, and
    /// returns silently when neither exists. With no offer in memory, the offer is resolved from
    /// the product's SKU before the retry popup is configured.
    /// </summary>
    private void ShowRequestInAppValidationPupUp()
    {
        //If a validation fails, we propose user to retry
        Product p = null;
        if(_pendingProductToValidate == null)
        {
            p = UnityInAppProxy.Instance.WaitingValidationPurchase;
        }
        else
        {
            p = _pendingProductToValidate;
        }
        
        if(p == null)
        {
            return;
        }
        if(_currentOfferToPurchase == null)
        {
            _currentOfferToPurchase = GetPendingOfferToValidate(p.definition.storeSpecificId);
        }
        RetryPurchaseValidationPopup popUp = PopUpManager.Instance.PushPopup("RetryPurchaseValidationPopup", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as RetryPurchaseValidationPopup;
        popUp.Configure(p, _currentOfferToPurchase);
    }

    /// <summary>
    /// A null result counts as failure. A result the server marks invalid removes the pending
    /// offer, finalizes the transaction with the proxy and fails. A valid one validates the record,
    /// tracks analytics, credits, saves and starts the success chain.
    /// </summary>
    private void CallBackSuccessOfServerValidation(object param)
    {
        PurchaseValidationResult result = param as PurchaseValidationResult;
        if (result == null)
        {
            AnalyticsManager.Instance.TrackErrorEvent(GameAnalyticsSDK.GAErrorSeverity.Critical, "ResultNull", "Succes validation request with null data");
            UnityEngine.Debug.LogError("Purchase validation data are inconsistent, considering validation failed");
            PromptInAppValidationFailure();
        }
        else
        {
            if (!result.purchaseIsValid)//Purchase is unvalidated by server, might be a hack atttempt, cancel here
            {
                UnityEngine.Debug.Log("server unvalidated purchase, fail validation");
                RemovePendingOffer(_currentOfferToPurchase.Id);
                UnityInAppProxy.Instance.ValidatePurchaseAndClean(result.purchaseID);
                PromptInAppValidationFailure();
                return;
            }

            //Validate inAppRecord
            ProgressionManager.Instance.ValidateInAppRec(result.purchaseID);

            // The product is looked up again by transaction ID for the analytics title, currency
            // and price.
            Product p = UnityInAppProxy.Instance.GetPurchaseByTransactionID(result.purchaseID);
            foreach (Valuable v in _currentOfferToPurchase.Items)
            {
                AnalyticsManager.Instance.TrackResource(TransactionType.Credit, v.ItemType.ToString(), v.Amount, "InAppPurchase", p.metadata.localizedTitle);
            }

            //Keep track of number of HC purchased
            long firstItemAmount = _currentOfferToPurchase.Items[0].Amount;
            int hcAmount;

            if (firstItemAmount > Int32.MaxValue)
            {
                hcAmount = Int32.MaxValue;
            }
            else
            {
                hcAmount = Convert.ToInt32(firstItemAmount);
            }

            PlayerPrefs.SetInt("ppHC", PlayerPrefs.GetInt("ppHC", 0) + hcAmount);

            // This snapshot is taken before CreditOffer, so the VIP popup can compare levels
            // afterwards.
            _oldVIPLevel = ProgressionManager.Instance.PlayerData.CurrentVIPLevel;

            //Update the transaction number
            ProgressionManager.Instance.PlayerProgression.TransactionNumber++;
            OfferManager.Instance.CreditOffer(_currentOfferToPurchase);
            ProgressionManager.Instance.SaveProgressionToDisk(false);
            //Calling after saving because we lose the offer reference otherwise
            RemovePendingOffer(_currentOfferToPurchase.Id);
            UnityInAppProxy.Instance.ValidatePurchaseAndClean(result.purchaseID);
            if (_waitPurchasePopUp != null)
            {
                _waitPurchasePopUp.Close();
            }
            ShowSuccesPurchasePopUp(_currentOfferToPurchase);
            // The business event is sent only when the server returned both a receipt and a
            // signature. The price goes in as whole hundredths by flooring price × 100, so 2.5
            // becomes 250. _purchaseOrigin goes with it.
            if (!string.IsNullOrEmpty(result.receipt) 
                && !string.IsNullOrEmpty(result.signature))
            {                
                GameAnalyticsSDK.GameAnalytics.NewBusinessEventGooglePlay(p.metadata.isoCurrencyCode, Mathf.FloorToInt((float)p.metadata.localizedPrice * 100), p.metadata.localizedTitle, _currentOfferToPurchase.Id, _purchaseOrigin, result.receipt, result.signature);
                Debug.Log("Tracked InApp purchase");
            }
            else
            {
                Debug.Log("Not tracking purchase because of missing data or already tracked one");
            }
        }
    }


    /// <summary>
    /// Failure end point: it closes the loading popup, shows the failure message, fires the stored
    /// callback with false once, and clears the in-flight state. The pending offers list is not
    /// touched.
    /// </summary>
    private void PromptInAppValidationFailure()
    {
        if (_waitPurchasePopUp != null)
        {
            _waitPurchasePopUp.ValidateAndClose();
        }
        //Potential null uihandler, will return a trace in case
        PopUpManager.Instance.ShowMessage("popup_purchase_failed_title", "popup_purchase_failed_body", "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp);
        if (_purchaseCallBack != null)
        {
            _purchaseCallBack(false);
            _purchaseCallBack = null;
        }
        _currentOfferToPurchase = null;
        _pendingProductToValidate = null;
        _isProcessingAPurchase = false;
    }

    /// <summary>
    /// Starts the success chain: confirmation popup, then the auto-gift step, then the VIP step,
    /// then OnPurchaseFlowComplete. The processing lock stays held until that chain ends.
    /// </summary>
    private void ShowSuccesPurchasePopUp(Offer result)
    {
        Debug.Log("Show success purchase popup");

        PurchaseConfirmationPopUp purchaseConfirmationPopUp = (PurchaseConfirmationPopUp)PopUpManager.Instance.PushPopup("ConfirmationOfPurchase", 0f, PopUpManager.EPopUpAnimation.ScaleUp);

        purchaseConfirmationPopUp.Configure(result);

        purchaseConfirmationPopUp.PopUpClosed += new PopUpGeneric.CallbackHandler(ShowAutoGiftPopUp);
    }

    private void ShowAutoGiftPopUp(object sender)
    {

        // Runs only when the FirstPay flag is unset and the config defines an auto-gift reward. It
        // shows the reward popup, sends an inbox message carrying the gift, then sets the flag and
        // saves so this happens once.
        if (!TutorialManager.Instance.IsFirstTimeTutoPlayed("FirstPay") && GlobalGameConfigManager.Instance.GameConfig.autoGiftReward != null)
        {
            RewardPopup rewardPopup = PopUpManager.Instance.PushPopup("RewardPopup", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as RewardPopup;
            rewardPopup.Title = LocalizationManager.Instance.Localize("autogift_popup_title");
            rewardPopup.Caption = LocalizationManager.Instance.Localize("autogift_popup_body");
            rewardPopup.Reward = GlobalGameConfigManager.Instance.GameConfig.autoGiftReward;
            rewardPopup.PopUpClosed += ShowVIPLevelUpPopUp;

            //Send inbox message so player can claim his autogift
            MessageModel autoGiftMessage = new MessageModel();
            autoGiftMessage.Title = "autogift_message_title";
            autoGiftMessage.Body = "autogift_message_body";
            autoGiftMessage.Summary = "autogift_message_summary";
            autoGiftMessage.Gift = new Gift("autoGift", GlobalGameConfigManager.Instance.GameConfig.autoGiftReward);
            autoGiftMessage.sentDate = DateTime.UtcNow;
            autoGiftMessage.MsgType = InboxMessageType.Message; 
            InboxManager.Instance.SendGameplayMessage(autoGiftMessage);

            TutorialManager.Instance.SetFirstTimeTutorial("FirstPay", true);
            ProgressionManager.Instance.SaveProgressionToDisk(false);
        }
        else
        {
            ShowVIPLevelUpPopUp(null);
        }
    }

    private void ShowVIPLevelUpPopUp(object sender)
    {
        // The VIP popup appears only when the level rose above the snapshot taken before
        // crediting, and its close ends the flow. Otherwise the flow ends at once.
        if (ProgressionManager.Instance.PlayerData.CurrentVIPLevel > _oldVIPLevel)
        {
            VIPLevelUpPopup vipPopup = PopUpManager.Instance.PushPopup("VIPLevelUpPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as VIPLevelUpPopup;
            vipPopup.InitializeText(_oldVIPLevel);
            vipPopup.PopUpClosed += OnPurchaseFlowComplete;
        }
        else
        {
            OnPurchaseFlowComplete();
        }
    }

    /// <summary>
    /// Success end point: it clears the purchase state, releases the lock and fires the callback
    /// with true once. The optional sender lets it serve both as a PopUpClosed handler and as a
    /// direct call.
    /// </summary>
    private void OnPurchaseFlowComplete(object sender = null)
    {
        _currentOfferToPurchase = null;
        _pendingProductToValidate = null;
        _isProcessingAPurchase = false;
        if (_purchaseCallBack != null)
        {
            _purchaseCallBack.Invoke(true);
            _purchaseCallBack = null;
        }
    }


    /// <summary>
    /// Runs server validation again for the given product, with origin "RetryPurchase" and a
    /// warning analytics event. A loading popup is pushed only when none is showing.
    /// _currentOfferToPurchase must already be set.
    /// </summary>
    public void RetryInAppPurchaseValidation(UnityEngine.Purchasing.Product product)
    {
        AnalyticsManager.Instance.TrackErrorEvent(GameAnalyticsSDK.GAErrorSeverity.Warning, "RetryPurchaseValidation", "purchase ID :: " + product.transactionID);
        _purchaseOrigin = "RetryPurchase";
        if (!PopUpManager.Instance.HasLoadingPopup())
        {
            _waitPurchasePopUp = (LoadingPopUp)PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp);
            _waitPurchasePopUp.Configure("waiting_purchase_info");
        }
        
        ValidateInAppPurchase(product); 
    }

    #endregion

    #region Public properties

    public bool IAPReady
    {
        get
        {
            return _iapReady;
        }
    }

    #endregion
    
    #region pendingPurchase
    /// <summary>
    /// Removes the offer by Id and rewrites pOffs.json only when a match was found. Unknown Ids do
    /// nothing.
    /// </summary>
    public void RemovePendingOffer(string offerID)
    {
        Offer dataOffer = _offersPendingPurchase.Find(O => O.Id == offerID);
        if(dataOffer != null)
        {
            _offersPendingPurchase.Remove(dataOffer);
            FileManager.Instance.SaveJSONObject<List<Offer>>("pOffs.json", _offersPendingPurchase);
        } 
    }

    /// <summary>
    /// Allows store completions to be processed from now on and replays the product held back while
    /// they were blocked.
    /// </summary>
    public void CheckPendingPurchaseValidations()
    {
        _allowedToDisplay = true;
        if(_pendingProductToValidate != null)
        {
            OnProductPurchaseComplete(_pendingProductToValidate);
        }
    }

    /// <summary>
    /// Looks in the pending list by Google Play SKU first, then falls back to the OfferManager
    /// lookup. It can return null.
    /// </summary>
    private Offer GetPendingOfferToValidate(string sku)
    {
        Offer dataOffer = _offersPendingPurchase.Find(O => O.InAppIdGooglePlay == sku);
        if(dataOffer == null)
        {
            //No pending purchase match, check if we can find a purchase through the sku
            dataOffer = OfferManager.Instance.GetOfferbySKU(sku);
        }
        return dataOffer;
    }
    #endregion

    #region Simple Process management

    /// <summary>
    /// Cancel end point: the same cleanup as a failure, with callback(false) and the loading popup
    /// closed, but no message shown.
    /// </summary>
    public void ResetPurchaseProcess()
    {
        _currentOfferToPurchase = null;
        _pendingProductToValidate = null;
        _isProcessingAPurchase = false;
        if(_purchaseCallBack != null)
        {
            _purchaseCallBack.Invoke(false);
            _purchaseCallBack = null;
        }
        if (_waitPurchasePopUp != null)
        {
            _waitPurchasePopUp.ValidateAndClose();
        }
    }
    #endregion

    #region Fields

    /// <summary>
    /// Set true only by a successful StoreInitialized, and cleared by ResetForReboot.
    /// </summary>
    private bool _iapReady;
    private LoadingPopUp _waitPurchasePopUp;
    /// <summary>
    /// The shop type given to PurchaseInApp, or "RetryPurchase", sent with the business event.
    /// </summary>
    private string _purchaseOrigin;
    /// <summary>
    /// Each end point invokes this callback at most once, then sets it to null.
    /// </summary>
    private InAppCallback _purchaseCallBack;

    //Simple list to hold unvalidated purchases
    private List<Offer> _offersPendingPurchase;
    //We block validation checks until player come on Store tab or offer  
    private bool _allowedToDisplay;

    //Simple purchase to validate process helper members
    private Offer _currentOfferToPurchase;
    /// <summary>
    /// The last store product awaiting processing, kept while processing is blocked so it can be
    /// replayed.
    /// </summary>
    private UnityEngine.Purchasing.Product _pendingProductToValidate;
    /// <summary>
    /// Set in OnProductPurchaseComplete and released by the three end points, by the
    /// blocked-display branch and by the known-transaction branch.
    /// </summary>
    private bool _isProcessingAPurchase;
    /// <summary>
    /// The VIP level captured just before crediting, read by ShowVIPLevelUpPopUp.
    /// </summary>
    int _oldVIPLevel; 



    #endregion

}
