/*
 * Holds the outcome of one mission: secured amounts for gold, common and rare loot, an optional
 * special item, whether it was cleared, the dungeon played, any dungeon, campaign or chapter it
 * unlocked, and experience gained.
 */
using System;
using UnityEngine;

[Serializable]
public class MissionRecord
{
    public SecureValue<long> GoldAmount = 0L;
    public SecureValue<string> SpecialItem;
    public SecureValue<long> CommonLootNb = 0L;
    public SecureValue<long> RareLootNb = 0L;
	
	/// <summary>
	/// The constructor always overwrites this default with its cleared argument.
	/// </summary>
	public bool Cleared = true;
    public DungeonDefinition theDungeon;
    public DungeonDefinition DungeonUnlocked;
    public CampaignDefinition CampaignUnlocked;
    public ChapterDefinition ChapterUnlocked;
    public bool JustBeenCleared;

    public bool DungeonReturnFlowPassed;

    public bool MonsterRoomMissing;

    public int XpGain;

    public MissionRecord(long gold, long common, long rare, bool cleared, string specialItem, DungeonDefinition dung, DungeonDefinition uldung, CampaignDefinition ulcamp, ChapterDefinition ulchap, int xpGain = 0)
    {
        GoldAmount = gold;
        SpecialItem = specialItem;
        CommonLootNb = common;
        RareLootNb = rare;
        Cleared = cleared;
        // Set only from the unlock arguments: any one non-null unlock marks the record as just
        // cleared, whatever the cleared argument says.
        JustBeenCleared = uldung != null || ulcamp != null || ulchap != null;
        theDungeon = dung;
        DungeonUnlocked = uldung;
        CampaignUnlocked = ulcamp;
        ChapterUnlocked = ulchap;
        XpGain = xpGain;
    }
}
