/*
 * Holds the server copy of a player's progression. FromClientData copies the shared fields from
 * the client model, derives summary fields, and packs the client's nested data into a compressed
 * JSON string. ToClientData unpacks that string into a new client model and copies the shared
 * fields back. ToClientData does not read Units, Summons or Allies.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ArmsDealer.Model;

public class ServerProgression : CoreProgressionModel
{
    [JsonProperty("summons")]
    public long Summons = 0;

    [JsonProperty("units")]
    public int Units = 0;

    [JsonProperty("compressedData")]
    public string CompressedData = string.Empty;

    [JsonProperty("allies")]
    public List<string> Allies = new List<string>();

    public ServerProgression()
        : base()
    {
    }

    public void FromClientData(PlayerProgressionModel dataModel)
    {
        InvalidClientTime = dataModel.InvalidClientTime;
        // A null nickname becomes "Hero", and the lowercase copy below is taken from that result.
        nickName = dataModel.nickName == null ? "Hero" : dataModel.nickName;
        AllyCode = dataModel.AllyCode;
        FBID = dataModel.FBID;
        FBEmail = dataModel.FBEmail;
        Channel = dataModel.Channel;
        SessionNumber = dataModel.SessionNumber;
        TransactionNumber = dataModel.TransactionNumber;
        XpLevel = dataModel.XpLevel;
        TotalFuseXP = dataModel.TotalFuseXP;
        Coins = dataModel.Coins;
        Gems = dataModel.Gems;
        SaveTime = dataModel.SaveTime;
        CourtesyGems = dataModel.CourtesyGems;
        Purchases = dataModel.Purchases;
        TotalValue = dataModel.TotalValue;
        ABTestPanels = dataModel.ABTestPanels;
        Watermark = dataModel.Watermark;
        FightTokensCheckPoint = dataModel.FightTokensCheckPoint;
        FightTokensTimeSecured = dataModel.FightTokensTimeSecured;
        DeviceModel = dataModel.DeviceModel;

        //------ItemsCount------
        NickNameTL = nickName.ToLower();
        Units = dataModel.CompressedData.MonstersInventory.Count;
        // Summons holds the value of the PremiumSummonMonster challenge counter.
        Summons = dataModel.CompressedData.Challenges.GetValueOfChallengeCounter("PremiumSummonMonster");

        // Clearing first keeps repeated calls from piling up entries; a null friends list leaves
        // Allies empty.
        this.Allies.Clear();
        if (dataModel.CompressedData.Friends != null)
        {
            foreach (var ally in dataModel.CompressedData.Friends)
            {
                this.Allies.Add(ally.objectId);
            }
        }

        this.CompressedData = Utils.ToCompressedJson(dataModel.CompressedData, true, 9);
    }

    public PlayerProgressionModel ToClientData()
    {
        var pm = new PlayerProgressionModel();
        pm.CompressedData = Utils.FromCompressedJson<CompressedProgressionData>(CompressedData, true);
        pm.DeviceModel = DeviceModel;
        pm.InvalidClientTime = InvalidClientTime;
        pm.nickName = nickName;
        pm.FBID = FBID;
        pm.FBEmail = FBEmail;
        pm.AllyCode = AllyCode;
        pm.Channel = Channel;
        pm.SessionNumber = SessionNumber;
        pm.TransactionNumber = TransactionNumber;
        pm.XpLevel = XpLevel;
        pm.TotalFuseXP = TotalFuseXP;
        pm.Coins = Coins;
        pm.Gems = Gems;
        pm.SaveTime = SaveTime;
        pm.CourtesyGems = CourtesyGems;
        pm.Purchases = Purchases;
        pm.TotalValue = TotalValue;
        pm.ABTestPanels = ABTestPanels;
        pm.Watermark = Watermark;
        pm.FightTokensCheckPoint = FightTokensCheckPoint;
        pm.FightTokensTimeSecured = FightTokensTimeSecured;
        // Uses the stored lowercase name when present, otherwise derives it from nickName.
        pm.NickNameTL = !string.IsNullOrEmpty(NickNameTL) ? NickNameTL : nickName.ToLower();

        return pm;
    }
}
