/*
 * Takes a snapshot of a player's gems, special items, bestiary and monster inventory from a
 * progression model, putting each into a new collection so that adding or removing entries in the
 * model's lists leaves the snapshot unchanged.
 */
using System.Collections.Generic;

public class PlayerProgessBeforeGacha
{
    public long Gems;
    public long FriendCoins;
    public List<SpecialInventoryItem> SpecialItems;
    public List<PlayerMonster> Monsters;
    public HashSet<string> Bestiary;

    public PlayerProgessBeforeGacha(PlayerProgressionModel prog)
    {
        Gems = prog.Gems;
        SpecialItems = new List<SpecialInventoryItem>();
        Bestiary = new HashSet<string>(prog.CompressedData.MonstersBestiary);
        foreach(SpecialInventoryItem item in prog.CompressedData.SpecialItemsInventory)
        {
            // Each item is rebuilt through its copy constructor rather than shared with the model.
            SpecialItems.Add(new SpecialInventoryItem(item));
        }
        Monsters = new List<PlayerMonster>(prog.CompressedData.MonstersInventory);
        
    }
}
