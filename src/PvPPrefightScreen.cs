/*
 * Shows the pre-fight PvP screen. The player's nine-monster attack team sits on a 3 by 3 grid next
 * to three monsters of the selected opponent, with level, nickname and team strength for each
 * side. Start copies the saved PvP team into PvPManager.Instance.AttackTeam and builds both zones.
 * ReInit clears both zones and rebuilds them from the current AttackTeam and SelectedOpponent. The
 * back, fight and change-team buttons get listeners when the menu is displayed and lose them when
 * it is left, and every click disables them before it is handled.
 */
using UnityEngine;
using UnityEngine.UI;

public class PvPPrefightScreen : MenuMonoBehaviour
{
    [SerializeField]
    private Button _backButton;
    [SerializeField]
    private Button _fightButton;
    [SerializeField]
    private Button _changeTeamButton;

    [SerializeField]
    private RectTransform _ennemyGridTransform;
    [SerializeField]
    private RectTransform _teamGridTransform;

    [SerializeField]
    private GameObject _opponentInfosGO;

    [SerializeField]
    private Text _playerResume;
    [SerializeField]
    private Text _opponentResume;

    [SerializeField]
    private Text _opponentLevel;
    [SerializeField]
    private Text _playerLevel;

    [SerializeField]
    private LocalizedTextField _opponentStrength;
    [SerializeField]
    private LocalizedTextField _teamStrengthValue;
    [SerializeField]
    private LocalizedTextField __configureTeamLabel;

    /// <summary>
    /// Both grids are created on the first configure call and reused afterwards, so ReInit only has
    /// to clear and refill them.
    /// </summary>
    private MonsterGrid _teamGrid;
    private MonsterGrid _ennemyMonsterGrid;

    #region IMenuMonoBehaviour implementation
    public override void OnDisplayed()
    {
        base.OnDisplayed();
        EnableMenuButtons();
    }

    public override bool NeedFooter
    {
        get
        {
            return false;
        }
    }

    public override bool NeedHeader
    {
        get
        {
            return false;
        }
    }

    public override void OnMenuLeaving()
    {
        base.OnMenuLeaving();
        DisableMenuButtons();
    }

    #endregion

    // Use this for initialization
    void Start()
    {
        // Replaces any attack team PvPManager already held with the saved PvP team, so the screen
        // opens on that team.
        PvPManager.Instance.AttackTeam = ProgressionManager.Instance.GetPvPTeam();
        Debug.Log("Selected opponent : " + PvPManager.Instance.SelectedOpponent.Nickname);

        ConfigureTeamZone();
        ConfigureOpponentZone();

        updateReadystate(true);

    }

    private void ConfigureTeamZone()
    {
        // Lazy creation: only the first call instantiates the grid and hides the configure-team
        // label. Calls from ReInit find the grid already set.
        if (_teamGrid == null)
        {
            _teamGrid = Utils.InstantiatePrefab("MonsterGrid", _teamGridTransform, new Vector3(0f, 0f, 0f)).GetComponent<MonsterGrid>();
            _teamGrid.InitializeGrid(3, 3);
            _teamGrid.transform.localScale = new Vector3(0.85f, 0.85f, 1f);
            __configureTeamLabel.gameObject.SetActive(false);
        }


        // A team is shown only when it has exactly nine monsters. Otherwise the grid stays empty,
        // the strength text is blanked, and the fight button later refuses to start.
        if ((PvPManager.Instance.AttackTeam != null) && (PvPManager.Instance.AttackTeam.Count == 9))
        {
            for (int i = 0; i < 9; i++)
            {
                MenuMonsterCardScript card = MenuMonsterCardScript.Instantiate(PvPManager.Instance.AttackTeam[i], false, null, true);
                card.IsSetUpForPvpMenus = true;
                // Indices 0, 3 and 6 get special text 0 and indices 2, 5 and 8 get special text 2.
                // These are the slots PvPTeamMenu hints as leader and caster, and indices 1, 4 and
                // 7 get neither.
                switch (i)
                {
                    case 0:
                    case 3:
                    case 6:
                        {
                            card.DisplaySpecialText(0);
                        } break;
                    default:
                        break;
                }

                switch (i)
                {
                    case 2:
                    case 5:
                    case 8:
                        {
                            card.DisplaySpecialText(2);
                        } break;
                    default:
                        break;
                }
                card.SetShortClick();
                // Set card on grid
                _teamGrid.SetCard(i, card);
            }
            _playerLevel.text = LocalizationManager.Instance.Localize("monstercard_stats_lvl") + " " + (ProgressionManager.Instance.PlayerProgression.XpLevel);
            _playerResume.text = LocalizationManager.AutoCaps(ProgressionManager.Instance.PlayerProgression.nickName);

            // Strength is computed over the whole nine-monster list, and the font is refitted
            // after the text changes.
            _teamStrengthValue.text = TeamData.ComputeTeamStrength(PvPManager.Instance.AttackTeam).ToString();
            BestFitStaticFont.UpdateFontSize(_teamStrengthValue);
        }
        else
        {
            _teamStrengthValue.text = string.Empty;
        }
    }

