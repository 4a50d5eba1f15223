/*
 * Purchase record mapped to JSON keys: retry count, value and price data, currency amounts, store
 * receipt and signature, device identifiers and offer data. It holds no logic, and several string
 * fields default to empty rather than null.
 */
using Newtonsoft.Json;
using JALTAREL.Core;


public class PurchaseModel
{
    [JsonProperty("retries")]
    public int Retries;

    [JsonProperty("dollarValue")]
    public float DollarValue;

    /// <summary>
    /// Starts as "-1" rather than null.
    /// </summary>
    [JsonProperty("purchaseID")]
    public string PurchaseID = "-1";

    [JsonProperty("purchaseTime")]
    public string PurchaseTime = string.Empty;

    [JsonProperty("hCAmount")]
    public long HCAmount;

    /// <summary>
    /// Serialized under the key "sCAmount", whatever the field is called.
    /// </summary>
    [JsonProperty("sCAmount")]
    public long SCAmout;

    [JsonProperty("price")]
    public string Price = string.Empty;

    [JsonProperty("rawData")]
    public string RawData;

    [JsonProperty("sku")]
    public string Sku;

    [JsonProperty("contentSummary")]
    public string ContentSummary = string.Empty;

    /// <summary>
    /// Serialized under the plain key "signature".
    /// </summary>
    [JsonProperty("signature")]
    public string GoogleSignature;

    [JsonProperty("idfv")]
    public string Idfv_ios;

    [JsonProperty("android_id")]
    public string Android_id;

    [JsonProperty("andAI")]
    public string AndAI;

    [JsonProperty("currencyCode")]
    public string Currency;

    [JsonProperty("rawPrice")]
    public float RawPrice;

    [JsonProperty("offerId")]
    public string OfferId = string.Empty;

    [JsonProperty("timeRec")]
    public string TimeRec;

    [JsonProperty("uReceipt")]
    public string UnityReceipt = string.Empty;

    [JsonProperty("ma")]
    public string Ma;

    [JsonProperty("mam5")]
    public string Mam5;

    [JsonProperty("mas1")]
    public string Mas1;
}
