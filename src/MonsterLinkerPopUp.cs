using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// "Where to find this monster", opened from a monster's pop-up: its DungeonLinker pages through
/// the dungeons that drop the monster, and sets the action button (go to the dungeon, go to a
/// summon that gives it, or just close). Shown once the linker has loaded its first page.
/// </summary>
public class MonsterLinkerPopUp : PopUpGeneric
{
    [SerializeField] private DungeonLinker _dungeonLinker;
    [SerializeField] private LocalizedTextField _title;
    [SerializeField] private Button _actionButton;
    [SerializeField] private LocalizedTextField _actionButtonText;
    /// <summary>
    /// Shown on the action button when it leads to a summon.
    /// </summary>
    [SerializeField] private GameObject _summonIcon;
    [SerializeField] private Button _closingCross;

    public MonsterLinkerPopUp()
    {
        _isReady = false;
    }

    public Button ActionButton
    {
        get { return _actionButton; }
    }

    public MonsterLinkerPopUp Configure(string monsterId)
    {
        _title.LocalizedText = LocalizationManager.Instance.Format("monsterlinker_title", LocalizationManager.Instance.Localize(monsterId));
        _closingCross.onClick.RemoveAllListeners();
        _closingCross.onClick.AddListener(QuitAction);
        _dungeonLinker.Configure(monsterId, this);
        return this;
    }

    public void SetActionButtonText(string key, bool toSummon = false)
    {
        _actionButtonText.LocalizedText = key;
        if (_summonIcon != null)
        {
            _summonIcon.SetActive(toSummon);
        }
    }

    /// <summary>
    /// Called by the DungeonLinker once its first page is loaded.
    /// </summary>
    public void ReadyToShow()
    {
        updateReadystate(true);
    }

    /// <summary>
    /// Leaves the pop-ups for the summon menu, on the first summon shown now that gives the
    /// monster.
    /// </summary>
    public void OpenSummonLinker(string monsterId)
    {
        List<GachaModel> gachas = GachaManager.Instance.FindMonsterInGacha(monsterId);
        PopUpManager.Instance.CloseAllPopUps();
        SummonMenuScript.SummonContext = "Main";
        DeepLinkManager.Instance.TravelTo(gachas.Count > 0 ? "SummonMenu/" + gachas[0].id : "SummonMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
    }

    public void QuitAction()
    {
        OnPopUpDeclined();
        OnPopUpClosed();
    }
}
