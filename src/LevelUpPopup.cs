/*
 * Shows a level-up celebration. InitializeText fills the level labels, the title, a congratulation
 * line and a four-line stat report comparing this level with the previous one. It then sends a
 * level-up gift to the inbox. Three ray images, found in Start, spin at different rates every
 * frame. The constructor marks the pop-up not ready until InitializeText finishes, and OkAction
 * validates and then closes it.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class LevelUpPopup : PopUpGeneric
{
    private Image _ray1;
    private Image _ray2;
    private Image _ray3;
    /// <summary>
    /// Index into LevelUpBonusPerLevel for the inbox gift, set by InitializeText.
    /// </summary>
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
        // The rays turn at 2.5, about 5.8 and about 8.3 degrees per second, all in the same
        // direction. Each speed is scaled by frame time, so it does not depend on frame rate.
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
        long level = (long)ProgressionManager.Instance.PlayerProgression.XpLevel;
        Text levelLabel1 = Utils.FindComponent<Text>(base.gameObject, "PopUp/Star1/LevelLabel");
        levelLabel1.text = level.ToString();
        Text levelLabel2 = Utils.FindComponent<Text>(base.gameObject, "PopUp/Star2/LevelLabel");
        levelLabel2.text = level.ToString();
        Text titleLabel = Utils.FindComponent<Text>(base.gameObject, "PopUp/Title");
        titleLabel.text = LocalizationManager.Instance.Localize("levelup_title");
        Text detailsLabel = Utils.FindComponent<Text>(base.gameObject, "PopUp/Details");
        // The congratulation text is formatted with XpMax from the player data.
        detailsLabel.text = string.Format(LocalizationManager.Instance.Localize("levelup_congrats"), ProgressionManager.Instance.PlayerData.XpMax);
        StringBuilder stringBuilder = new StringBuilder();
        Text statsLabel = Utils.FindComponent<Text>(base.gameObject, "PopUp/Details2");
        stringBuilder.Append(this.StatReport("levelup_torch", level, GlobalGameConfigManager.Instance.GameConfig.LevelsEnergyMax, statsLabel.fontSize + 2));
        stringBuilder.Append("\n");
        stringBuilder.Append(this.StatReport("levelup_monsters", level, GlobalGameConfigManager.Instance.GameConfig.LevelsNumMonsters, statsLabel.fontSize + 2));
        stringBuilder.Append("\n");
        stringBuilder.Append(this.StatReport("levelup_team_score", level, GlobalGameConfigManager.Instance.GameConfig.LevelsMonsterCost, statsLabel.fontSize + 2));
        stringBuilder.Append("\n");
        stringBuilder.Append(this.StatReport("levelup_friends", level, GlobalGameConfigManager.Instance.GameConfig.LevelsFriendsLimit, statsLabel.fontSize + 2));
        statsLabel.text = stringBuilder.ToString();
        // Level 2 gets the first bonus entry. Lower levels clamp to 0, and levels past the table
        // reuse the last entry; with a four-entry table, level 5 gets index 3.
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
            level.ToString()
        });
        this.updateReadystate(true);
    }

    /// <summary>
    /// Reads this level's value and the previous level's, clamping both indexes to the last array
    /// entry. At level 3 with five values, it compares values[2] with values[1]. At level 10, both
    /// reads hit values[4], the gain is 0 and no green suffix is added. The value and suffix fill
    /// the two slots of the localized line.
    /// </summary>
    private object StatReport(string labelLocKey, long level, int[] values, int fontSize = 50)
    {
        string valueText = string.Format("<color=#000000>{0}</color>", values[(int)Math.Min(level - 1L, (long)(values.Length - 1))]);
        long gain = (long)values[(int)Math.Min(level - 1L, (long)(values.Length - 1))] - (long)values[(int)Math.Min(level - 2L, (long)(values.Length - 1))];
        string arg = string.Empty;
        if (gain != 0L)
        {
            arg = string.Format("<color=#00AA00> (+{0})</color>", gain);
        }
        return string.Format(LocalizationManager.Instance.Localize(labelLocKey), valueText, arg);
    }

    public override void OnPopUpOpened()
    {
        // Passes 5 to the frame rate controller as declared activity before the base opening runs.
        FrameRateController.Instance.DeclareActivity(5f);
        base.OnPopUpOpened();
    }
}
