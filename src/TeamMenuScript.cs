/*
 * Runs the team-editing screen. Start builds a team panel and a monster box, fits the box into the
 * height left over, fills it with the player's inventory and wires the panel and box events to
 * each other. Clicking a box card puts that monster into the first empty slot of the current team
 * if the cost allows it. Clicking a ticked box card or a team card removes that monster again.
 * Ticks mark box cards whose monster is in the current team. The OK button saves the teams and
 * leaves only when all five slots count as filled.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class TeamMenuScript : MenuMonoBehaviour
{
    // Prefab to show in the Monster Box
    [SerializeField] GameObject _monsterBoxPrefab;

    // Unity Published vars
    [SerializeField] RectTransform _TitleZone;
    [SerializeField] RectTransform _TeamStatZone;
    [SerializeField] RectTransform _TeamPanelZone;
    [SerializeField] RectTransform _MonsterBoxZone;
    [SerializeField] RectTransform _FooterZone;

    [SerializeField] Button _okButton;
    [SerializeField] Button _clearButton;
    [SerializeField] Button _backButton;

    // Scripts
    private TeamPanelScript _teamScript;
    private TeamStatsScript _teamStats;
    private MonsterBox _inventory;

    public Button OkButton
    {
        get { return _okButton; }
    }

    // Use this for initialization
    void Start()
    {
        ResolveGameObjects();
        _clearButton.onClick.AddListener(_teamScript.ResetTeams);
        _okButton.onClick.AddListener(ReturnToMenu);
        _backButton.onClick.AddListener(MenuManager.Instance.PopMenu);
        // The box is fitted into the content height, in unscaled units, that remains after the
        // stats, team panel, OK button and title heights are subtracted.
        _inventory.InitializeAndFitIn(ContentHeight / MenuManager.ReScaleFactor - _TeamStatZone.rect.height - _TeamPanelZone.rect.height - _okButton.transform.GetAs<RectTransform>().rect.height- _TitleZone.rect.height +30,5,true);
        
        
        // The zone takes the box's size only after the fit, so AutoVerticalLayout below spaces the
        // three zones by the box's real size.
        _MonsterBoxZone.sizeDelta = _inventory.transform.GetAs<RectTransform>().sizeDelta;
        Utils.AutoVerticalLayout(ContentHeight / MenuManager.ReScaleFactor, _TitleZone.rect.height, _okButton.transform.GetAs<RectTransform>().rect.height, new RectTransform[] { _TeamStatZone, _TeamPanelZone, _MonsterBoxZone }, 5f);

        _inventory.UpdateCardList(ProgressionManager.Instance.PlayerData.MonstersInventory, ProgressionManager.Instance.PlayerData.FavoriteSorting,false,false,false,false,true,true);
        
        _teamScript.TeamSwitched += UpdateBox;
        _inventory.PageChanged += HandlePageChanged;

        _teamScript.TeamSwitched += _teamStats.UpdateStats;
        _teamScript.TeamChanged += _teamStats.UpdateStats;

        _inventory.Grid.CardClickedOnGrid += HandleCardClickedOnBoxGrid;
        _teamScript.Grid.CardClickedOnGrid += HandleCardClickedOnTeam;
        
        
        // With complete mode off, every saved team is loaded into the panel, including incomplete
        // ones, so they can be edited here.
        _teamScript.SetCompleteTeamsMode(false);
        _teamScript.ShowTeam();

    }

    public override void OnDisplayed()
    {
        base.OnDisplayed();
        if (TutorialManager.Instance.StateIs(TutorialStep.TeamBuildingRail))
        {
            TutorialManager.Instance.OnArrivedInTeamMenu(_inventory, _teamScript);
        }
    }

    // Publish the initialised references
    private void ResolveGameObjects()
    {
        
            // Acts as a one-time guard: the panel and box are created only on the first call. The
            // box prefab loaded from Resources replaces any value set in the inspector.
            if (_teamStats == null)
            {
                _teamStats = _TeamStatZone.GetComponent<TeamStatsScript>();
                _monsterBoxPrefab= Resources.Load<GameObject>("MonsterBox");
                GameObject teamPanel = Utils.InstantiatePrefab("ScreenPrefabs/TeamPanel", _TeamPanelZone.transform, new Vector3(0, -30, 0));
                teamPanel.transform.localScale = new Vector3(0.9f, 0.9f, 1.0f);
                _teamScript = teamPanel.GetComponent<TeamPanelScript>();

                _inventory = Instantiate(_monsterBoxPrefab).GetComponent<MonsterBox>();
                Utils.KeepSizeButChangeParent(_inventory.transform,_MonsterBoxZone.transform, new Vector2(0,0));

             }
        
    }

    private void HandlePageChanged(object sender, System.EventArgs e)
    {
        // A page change shows different cards, so ticks are recomputed against the current team.
        UpdateTicks(_teamScript.CurTeam.GetMonstersTeam());
    }

    private void HandleCardClickedOnBoxGrid(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
    {
        // A ticked card is already in the team, so the click removes it by passing the matching
        // team card to the team handler.
        if (senderCard.Ticked )
        {
            HandleCardClickedOnTeam(_teamScript.Grid.GetCard(senderCard.PlayerMonster), _teamScript.Grid);
            return;
        }

        int index;
        // Only slots 0 to 3 are searched, because slot 4 holds the friend. For example, with a
        // team cost of 40, a monster power of 15 and a MaxCost of 50, the total of 55 is too high,
        // so the message is shown and nothing is added.
        for (index = 0; index < 4; index++)
        {
            if (_teamScript.CurTeam.Monsters[index] == -1)
            {
                if (_teamScript.CurTeam.Cost + senderCard.PlayerMonster.Power > ProgressionManager.Instance.PlayerData.MaxCost )
                {
                    PopUpManager.Instance.ShowMessage("team_score_too_high_title", string.Format(LocalizationManager.Instance.Localize("team_score_too_high_body"), senderCard.PlayerMonster.Power, ProgressionManager.Instance.PlayerData.MaxCost), "ok_button");
                    return;
                }
                
                _teamScript.SetCard(index, senderCard.PlayerMonster);
                // Marks the box card as used, matching what UpdateTicks would set.
                senderCard.SetTicked(false, true);
                GhostMonsterCard.ShowGhostMonsterCard(senderCard, _teamScript.Grid.GetCard(index), true);
                _teamStats.UpdateStats(_teamScript.CurTeam, true);

                break;
            }
        }
        // Index reaches 4 only when the loop found no empty slot, because every other path breaks
        // or returns.
        if (index == 4)
        {
            PopUpManager.Instance.ShowMessage("team_already_filled_title", "team_already_filled_body", "ok_button");
        }
        return;
    }

    private void HandleCardClickedOnTeam(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
    {
        // A card can be missing when the team grid has no card for the clicked monster.
        if (!senderCard)
        {
            return;
        }

        int index = gridSource.IndexOf(senderCard.PlayerMonster);
        // A result of -1 means the monster is not in the grid, and 4 is the friend slot, which is
        // never cleared here.
        if (index != -1 && index != 4)
        {
            GhostMonsterCard.ShowGhostMonsterCard(senderCard, _inventory.Grid.GetCard(senderCard.PlayerMonster), false);
            _teamScript.SetCard(index, null);
            _teamStats.UpdateStats(_teamScript.CurTeam, true);
        }

        UpdateTicks(_teamScript.CurTeam.GetMonstersTeam());
    }

    /// Save the teams
    public void SaveTeam()
    {
        // Teams are written back by position. This lines up because the panel loaded every saved
        // team in non-complete mode.
        for (int teamIndex = 0; teamIndex < _teamScript.TeamLists.Count; ++teamIndex)
        {
            if (ProgressionManager.Instance.PlayerData.MonstersTeams[teamIndex] != null)
            {
                ProgressionManager.Instance.PlayerData.MonstersTeams[teamIndex] = _teamScript.TeamLists[teamIndex];
            }
        }
        int curTeamIndex = ProgressionManager.Instance.PlayerData.IndexOfTeam(_teamScript.CurTeam);
        // IndexOf gives -1 when nothing matches, which is clamped to team 0.
        ProgressionManager.Instance.PlayerData.CurrentTeam = Mathf.Max(curTeamIndex, 0);
        ProgressionManager.Instance.SaveProgressionToDisk(false);
    }
    public void ReturnToMenu()
    {
        // TeamCount always counts the friend slot, so 5 means all four of the player's own slots
        // are filled.
        if (_teamScript.TeamCount() != 5)
        {
            PopUpManager.Instance.ShowMessage("teammenu_teamunvalid_title", "teammenu_teamunvalid_body", "teammenu_teamunvalid_btn");
            return;
        }
        SaveTeam();
        MenuManager.Instance.PopMenu();
    }
    public void UpdateBox(TeamDefinition team, bool showDelta)
    {
        UpdateTicks(team.GetMonstersTeam());
        updateReadystate(true);
    }

    public void UpdateTicks(List<PlayerMonster> monsterListToCheck)
    {
        // Empty grid cells return null and are skipped.
        for (int gridIndex = 0; gridIndex < _inventory.Grid.Length; gridIndex++)
        {
            MenuMonsterCardScript card = _inventory.Grid.GetCard(gridIndex);
            if (card != null)
            {
                card.SetTicked(false, monsterListToCheck.Contains(card.PlayerMonster));
            }
        }
    }

    #region MenuMonoBehaviour

    public override bool NeedHeader
    {
        get { return false; }
    }

    public override bool NeedFooter
    {
        get { return false; }
    }

    #endregion
}