    private void ConfigureOpponentZone()
    {
        // Created once as a 1 by 3 grid and reused by later ReInit calls.
        if (_ennemyMonsterGrid == null)
        {
            _ennemyMonsterGrid = Utils.InstantiatePrefab("MonsterGrid", _ennemyGridTransform, new Vector3(0f, 0f, 0f)).GetComponent<MonsterGrid>();
            _ennemyMonsterGrid.InitializeGrid(1, 3);
            _ennemyMonsterGrid.transform.localScale = new Vector3(0.85f, 0.85f, 1f);
        }
        var trimmedTeam = new System.Collections.Generic.List<PlayerMonster>();

        _opponentLevel.text = LocalizationManager.Instance.Localize("monstercard_stats_lvl") + " " + (PvPManager.Instance.SelectedOpponent.Level);
        _opponentResume.text = LocalizationManager.AutoCaps(PvPManager.Instance.SelectedOpponent.Nickname);

        _opponentStrength.text = TeamData.ComputeTeamStrength(PvPManager.Instance.SelectedOpponent.Team).ToString();
        BestFitStaticFont.UpdateFontSizes(_opponentInfosGO);

        // Keeps every third monster starting at index 0. For a nine-monster team that is indices
        // 0, 3 and 6, the leader slots, which yields the three cards placed below.
        for (int i = 0; i < PvPManager.Instance.SelectedOpponent.Team.Count; i += 3)
        {
            trimmedTeam.Add(PvPManager.Instance.SelectedOpponent.Team[i]);
        }

        // Reads trimmedTeam[0] to trimmedTeam[2], so the opponent team must hold at least seven
        // monsters.
        for (int i = 0; i < 3; i++)
        {
            var card = MenuMonsterCardScript.Instantiate(trimmedTeam[i], false, null, true);

            card.DisplaySpecialText(0);
            card.SetShortClick();

            // Set card on grid
            _ennemyMonsterGrid.SetCard(i, card);

        }
    }

    private void ConfigureMonsterBox()
    {

    }

    /// <summary>
    /// Must run after Start, because it clears the grids Start created. It rereads AttackTeam, so a
    /// team assigned there by PvPTeamMenu's save shows up here.
    /// </summary>
    public override void ReInit()
    {
        _teamGrid.ClearCards();
        _ennemyMonsterGrid.ClearCards();
        ConfigureTeamZone();
        ConfigureOpponentZone();
    }

    private void DisableMenuButtons()
    {
        _backButton.onClick.RemoveAllListeners();
        _fightButton.onClick.RemoveAllListeners();
        _changeTeamButton.onClick.RemoveAllListeners();
        _backButton.interactable = false;
        _fightButton.interactable = false;
        _changeTeamButton.interactable = false;
    }

    /// <summary>
    /// Clears listeners before adding them, so repeated calls never stack duplicate handlers on a
    /// button.
    /// </summary>
    private void EnableMenuButtons()
    {
        _backButton.onClick.RemoveAllListeners();
        _fightButton.onClick.RemoveAllListeners();
        _changeTeamButton.onClick.RemoveAllListeners();
        _backButton.onClick.AddListener(delegate()
        {
            this.OnMenuButtonClick("return");
        });
        _fightButton.onClick.AddListener(delegate ()
        {
            this.OnMenuButtonClick("fight");
        });
        _changeTeamButton.onClick.AddListener(delegate ()
        {
            this.OnMenuButtonClick("change");
        });

        _backButton.interactable = true ;
        _changeTeamButton.interactable = true;
        _fightButton.interactable = true;
    }

    private void OnMenuButtonClick(string v)
    {
        // Disabling first keeps a second tap from being handled while a popup or menu change is in
        // progress.
        DisableMenuButtons();
        switch (v)
        {
            case "return":
                // Return
                MenuManager.Instance.PopMenu();
                break;
            case "fight":
                // Fight
                if ((PvPManager.Instance.AttackTeam != null) && (PvPManager.Instance.AttackTeam.Count == 9))
                {
                    // Uses the same nine-monster rule as ConfigureTeamZone. The PvpGamePlayed
                    // challenge is updated before ConfigFight is called.
                    ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("PvpGamePlayed", 1, false, false);
                    PvPManager.Instance.ConfigFight();
                }
                else
                {
                    PopUpManager.Instance.ShowMessage("pvp_notenoughmonsters_title",
                    "pvp_notenoughmonsters_body",
                    "ok_button",
                    -1,
                    PopUpManager.EPopUpAnimation.ScaleUp);
                    // Only this failure path re-enables the buttons here. The other paths leave
                    // them disabled until OnDisplayed runs again.
                    EnableMenuButtons();
                }

                break;
            case "change":
                // ChangeTeam
                MenuManager.Instance.PushMenu("PvPTeamMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
                break;
            default:
                break;
        }
    }
}
