/*
 * Shows a popup when a purchase's receipt validation needs attention, and offers to retry
 * validation or to report the purchase to the server and open the support page. Configure stores
 * the product and offer, fills in the localized text with the transaction ID, and wires up the
 * close, retry-option and contact-option buttons. Each of those paths clears the listeners of all
 * four buttons before it acts. Reporting builds a PurchaseModel from the product, the offer and
 * device identifiers, shows a loading popup and sends the "InAppReport" game command.
 * PurchaseReportCallback then closes the popup, which also closes the loading popup, and resets
 * the purchase process.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using GameAnalyticsSDK;
using System.Collections.Generic;
using System;
using UnityEngine.Purchasing;

public class RetryPurchaseValidationPopup : PopUpGeneric
{
    [SerializeField]
    private LocalizedTextField _title;
    [SerializeField]
    private LocalizedTextField _description;
    [SerializeField]
    private Button _retryButton;
    [SerializeField]
    private Button _contactOptionButton;
    [SerializeField]
    private Button _retryOptionButton;
    [SerializeField]
    private Button _closeButton;

    /// <summary>
    /// Set by Configure and read by the report and retry paths; PurchaseReportCallback checks both
    /// for null before use.
    /// </summary>
    Product _product;
    Offer _offer;

    public void Configure(Product product, Offer offer)
    {
        _product = product;
        _offer = offer;

        _title.LocalizedText = "retrypurchase-reportReceipt_title";
        // The localized body is a format string whose first placeholder receives the transaction
        // ID.
        _description.text = string.Format(LocalizationManager.Instance.Localize("retrypurchase-reportReceipt_body"), product.transactionID);

        _contactOptionButton.gameObject.SetActive(true);
        _retryOptionButton.gameObject.SetActive(true);
        // In this mode only the two option buttons are shown; the single retry button is hidden
        // and gets no listener here.
        _retryButton.gameObject.SetActive(false);

        // AddListener appends, so each handler stays registered once only if Close (which removes
        // all listeners) runs before Configure is called again.
        _closeButton.onClick.AddListener(CancelPurchaseRetry);
        _retryOptionButton.onClick.AddListener(RetryPurchase);
        _contactOptionButton.onClick.AddListener(ReportPurchase);
    }

    /// <summary>
    /// Closing without a choice: Close clears listeners and any loading popup, then the in-app
    /// manager's purchase process is reset.
    /// </summary>
    void CancelPurchaseRetry()
    {
        Close();

        InAppManager.Instance.ResetPurchaseProcess();
    }

    private void ReportPurchase()
    {
        // Listeners are cleared first, so further taps during the request cannot start a second
        // report or a retry.
        _retryButton.onClick.RemoveAllListeners();
        _closeButton.onClick.RemoveAllListeners();
        _contactOptionButton.onClick.RemoveAllListeners();
        _retryOptionButton.onClick.RemoveAllListeners();

        // Reuses a loading popup that is already shown, else pushes one; Close later closes
        // whichever one it finds.
        LoadingPopUp loadingPop = PopUpManager.Instance.GetLoadingPopup();
        if (loadingPop == null)
        {
            loadingPop = PopUpManager.Instance.PushPopup("LoadingPopUp") as LoadingPopUp;
            loadingPop.Configure("loading_screen");
        }

        Debug.Log("1 : " + (_product == null));
        Debug.Log("2 : " + (_product.metadata == null));
        Debug.Log("3 : " + (_product.definition == null));

        // Price, currency, receipt, SKU and transaction ID come from the store product; amounts,
        // summary, id and dollar value come from the offer.
        PurchaseModel model = new PurchaseModel();
        
        model.Price = _product.metadata.localizedPriceString;
        model.ContentSummary = _offer.ContentSummary;
        model.HCAmount = _offer.TotalHC;
        model.SCAmout = _offer.TotalSC;
        model.OfferId = _offer.Id;
        model.PurchaseID = _product.transactionID;
        model.Sku = _product.definition.storeSpecificId;
        model.DollarValue = _offer.DollarValue;
        model.AndAI = Utils.GetAndroidAdvertiserID();
        model.Android_id = Utils.GenerateDeviceUniqueIdentifier();
        model.Currency = _product.metadata.isoCurrencyCode;
        model.RawPrice = (float)_product.metadata.localizedPrice;
        // The "O" format gives a round-trip ISO 8601 string of local time.
        model.TimeRec = string.Format("{0:O}", DateTime.Now);
        model.UnityReceipt = _product.receipt;

        string macAdress = Utils.GetMACAdress();

        // Ma keeps the original letter case without colons; the MD5 hash is taken of that string
        // upper-cased, while the SHA1 hash is taken of the upper-cased string with its colons
        // kept, so the two hashes cover different inputs.
        string maSanitized = macAdress.Replace(":", string.Empty);
        string ma = Utils.Md5Sum(maSanitized.ToUpper());
        string mas1 = Utils.HashToSHA1(macAdress.ToUpper());

        model.Ma = maSanitized;
        model.Mam5 = ma;
        model.Mas1 = mas1;

        // The server receives the model under "iAPData" plus the platform; the answer arrives in
        // PurchaseReportCallback.
        Dictionary<string, object> parameterDict = new Dictionary<string, object>();
        parameterDict.Add("iAPData", model);
        parameterDict.Add("platform", Utils.GetCurrentPlateform());
        GameCommandManager.RunGameCommand<string>("InAppReport", parameterDict, PurchaseReportCallback);
    }

    /// <summary>
    /// Only on success is the transaction validated and cleaned, the pending offer dropped and the
    /// support page opened; a failure is logged to analytics. Either way the popup closes and the
    /// purchase process is released.
    /// </summary>
    void PurchaseReportCallback(System.Object response, RequestResultType status, string error)
    {
        if (status == RequestResultType.Success)
        {
            Debug.Log("Success report purchase");

            // Sent as tid in the support link when no product is held.
            string transactionId = "unknown";
            if (_product != null)
            {
                UnityInAppProxy.Instance.ValidatePurchaseAndClean(_product.transactionID);
                transactionId = _product.transactionID;
            }

            if (_offer != null)
            {
                InAppManager.Instance.RemovePendingOffer(_offer.Id);
            }

            string dataBaseId = UpdateManager.GetLocalRegistry().Session.DataBaseId.ToString();
            string email = ProgressionManager.Instance.PlayerProgression.FBEmail ?? string.Empty;

            // Query fields: p platform, u database id, e email (empty when none), h hash of id and
            // email joined, l language suffix, cb a random integer from 0 to 99999, tid
            // transaction id.
            Application.OpenURL(GlobalGameConfigManager.Instance.GameConfig.SUPPORT_ADDRESS
                + "?p=" + WWW.EscapeURL(Utils.GetCurrentPlateform())
                + "&u=" + WWW.EscapeURL(dataBaseId)
                + "&e=" + WWW.EscapeURL(email)
                + "&h=" + WWW.EscapeURL(Utils.HashData(dataBaseId + email))
                + "&l=" + WWW.EscapeURL(LocalizationManager.Instance.LanguageCodeSuffix)
                + "&cb=" + UnityEngine.Random.Range(0, 100000)
                + "&tid=" + WWW.EscapeURL(transactionId)
                + "&feedback=false");

            Close();
        }
        else
        {
            Debug.Log("Failed reporting purchase");
            AnalyticsManager.Instance.TrackErrorEvent(GAErrorSeverity.Critical, "FailReportPurchase", error);

            Close();
        }
        // Runs after either branch, so the purchase process is released after the popup has
        // closed.
        InAppManager.Instance.ResetPurchaseProcess();
    }

    /// <summary>
    /// Clears listeners like the report path, hands the product back to InAppManager for another
    /// validation, then validates and closes through the base class.
    /// </summary>
    void RetryPurchase()
    {
        _retryButton.onClick.RemoveAllListeners();
        _closeButton.onClick.RemoveAllListeners();
        _contactOptionButton.onClick.RemoveAllListeners();
        _retryOptionButton.onClick.RemoveAllListeners();

        InAppManager.Instance.RetryInAppPurchaseValidation(_product);

        ValidateAndClose();
    }

    /// <summary>
    /// Removes every button listener so a later Configure starts clean, reports the close to the
    /// base class, then closes any loading popup left by a report.
    /// </summary>
    public void Close()
    {
        _retryButton.onClick.RemoveAllListeners();
        _closeButton.onClick.RemoveAllListeners();
        _contactOptionButton.onClick.RemoveAllListeners();
        _retryOptionButton.onClick.RemoveAllListeners();

        OnPopUpClosed();

        LoadingPopUp loadingPop = PopUpManager.Instance.GetLoadingPopup();
        if (loadingPop != null)
        {
            loadingPop.Close();
        }
    }
}
