/*
 * Holds the chapter tree read from JSON through Newtonsoft's "chapters" key and answers lookups
 * over it. Each lookup walks the chapters, then each chapter's campaigns, then each campaign's
 * dungeons, in list order. Every search is a linear scan that returns the first match, so
 * duplicate ids resolve to the earliest entry. A miss yields null or -1. Ids are compared with
 * string ==, which is ordinal and case-sensitive.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

public class CampaignsDefinition
{
    private List<ChapterDefinition> _chapters = new List<ChapterDefinition>();

    public CampaignsDefinition()
    {
    }

    /// <summary>
    /// The setter replaces the list reference, and every lookup reads _chapters, so lookups see
    /// whatever list was last assigned.
    /// </summary>
    [JsonProperty("chapters")]
    public List<ChapterDefinition> chapters
    {
        get => _chapters;
        set => _chapters = value;
    }

    public DungeonDefinition GetDungeonByID(string dungeonID)
    {
        foreach (ChapterDefinition chapterDefinition in _chapters)
        {
            foreach (CampaignDefinition campaignDefinition in chapterDefinition.Campaigns)
            {
                foreach (DungeonDefinition dungeonDefinition in campaignDefinition.Dungeons)
                {
                    if (dungeonDefinition.Id == dungeonID)
                        return dungeonDefinition;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Walks the same path as GetDungeonByID but returns the campaign whose Dungeons list holds the
    /// matching dungeon.
    /// </summary>
    public CampaignDefinition GetCampaignByDungeonID(string dungeonID)
    {
        foreach (ChapterDefinition chapterDefinition in _chapters)
        {
            foreach (CampaignDefinition campaignDefinition in chapterDefinition.Campaigns)
            {
                foreach (DungeonDefinition dungeonDefinition in campaignDefinition.Dungeons)
                {
                    if (dungeonDefinition.Id == dungeonID)
                        return campaignDefinition;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Indexes the list directly, so an idx below 0 or at or above chapters.Count throws
    /// ArgumentOutOfRangeException rather than returning null.
    /// </summary>
    public ChapterDefinition GetChapter(int idx) => this.chapters[idx];

    public int IndexOf(ChapterDefinition chap) => this.chapters.IndexOf(chap);

    public int GetIndexOfChapterByCampaignID(string campID)
    {
        foreach (ChapterDefinition chapterDefinition in _chapters)
        {
            foreach (CampaignDefinition campaignDefinition in chapterDefinition.Campaigns)
            {
                if (campaignDefinition.Id == campID)
                    return _chapters.IndexOf(chapterDefinition);
            }
        }
        return -1;
    }

    public ChapterDefinition GetChapterByCampaignID(string campID)
    {
        foreach (ChapterDefinition chapterDefinition in _chapters)
        {
            foreach (CampaignDefinition campaignDefinition in chapterDefinition.Campaigns)
            {
                if (campaignDefinition.Id == campID)
                    return chapterDefinition;
            }
        }
        return null;
    }

    public CampaignDefinition GetCampaignByID(string campID)
    {
        foreach (ChapterDefinition chapterDefinition in _chapters)
        {
            foreach (CampaignDefinition campaignDefinition in chapterDefinition.Campaigns)
            {
                if (campaignDefinition.Id == campID)
                    return campaignDefinition;
            }
        }
        return null;
    }

    public int GetIndexOfCampaignByID(string campID)
    {
        foreach (ChapterDefinition chapterDefinition in _chapters)
        {
            foreach (CampaignDefinition campaignDefinition in chapterDefinition.Campaigns)
            {
                if (campaignDefinition.Id == campID)
                    return chapterDefinition.Campaigns.IndexOf(campaignDefinition);
            }
        }
        return -1;
    }
}
