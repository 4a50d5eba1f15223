/*
 * Serializable chapter node that maps the JSON "id" and "campaigns" keys and gives positional
 * access to its campaigns; GetCampaign throws on an out-of-range index.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

[System.Serializable]
public class ChapterDefinition
{
    [JsonProperty("id")]
    public string Id;
    [JsonProperty("campaigns")]
    public List<CampaignDefinition> Campaigns = new List<CampaignDefinition>();

    public ChapterDefinition()
    {
    }

    public CampaignDefinition GetCampaign(int idx) => this.Campaigns[idx];

    public int IndexOf(CampaignDefinition camp) => this.Campaigns.IndexOf(camp);
}
