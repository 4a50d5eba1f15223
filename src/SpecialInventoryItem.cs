/*
 * Stores a special item's id and count in SecureValue wrappers for XML and JSON. The count starts
 * at 1, and the copy constructor takes both values from another item.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

public class SpecialInventoryItem
{
	[XmlAttribute("id")]
    [JsonProperty("id")]
    public SecureValue<string> Id;

	[XmlAttribute("count")]
	[JsonProperty("count")]
	public SecureValue<long> Count = 1;

	public SpecialInventoryItem(SpecialInventoryItem item)
	{
		Id = item.Id;
		Count = item.Count;
	}

	public SpecialInventoryItem(string id)
	{
		Id = id;
		Count = 1;
	}

	public SpecialInventoryItem()
	{
	}
}
