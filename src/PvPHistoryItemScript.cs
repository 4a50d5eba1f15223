/*
 * Populates one PvP history row from a fight record. It sets the attack or defence icon, the
 * opponent name and level, the win or loss text, the point change, the opponent strength and how
 * long ago the fight was. The record is kept so the row's replay button can later pass it to the
 * PvP manager, and the button disables itself on first use.
 */
using System;
using UnityEngine.UI;
using UnityEngine;

public class PvPHistoryItemScript : MonoBehaviour
{
    [SerializeField] private Image _attackImage;
    [SerializeField] private Image _defenseImage;
    [SerializeField] private Text _playerNameField;
    [SerializeField] private Text _winLoseText;
    [SerializeField] private Text _opponentStrengthValue;
    [SerializeField] private Text _pointsText;
    [SerializeField] private Text _timerText;
    [SerializeField] private Button _replayButton;
    private PvpHistoric _pvpReplayData;



    public void Init(PvpHistoric HistoryModel)
    {
        // Stored for LaunchPvPReplay, which runs later from the button's click listener.
        _pvpReplayData = HistoryModel;
        _attackImage.gameObject.SetActive(HistoryModel.IsAnAttack);
        _defenseImage.gameObject.SetActive(!HistoryModel.IsAnAttack);

        string format = LocalizationManager.Instance.Localize("pvpnickname_format");
        string levelStr = string.Format(LocalizationManager.Instance.Localize("ally_rank"), HistoryModel.Level);
        _playerNameField.text = string.Format("{0}<color=#6ba9e7> - {1}</color>", LocalizationManager.AutoCaps(HistoryModel.Nickname), levelStr);

        // The colour tag and the $-prefixed key are joined first and the whole string goes through
        // Localize. A loss is red and a win green, and the closing tag is appended afterwards.
        _winLoseText.text = LocalizationManager.Instance.Localize((!HistoryModel.Win ? "<color=#ff0000>" : "<color=#00ff00>") + (!HistoryModel.Win ? "$pvphistory_lose" : "$pvphistory_win"))+"</color>";
        _opponentStrengthValue.text = (HistoryModel.OpponentStrength).ToString();
        // Only a win gets a leading plus sign; a loss shows DeltaScore unchanged, in red.
        _pointsText.text = LocalizationManager.Instance.Localize((!HistoryModel.Win ? "<color=#ff0000>" : "<color=#00ff00>+") + HistoryModel.DeltaScore + " $pvp_points_short")+"</color>";
        _replayButton.onClick.AddListener(LaunchPvPReplay);

        format = LocalizationManager.Instance.Localize("inboxmenu_timeago");
        // Both times are taken in UTC before subtracting, so the elapsed TimeSpan fed into the
        // "time ago" format does not depend on how the fight date is stored.
        _timerText.text = string.Format(format, LocalizationManager.Instance.LocalizeTime(
            DateTime.UtcNow - HistoryModel.DateOfFight.ToUniversalTime()
            , true, true));
    }

    private void LaunchPvPReplay()
    {
        // Disabling the button and removing its listeners keeps a second click from starting
        // another replay.
        _replayButton.interactable = false;
        _replayButton.onClick.RemoveAllListeners();
        PvPManager.Instance.WatchReplay(_pvpReplayData, true);
    }

}
