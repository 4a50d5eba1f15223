/*
 * Holds a player's core saved progress: identity strings, session and transaction counters, level,
 * coin and gem balances and the purchase list, each field mapped to a JSON key through Newtonsoft
 * attributes. Courtesy gems are a tracked portion of the gem total. AddGems and SpendGems update
 * both balances together so the courtesy share never exceeds what was added.
 */
using System;
using UnityEngine;
using UnityEngine.Purchasing;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArmsDealer.Model
{
  public class CoreProgressionModel
  {
    [JsonProperty("fightTokensCheckPoint")]
    public SecureValue<double> FightTokensCheckPoint;
    [JsonProperty("fightTokensTimeSecured")]
    public NonRewindableTimeStamp FightTokensTimeSecured;
    [JsonProperty("deviceModel")]
    public string DeviceModel;
    [JsonProperty("watermark")]
    public long Watermark;
    [JsonProperty("invalidTime")]
    public bool InvalidClientTime;
    [JsonProperty("nickname")]
    public string nickName;
    [JsonProperty("nicknameTL")]
    public string NickNameTL;
    [JsonProperty("allyCode")]
    public string AllyCode;
    [JsonProperty("FBID")]
    public string FBID;
    [JsonProperty("FBEmail")]
    public string FBEmail;
    [JsonProperty("saveTime")]
    public DateTime SaveTime;
    [JsonProperty("channel")]
    public int Channel;
    [JsonProperty("sessionNb")]
    public int SessionNumber;
    [JsonProperty("transactionNb")]
    public int TransactionNumber;
    [JsonProperty("level")]
    public SecureValue<long> XpLevel;
    [JsonProperty("fuseXp")]
    public int TotalFuseXP;
    [JsonProperty("coins")]
    public SecureValue<long> Coins;
    [JsonProperty("gems")]
    public SecureValue<long> Gems;
    [JsonProperty("courtesyGems")]
    public SecureValue<long> CourtesyGems;
    [JsonProperty("purchases")]
    public List<PurchaseModel> Purchases;
    [JsonProperty("totalValue")]
    public float TotalValue;
    [JsonProperty("abTestsPanels")]
    public string ABTestPanels;

    /// <summary>
    /// Sets the defaults for a new save: level 1, zero balances, a checkpoint of -1.0, empty
    /// nicknames and an empty purchase list, so callers can append purchases without a null check.
    /// </summary>
    public CoreProgressionModel()
    {
      this.FightTokensCheckPoint = -1.0;
      this.FightTokensTimeSecured = new NonRewindableTimeStamp(DateTime.MinValue);
      this.nickName = string.Empty;
      this.NickNameTL = string.Empty;
      this.SaveTime = DateTime.MinValue.ToUniversalTime();
      this.XpLevel = 1L;
      this.Coins = 0L;
      this.Gems = 0L;
      this.CourtesyGems = 0L;
      this.Purchases = new List<PurchaseModel>();
    }

    /// <summary>
    /// Courtesy gems are counted inside Gems, so a courtesy grant raises both balances by the same
    /// amount.
    /// </summary>
    public void AddGems(long amount, bool courtesy)
    {
      this.Gems = (long) this.Gems + amount;
      if (!courtesy)
        return;
      this.CourtesyGems = (long) this.CourtesyGems + amount;
    }

    /// <summary>
    /// Courtesy gems are spent first, up to what is held. For example, with Gems 50 and
    /// CourtesyGems 10, spending 30 leaves Gems 20 and CourtesyGems 0 and reports 10. Spending 5
    /// instead reports 5 and leaves 5 courtesy gems. The balance is not checked here, so the caller
    /// must validate amount.
    /// </summary>
    public void SpendGems(long amount, out long courtesySpent)
    {
      this.Gems = (long) this.Gems - amount;
      courtesySpent = Math.Min(amount, (long) this.CourtesyGems);
      this.CourtesyGems = (long) this.CourtesyGems - courtesySpent;
    }
  }
}
