/*
 * Represents rewards as Valuable entries and groups them into a Gift for JSON data. Each Valuable
 * holds a type, an optional special item id or monster, and an amount kept in a SecureValue. It
 * turns these into image ids, texture paths and localized captions. A Gift holds a list of
 * Valuables and sums its diamond and gold amounts. It builds a raw content summary and a
 * player-facing caption, and takes its image from its own override or else its first item.
 * CanClaim checks the gift's total monster amount against the player's free monster slots read
 * from ProgressionManager.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text;

public class Valuable
{
    [JsonProperty("itemType")]
    public ValuableType ItemType;
    [JsonProperty("itemId")]
    public string ItemId;
    [JsonProperty("monster")]
    public NPCMonster MonsterValuable;
    [JsonProperty("amount")]
    public SecureValue<long> Amount = 1L;
    [JsonProperty("image")]
    public string ImageOverride;

    public Valuable(ValuableType type, long amount = 1, string itemId = null)
    {
        ItemType = type;
        ItemId = itemId;
        Amount = amount;
    }

    public Valuable(NPCMonster monster, long amount = 1)
    {
        ItemType = ValuableType.Monster;
        MonsterValuable = monster;
        Amount = amount;
    }

    /// <summary>
    /// Public parameterless constructor that Newtonsoft.Json can use; fields keep their declared
    /// defaults.
    /// </summary>
    public Valuable() { }

    public string ImageTexturePath
    {
        get
        {
            // Monster entries have no item texture, so their path is empty whatever the override.
            if (ItemType == ValuableType.Monster)
            {
                return string.Empty;
            }

            return Utils.ItemTextureFromId(ImageId);
        }
    }

    public string ImageId
    {
        get
        {
            if (!string.IsNullOrEmpty(ImageOverride))
            {
                return ImageOverride;
            }

            return ItemString;
        }
    }

    public string ItemString
    {
        get
        {
            // Special items use their own id, monsters their localized name, and any other type
            // its enum name (for example "Diamond"). That name then serves as localization key and
            // image id.
            switch (ItemType)
            {
                case ValuableType.SpecialItem:
                    return ItemId;
                case ValuableType.Monster:
                    // Expects MonsterValuable to be set for Monster entries.
                    return LocalizationManager.Instance.Localize(MonsterValuable.MonsterId);
                default:
                    return ItemType.ToString();
            }
        }
    }

    public string CaptionWithAmount
    {
        get
        {
            if (ItemType == ValuableType.Monster)
            {
                if (MonsterValuable != null)
                {
                    // Only the monster name is localized; the amount is not passed to Localize
                    // here, unlike the branch below.
                    return Amount + " " + LocalizationManager.Instance.Localize(MonsterValuable.MonsterId);
                }
                return "Invalid Monster";
            }
            else
            {
                // The amount is passed to Localize with the key, so Gold with amount 500 gives
                // "500 " followed by the localized Gold text for 500.
                return Amount + " " + LocalizationManager.Instance.Localize(ItemString, Amount);
            }
        }
    }
}

public class Gift // Can Contain Any Kind Of Valuables
{
    [JsonProperty("id")]
    public SecureValue<string> Id = "undefined";
    [JsonProperty("desc")]
    public string DescOverride;
    [JsonProperty("items")]
    public List<Valuable> Items = new List<Valuable>();
    [JsonProperty("image")]
    public string ImageOverride;

    public Gift()
    {
    }

    public Gift(string id, Valuable val, string imageOverride = null)
    {
        Id = id;
        Items.Add(val);
        ImageOverride = imageOverride;
    }

    /// <summary>
    /// Wraps a single monster with amount 1 and no image override.
    /// </summary>
    public Gift(string id, NPCMonster monster)
    {
        Id = id;
        var mon = new Valuable(monster, 1);
        Items.Add(mon);
    }

    [JsonIgnore]
    public long TotalHC
    {
        get
        {
            // Only Diamond entries count: Diamond 50, Gold 100 and Diamond 25 give 75. An empty
            // list gives 0.
            long total = 0;
            foreach (Valuable val in Items)
            {
                if (val.ItemType == ValuableType.Diamond)
                {
                    total += val.Amount;
                }
            }
            return total;
        }
    }

    [JsonIgnore]
    public long TotalSC
    {
        get
        {
            // Same sum as TotalHC but over Gold entries.
            long total = 0;
            foreach (Valuable val in Items)
            {
                if (val.ItemType == ValuableType.Gold)
                {
                    total += val.Amount;
                }
            }
            return total;
        }
    }

    [JsonIgnore]
    public string ContentSummary
    {
        get
        {
            StringBuilder result = new StringBuilder();
            // A gift with this id is summarized by its id alone, whatever it contains.
            if (Id == "RefillTorch")
            {
                return "RefillTorch";
            }

            // Uses raw ids, not localized text. For example, Gold 100 then a level-5, 3-star
            // monster gives "100 Gold, 1 id-lvl:5-stars:3". The stars part is left out when Stars
            // is 0.
            for (int i = 0; i < Items.Count; i++)
            {
                Valuable val = Items[i];
                if (i > 0)
                {
                    result.Append(", ");
                }

                result.Append(val.Amount);
                result.Append(" ");

                if (val.ItemType == ValuableType.SpecialItem)
                {
                    result.Append(val.ItemId);
                }
                else if (val.ItemType == ValuableType.Monster)
                {
                    result.Append(val.MonsterValuable.MonsterId);
                    result.Append("-lvl:");
                    result.Append(val.MonsterValuable.Level);

                    if (val.MonsterValuable.Stars != 0)
                    {
                        result.Append("-stars:");
                        result.Append(val.MonsterValuable.Stars);
                    }
                }
                else
                {
                    result.Append(val.ItemType);
                }
            }

            return result.ToString();
        }
    }

    public string ImageId
    {
        get
        {
            // Without an override, Items must hold at least one entry.
            return !string.IsNullOrEmpty(ImageOverride) ? ImageOverride : Items[0].ImageId;
        }
    }

    public string ImageTexturePath
    {
        get
        {
            // The override is turned into the path "Items/{override}.png" directly; without it,
            // the first item's path is used.
            return !string.IsNullOrEmpty(ImageOverride) ? string.Format("Items/{0}.png", ImageOverride) : Items[0].ImageTexturePath;
        }
    }

    public string GiftContentCaption
    {
        get
        {
            string str = string.Empty;
            // No items gives an empty string and one item gives its caption alone. Several items
            // give lines each starting "- ", joined by newlines with none after the last.
            if (Items.Count == 0)
            {
                return string.Empty;
            }

            if (Items.Count == 1)
            {
                return Items[0].CaptionWithAmount;
            }

            for (int i = 0; i < Items.Count; i++)
            {
                str += "- " + Items[i].CaptionWithAmount;
                if (i < Items.Count - 1)
                {
                    str += "\n";
                }
            }

            return str;
        }
    }

    public bool CanClaim()
    {
        // Adds up the amounts of all Monster entries, so one entry with amount 3 counts as three
        // monsters.
        long monsterCount = 0;
        foreach (Valuable item in Items)
        {
            if (item.ItemType == ValuableType.Monster)
            {
                monsterCount += item.Amount;
            }
        }

        // For example, 40 slots with 38 monsters owned leaves 2 free, so a gift of 3 monsters
        // cannot be claimed and one of 2 can.
        long freeInventorySlots = ProgressionManager.Instance.PlayerData.TotalMonsterSlot - ProgressionManager.Instance.PlayerData.MonstersInventory.Count;
        return monsterCount <= freeInventorySlots;
    }
}
