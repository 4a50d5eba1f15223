using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Level-up celebration showing the new limits and sending the level reward to the inbox.
/// </summary>
public class LevelUpPopup : PopUpGeneric
{
    private Image _ray1;
    private Image _ray2;
    private Image _ray3;
    private long idx;

    public LevelUpPopup()
    {
        this._isReady = false;
    }

    public override bool NeedScalePreviousPopUps
    {
        get
        {
            return false;
        }
    }

    private void Start()
    {
        this._ray1 = Utils.FindComponent<Image>(base.gameObject, "Ray1");
        this._ray2 = Utils.FindComponent<Image>(base.gameObject, "Ray2");
        this._ray3 = Utils.FindComponent<Image>(base.gameObject, "Ray3");
    }

    private void Update()
    {
        // Three rays turn clockwise at different speeds, 2.5, about 5.8 and about 8.3 degrees per
        // second, so they do not line up.
        this._ray1.transform.localEulerAngles += new Vector3(0f, 0f, -Time.deltaTime * 2.5f);
        this._ray2.transform.localEulerAngles += new Vector3(0f, 0f, -Time.deltaTime * 2.321f * 2.5f);
        this._ray3.transform.localEulerAngles += new Vector3(0f, 0f, -Time.deltaTime * 3.321f * 2.5f);
    }

    public void OkAction()
    {
        base.OnPopUpValidated();
        base.OnPopUpClosed();
    }

    public void InitializeText()
    {
        long num = (long)ProgressionManager.Instance.PlayerProgression.XpLevel;
        Text text = Utils.FindComponent<Text>(base.gameObject, "PopUp/Star1/LevelLabel");
        text.text = num.ToString();
        Text text2 = Utils.FindComponent<Text>(base.gameObject, "PopUp/Star2/LevelLabel");
        text2.text = num.ToString();
        Text text3 = Utils.FindComponent<Text>(base.gameObject, "PopUp/Title");
        text3.text = LocalizationManager.Instance.Localize("levelup_title");
        Text text4 = Utils.FindComponent<Text>(base.gameObject, "PopUp/Details");
        text4.text = string.Format(LocalizationManager.Instance.Localize("levelup_congrats"), ProgressionManager.Instance.PlayerData.XpMax);
        StringBuilder stringBuilder = new StringBuilder();
        Text text5 = Utils.FindComponent<Text>(base.gameObject, "PopUp/Details2");
        stringBuilder.Append(this.StatReport("levelup_torch", num, GlobalGameConfigManager.Instance.GameConfig.LevelsEnergyMax, text5.fontSize + 2));
        stringBuilder.Append("\n");
        stringBuilder.Append(this.StatReport("levelup_monsters", num, GlobalGameConfigManager.Instance.GameConfig.LevelsNumMonsters, text5.fontSize + 2));
        stringBuilder.Append("\n");
        stringBuilder.Append(this.StatReport("levelup_team_score", num, GlobalGameConfigManager.Instance.GameConfig.LevelsMonsterCost, text5.fontSize + 2));
        stringBuilder.Append("\n");
        stringBuilder.Append(this.StatReport("levelup_friends", num, GlobalGameConfigManager.Instance.GameConfig.LevelsFriendsLimit, text5.fontSize + 2));
        text5.text = stringBuilder.ToString();
        // Bonus index is level minus 2, clamped to the list: level 1 or 2 gives index 0, and
        // levels past the end reuse the last entry. An empty list fails.
        this.idx = (long)ProgressionManager.Instance.PlayerProgression.XpLevel - 2L;
        if (this.idx < 0L)
        {
            this.idx = 0L;
        }
        if (this.idx >= GlobalGameConfigManager.Instance.GameConfig.LevelUpBonusPerLevel.Count)
        {
            this.idx = (long)(GlobalGameConfigManager.Instance.GameConfig.LevelUpBonusPerLevel.Count - 1);
        }
        InboxManager.Instance.SendGameplayMessage("msg_level_up_title", "msg_level_up_body", "msg_level_up_summary", new Gift("level_up_gift", GlobalGameConfigManager.Instance.GameConfig.LevelUpBonusPerLevel[(int)this.idx], null), new string[]
        {
            num.ToString()
        });
        this.updateReadystate(true);
    }

    /// <summary>
    /// Values are per level, with index level - 1; both indices clamp to the last entry so levels
    /// beyond the table repeat it.
    /// </summary>
    private object StatReport(string labelLocKey, long level, int[] values, int fontSize = 50)
    {
        string text = string.Format("<color=#000000>{0}</color>", values[(int)Math.Min(level - 1L, (long)(values.Length - 1))]);
        // Gain over the previous level; at level 1 the previous index is -1 and fails. Beyond the
        // table the gain is 0 and no "(+n)" is shown.
        long num = (long)values[(int)Math.Min(level - 1L, (long)(values.Length - 1))] - (long)values[(int)Math.Min(level - 2L, (long)(values.Length - 1))];
        string arg = string.Empty;
        if (num != 0L)
        {
            arg = string.Format("<color=#00AA00> (+{0})</color>", num);
        }
        return string.Format(LocalizationManager.Instance.Localize(labelLocKey), text, arg);
    }

    public override void OnPopUpOpened()
    {
        // Keeps the frame rate up for 5 seconds while the rays animate.
        FrameRateController.Instance.DeclareActivity(5f);
        base.OnPopUpOpened();
    }
}
