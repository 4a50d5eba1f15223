/*
 * Records a purchase's ID, time and validation text, serialized to JSON as id, time and
 * validation; all start empty.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

public class IAPRec
{
    [JsonProperty("id")]
    public string purchaseID = string.Empty;
    [JsonProperty("time")]
    public string purchaseTime = string.Empty;
    [JsonProperty("validation")]
    public string ValidatedBy = string.Empty;

    public IAPRec() { }
    public IAPRec(string id, string time)
    {
        this.purchaseID = id;
        this.purchaseTime = time;
    }
}
