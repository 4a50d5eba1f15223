/*
 * Lets the player build a nine-monster PvP team by moving monsters between an inventory box and a
 * 3 by 3 team grid. PvPManager.Instance.ConfigPrefightMenuForAttack picks attack or defense mode.
 * Start builds the grid (prefilled when a usable nine-monster team exists), then the monster box,
 * then the stats. Clicking an inventory card adds it to the first empty slot, or removes it if it
 * is already ticked, and clicking a team card removes it. Each change refreshes ticks, slot hints
 * and the per-group Dp/Hp totals. Saving stores the team as the attack team, the saved defense
 * team, or both, and writes progression to disk whenever the defense team is written.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PvPTeamMenu : MenuMonoBehaviour
{
    [SerializeField]
    private LocalizedTextField _menuTitle;

    [SerializeField]
    private Button _cancel;

    [SerializeField]
    private LocalizedTextField _actiontButtonText;
    [SerializeField]
    private Button _actionButton;

    [SerializeField]
    private GameObject _togglePanel;
    [SerializeField]
    private Toggle _saveToDefToggle;

    [SerializeField]
    private RectTransform _monsterBoxZone;
    [SerializeField]
    private RectTransform _titleZone;
    [SerializeField]
    private RectTransform _teamZone;
    [SerializeField]
    private RectTransform _bottomZone;

    [SerializeField]
    private RectTransform _teamGridTR;

    /// <summary>
    /// Receives six group totals and the team strength from UpdateTeamStats.
    /// </summary>
    public PvPTeamStatsPanel StatsPanel;

    private MonsterBox _monsterBox;
    /// <summary>
    /// The team being edited; every save in OnMenuButtonClick reads its monsters.
    /// </summary>
    private MonsterGrid _teamGrid;

    #region IMenuMonoBehaviour implementation
    public override void OnDisplayed()
    {
        base.OnDisplayed();

        // While the FirstTimePvP tutorial is not marked played, the buttons stay off until the
        // tutorial dialog finishes and TutorialDialoguefinished enables them.
        if (!TutorialManager.Instance.IsFirstTimeTutoPlayed("FirstTimePvP"))
        {
            PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("firsttime_openPvp2Firsty"), TutorialDialoguefinished);
        }
        else
        {
            EnableMenuButtons();
        }
    }

    private void TutorialDialoguefinished(System.Object sender, System.EventArgs e)
    {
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
        _actiontButtonText.LocalizedText = "pvp_saveteam_button";

        // The same flag sets the title, the toggle visibility and the save behaviour in
        // OnMenuButtonClick.
        _menuTitle.LocalizedText = PvPManager.Instance.ConfigPrefightMenuForAttack ? "pvp_teammenu_attacktitle" : "pvp_teammenu_defensetitle";

        // The team grid must exist before UpdateTeamStats and before any monster box event reaches
        // UpdateTicks, so it is built first.
        ConfigureTeamZone();
        ConfigureMonsterBox();

        _togglePanel.SetActive(PvPManager.Instance.ConfigPrefightMenuForAttack);
        _saveToDefToggle.gameObject.SetActive(PvPManager.Instance.ConfigPrefightMenuForAttack);
        BestFitStaticFont.UpdateFontSizes(_togglePanel);
        UpdateTeamStats();

        updateReadystate(true);
    }

    // 1 Setup preset team
    private void ConfigureTeamZone()
    {
        // Unlike the prefight screen, this creates a new grid on every call. Clicks on its cards
        // go to CardClickedOnTeamZone, which removes the clicked card.
        _teamGrid = Utils.InstantiatePrefab("MonsterGrid", _teamGridTR, new Vector3(0f, 0f, 0f)).GetComponent<MonsterGrid>();

        _teamGrid.InitializeGrid(3, 3);
        _teamGrid.transform.localScale = new Vector3(0.8f, 0.8f, 1f);
        _teamGrid.CardClickedOnGrid += CardClickedOnTeamZone;
        List<PlayerMonster> pvPTeam = ProgressionManager.Instance.GetPvPTeam();
        // Defense mode shows the saved team only if it has exactly nine monsters. Attack mode
        // prefers PvPManager's AttackTeam and falls back to the saved team. With no usable team,
        // the empty slots only get leader and caster hints.
        if (!PvPManager.Instance.ConfigPrefightMenuForAttack && (pvPTeam != null) && (pvPTeam.Count == 9))
        {
            // Build card list
            for (int i = 0; i < 9; i++)
            {
                var card = MenuMonsterCardScript.Instantiate(pvPTeam[i], false, null, true);
                card.IsSetUpForPvpMenus = true;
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
                _teamGrid.SetCard(i, card);
            }
        }
        else if (PvPManager.Instance.ConfigPrefightMenuForAttack)
        {
            if ((PvPManager.Instance.AttackTeam != null) && (PvPManager.Instance.AttackTeam.Count == 9))
            {
                // Example: an AttackTeam of 9 wins even when the saved team also has 9. An
                // AttackTeam of 5 is ignored and the saved team is used if it has 9.
                pvPTeam = PvPManager.Instance.AttackTeam;
            }

            if ((pvPTeam != null) && (pvPTeam.Count == 9))
            {
                // Build card list
                for (int i = 0; i < 9; i++)
                {
                    var card = MenuMonsterCardScript.Instantiate(pvPTeam[i], false, null, true);
                    card.IsSetUpForPvpMenus = true;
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
                    _teamGrid.SetCard(i, card);
                }
            }
            else
            {
                HandleTeamCardSlots();
            }
        }
        else
        {
            HandleTeamCardSlots();
        }
    }

    // 2 Setup Monster box
    private void ConfigureMonsterBox()
    {
        _monsterBox = Utils.InstantiatePrefab("MonsterBox", _monsterBoxZone, new Vector3(0f, 0f, 0f)).GetComponent<MonsterBox>();
        float titleHeight = _titleZone.rect.height;
        float teamHeight = _teamZone.rect.height;
        float buttonHeight = (_actionButton.transform as RectTransform).rect.height;
        // Height left for the box is the content height divided by ReScaleFactor, minus the title,
        // team and button heights, then 30 is added. Example: 1920 / 1.5 = 1280; minus 100, 600
        // and 80 leaves 500, so 530 is passed.
        float availableZoneHeight = ContentHeight / MenuManager.ReScaleFactor - titleHeight - teamHeight - buttonHeight;
        _monsterBox.InitializeAndFitIn(availableZoneHeight + 30, 5, true);
        // The zone takes the fitted box's size so the surrounding layout follows it.
        _monsterBoxZone.sizeDelta = (_monsterBox.transform as RectTransform).sizeDelta;

        _monsterBox.Grid.CardClickedOnGrid += HandleCardClickedOnInventory;
        _monsterBox.PageChanged += HandleMonsterBoxPageChanged;
        // Fills the box from the player's monster inventory using their favorite sorting.
        _monsterBox.UpdateCardList(ProgressionManager.Instance.PlayerData.MonstersInventory,
                                   ProgressionManager.Instance.PlayerData.FavoriteSorting, false, false, false, false, false, true);
    }

    private void HandleMonsterBoxPageChanged(object sender, System.EventArgs e)
    {
        // Ticks are refreshed only when the box holds at least one monster.
        if ((_monsterBox.MonsterList != null) && (_monsterBox.MonsterList.Count > 0))
        {
            UpdateTicks();
        }
    }

    private void HandleCardClickedOnInventory(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
    {
        // A ticked card is already in the team, so the click is treated as a click on its
        // team-grid copy, which removes it.
        if (senderCard.Ticked)
        {
            CardClickedOnTeamZone(_teamGrid.GetCard(senderCard.PlayerMonster), _teamGrid);
        }
        else
        {
            List<PlayerMonster> monstersInGrid = _teamGrid.GetMonstersInGrid();
            // When the grid already reports nine monsters, further additions are ignored without a
            // message.
            if ((monstersInGrid != null) && (_teamGrid.GetMonstersInGrid().Count == 9))
            {
                return;
            }

            // EvoMaterial, FusionMaterial and SellMaterial monsters are refused with a popup, and
            // the team is left unchanged.
            if ((senderCard.Monsterdef.Type == MonsterType.EvoMaterial) ||
                (senderCard.Monsterdef.Type == MonsterType.FusionMaterial) ||
                (senderCard.Monsterdef.Type == MonsterType.SellMaterial))
            {
                PopUpManager.Instance.ShowMessage("pvp_cantselectmonster_title",
                    "pvp_cantselectmonster_body",
                    "ok_button",
                    -1,
                    PopUpManager.EPopUpAnimation.ScaleUp);
                return;
            }

            // Look for an empty slot in teamGrid
            for (int i = 0; i < 9; i++)
            {
                if (_teamGrid.GetCard(i) == null)
                {
                    // Set card on grid
                    var card = MenuMonsterCardScript.Instantiate(senderCard.PlayerMonster, false, null, true);
                    card.IsSetUpForPvpMenus = true;
                    // Unlike the initial fill, the middle indices 1, 4 and 7 get special text -1
                    // explicitly.
                    switch (i)
                    {
                        case 0:
                        case 3:
                        case 6:
                            {
                                card.DisplaySpecialText(0);
                            }
                            break;
                        case 2:
                        case 5:
                        case 8:
                            {
                                card.DisplaySpecialText(2);
                            }
                            break;
                        default:
                            {
                                card.DisplaySpecialText(-1);
                            }
                            break;
                    }
                    
                    // Display ghost
                    _teamGrid.SetCard(i, card);
                    // A ghost card runs from the inventory card to its new grid copy. UpdateTicks
                    // then reflects that the monster is now in the team.
                    GhostMonsterCard.ShowGhostMonsterCard(senderCard, card, true);
                    UpdateTicks();
                    UpdateTeamStats();
                    break;
                }
            }
        }
    }

    private void CardClickedOnTeamZone(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
    {
        // The slot is found by PlayerMonster, so the right slot is cleared even when the card
        // arrives through HandleCardClickedOnInventory.
        int cardIndex = _teamGrid.IndexOf(senderCard.PlayerMonster);
        // The ghost goes from the team card back to the matching inventory card before the slot is
        // cleared.
        GhostMonsterCard.ShowGhostMonsterCard(senderCard, _monsterBox.Grid.GetCard(senderCard.PlayerMonster), false);
        // Unset card from list
        _teamGrid.SetCard(cardIndex, null);
        UpdateTicks();
        // Get LeaderSlot or CasterSlot hints
        HandleTeamCardSlots();
        UpdateTeamStats();
    }

    /// <summary>
    /// Only empty slots are touched: 0, 3 and 6 get the localized leader hint, 2, 5 and 8 the
    /// caster hint, and 1, 4 and 7 a null hint. Occupied slots are left as they are.
    /// </summary>
    private void HandleTeamCardSlots()
    {
        for (int i = 0; i < 9; ++i)
        {
            // Set card on grid
            if (_teamGrid.SlotList[i].Card == null)
            {
                switch (i)
                {
                    case 0:
                    case 3:
                    case 6:
                        {
                            _teamGrid.SlotList[i].HandlePvpHint(LocalizationManager.Instance.Localize("pvp_leader"));
                        }
                        break;
                    case 2:
                    case 5:
                    case 8:
                        {
                            _teamGrid.SlotList[i].HandlePvpHint(LocalizationManager.Instance.Localize("pvp_caster"));
                        }
                        break;
                    default:
                        {
                            _teamGrid.SlotList[i].HandlePvpHint(null);
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// For each inventory slot, the tick follows whether _teamGrid holds a monster with the same
    /// id, matched by id rather than by card instance.
    /// </summary>
    private void UpdateTicks()
    {
        bool noEmptyAllyInTeamGrid = false;
        // Update ticks
        for (int i = 0; i < _monsterBox.Grid.Length; i++)
        {
            // The glow flag is reset to false on each pass and nothing here sets it true, so every
            // slot ends with DisableGlow.
            noEmptyAllyInTeamGrid = false;
            MenuMonsterCardScript card = _monsterBox.Grid.GetCard(i);
            DropSlot slot = _monsterBox.Grid.GetSlot(i);
            if (card != null)
            {
                card.SetTicked(false, _teamGrid.CheckIfContainsById(card.PlayerMonster));
                if (slot.Card != null)
                {
                    noEmptyAllyInTeamGrid = false;
                }
            }
            if (noEmptyAllyInTeamGrid)
            {
                slot.EnableGlow();
            }
            else
            {
                slot.DisableGlow();
            }
        }
    }

    /// <summary>
    /// Removes listeners as well as disabling the buttons, so EnableMenuButtons can add fresh ones
    /// without stacking.
    /// </summary>
    private void DisableMenuButtons()
    {
        _cancel.onClick.RemoveAllListeners();
        _actionButton.onClick.RemoveAllListeners();
        _cancel.interactable = false;
        _actionButton.interactable = false;
    }

    /// <summary>
    /// Adds listeners without clearing first, so it relies on DisableMenuButtons having removed the
    /// old ones. Two calls in a row would attach each handler twice.
    /// </summary>
    private void EnableMenuButtons()
    {
        _cancel.onClick.AddListener(delegate ()
        {
            this.OnMenuButtonClick("return");
        });
        _actionButton.onClick.AddListener(delegate ()
        {
            this.OnMenuButtonClick("save");
        });
        _cancel.interactable = true;
        _actionButton.interactable = true;
    }

    private void OnMenuButtonClick(string v)
    {
        // The team is read before the buttons are disabled, and every branch below works on this
        // list.
        List<PlayerMonster> teamList = _teamGrid.GetMonstersInGrid();
        DisableMenuButtons();
        switch (v)
        {
            case "return":
                // Return
                // First time Playe the tutorial !
                if (!TutorialManager.Instance.IsFirstTimeTutoPlayed("FirstTimePvP"))
                {
                    if ((teamList == null) || (teamList.Count < 9))
                    {
                        PopUpManager.Instance.ShowMessage("pvp_notenoughmonsters_title",
                        "pvp_notenoughmonsters_body",
                        "ok_button",
                        -1,
                        PopUpManager.EPopUpAnimation.ScaleUp);
                        EnableMenuButtons();
                    }
                    else
                    {
                        // Only monster ids are stored, in grid index order, so slot positions are
                        // kept in the saved defense team.
                        int[] defenseTeam = new int[9];

                        for (int i = 0; i < 9; i++)
                        {
                            defenseTeam[i] = teamList[i].Id;
                        }
                        TutorialManager.Instance.SetFirstTimeTutorial("FirstTimePvP", true);
                        ProgressionManager.Instance.PlayerData.PvPTeam = defenseTeam;
                        ProgressionManager.Instance.SaveProgressionToDisk();
                        PvPManager.Instance.OpenPvPHomeMenu(true, false);
                    }
                }
                else
                {
                    MenuManager.Instance.PopMenu();
                }
                break;
            case "save":
                // Save team
                if ((teamList != null) && (teamList.Count == 9))
                {
                    if (PvPManager.Instance.ConfigPrefightMenuForAttack)
                    {
                        // In attack mode the list becomes PvPManager's AttackTeam, which the
                        // prefight screen reads in ReInit.
                        PvPManager.Instance.AttackTeam = teamList;
                        
                        // Send analytics
                        for (int i = 0; i < (teamList.Count); i++)
                        {
                            if (ProgressionManager.Instance.PlayerData.PvPTeam[i] != teamList[i].Id)
                            {
                                AnalyticsManager.Instance.TrackDesign("ChangeAttackTeam", TeamData.ComputeTeamStrength(teamList), new string[0]);
                                break;
                            }
                        }
                    }

                    // Defense mode always writes the defense team. Attack mode writes it only when
                    // the save-to-defense toggle is on, and the analytics event name tells the two
                    // cases apart.
                    if (!PvPManager.Instance.ConfigPrefightMenuForAttack || _saveToDefToggle.isOn)
                    {
                        if (!PvPManager.Instance.ConfigPrefightMenuForAttack)
                            AnalyticsManager.Instance.TrackDesign("SetDefenseTeamFromMenu",
                                                                  TeamData.ComputeTeamStrength(teamList), new string[0]);
                        else if (_saveToDefToggle.isOn)
                            AnalyticsManager.Instance.TrackDesign("SetDefenseTeamFromPreFight",
                                                                  TeamData.ComputeTeamStrength(teamList), new string[0]);
                        int[] defenseTeam = new int[9];

                        for (int i = 0; i < 9; i++)
                        {
                            defenseTeam[i] = teamList[i].Id;
                        }
                        if (!TutorialManager.Instance.IsFirstTimeTutoPlayed("FirstTimePvP"))
                        {
                            TutorialManager.Instance.SetFirstTimeTutorial("FirstTimePvP", true);
                        }
                        // The challenge update, the stored ids and the disk save all sit behind
                        // the nine-monster check above.
                        ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("DefenseTeamSet", 1, false, false);
                        ProgressionManager.Instance.PlayerData.PvPTeam = defenseTeam;
                        ProgressionManager.Instance.SaveProgressionToDisk();
                    }
                    // Attack mode goes back to the previous menu; defense mode opens the PvP home
                    // menu.
                    if (PvPManager.Instance.ConfigPrefightMenuForAttack)
                    {
                        MenuManager.Instance.PopMenu();
                    } else
                    {
                        PvPManager.Instance.OpenPvPHomeMenu(true, false);
                    }
                }
                else
                {
                    PopUpManager.Instance.ShowMessage("pvp_notenoughmonsters_title",
                                                      "pvp_notenoughmonsters_body",
                                                      "ok_button",
                                                      -1,
                                                      PopUpManager.EPopUpAnimation.ScaleUp);
                    EnableMenuButtons();
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Sums Dp and Hp over index groups 0-2, 3-5 and 6-8 into stats[0..1], stats[2..3] and
    /// stats[4..5], and empty slots add nothing. Example: slot 0 with Dp 10, Hp 50 and slot 2 with
    /// Dp 5, Hp 30 give stats[0] = 15 and stats[1] = 80. The running sums then reset at index 2.
    /// </summary>
    private void UpdateTeamStats()
    {
        int dp = 0;
        int hp = 0;
        int[] stats = new int[6];
        if (_teamGrid.SlotList == null)
        {
            // Without a slot list, all six totals and the strength are sent as 0.
            StatsPanel.UpdateStats(new int[6], 0);
        }
        else
        {
            for (int index = 0; index < 9; ++index)
            {
                MenuMonsterCardScript menuCard = _teamGrid.GetCard(index);
                if (index <= 2)
                {
                    if ((menuCard != null) && (menuCard.PlayerMonster != null))
                    {
                        dp += menuCard.PlayerMonster.Dp;
                        hp += menuCard.PlayerMonster.Hp;
                    }
                    if (index == 2)
                    {
                        stats[0] = dp;
                        stats[1] = hp;
                        dp = 0;
                        hp = 0;
                    }
                }
                else if (index <= 5)
                {
                    if ((menuCard != null) && (menuCard.PlayerMonster != null))
                    {
                        dp += menuCard.PlayerMonster.Dp;
                        hp += menuCard.PlayerMonster.Hp;
                    }
                    if (index == 5)
                    {
                        stats[2] = dp;
                        stats[3] = hp;
                        dp = 0;
                        hp = 0;
                    }
                }
                else
                {
                    if ((menuCard != null) && (menuCard.PlayerMonster != null))
                    {
                        dp += menuCard.PlayerMonster.Dp;
                        hp += menuCard.PlayerMonster.Hp;
                    }
                    if (index == 8)
                    {
                        stats[4] = dp;
                        stats[5] = hp;
                        dp = 0;
                        hp = 0;
                    }
                }
            }

            // Strength is computed from whatever monsters the grid currently holds, full team or
            // not.
            StatsPanel.UpdateStats(stats, TeamData.ComputeTeamStrength(_teamGrid.GetMonstersInGrid()));
        }
    }
}
