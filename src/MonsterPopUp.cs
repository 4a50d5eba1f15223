/*
 * Configure keeps the box or team panel, wires the buttons and marks the pop-up ready, and Show
 * fills every field from the monster and its definition, reusing one card for each monster shown.
 * The arrows and the swipe test in Update both go through ShowNext and ShowPrevious, which ask the
 * box first and the team only when there is no box. OpenLinker registers this pop-up as
 * PopUpManager's OriginOfMonsterLinker before pushing the linker, and OnDestroy clears that
 * registration only while it still points here.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A monster's details: its card, name, level and experience, stats, stars, skill and leader
/// skill. Opened from a box or a team panel, its arrows (or a horizontal swipe) go through the
/// other monsters of that box or team. Where the current screen allows it, a loupe opens
/// "where to find it" (MonsterLinkerPopUp); the first time, a tutorial points at it.
/// </summary>
public class MonsterPopUp : PopUpGeneric
{
    [SerializeField] private LocalizedTextField _name;
    [SerializeField] private GameObject _cardAnchor;
    [SerializeField] private Text _level;
    [SerializeField] private ProgressBar _xpBar;
    [SerializeField] private Text _hp;
    [SerializeField] private Text _attack;
    [SerializeField] private Text _initiative;
    [SerializeField] private Text _ability;
    [SerializeField] private Text _abilityDescription;
    [SerializeField] private Text _leaderAbility;
    [SerializeField] private Button _previousButton;
    [SerializeField] private Button _nextButton;
    [SerializeField] private Button _linkerButton;
    [SerializeField] private Button _closingCross;

    private PlayerMonster _monster;
    private MonsterBox _box;
    private TeamPanelScript _team;
    private MenuMonsterCardScript _card;

    private bool _swipeStarted;
    /// <summary>
    /// The press position in world units, kept until the release so the two x values can be
    /// compared.
    /// </summary>
    private Vector2 _downPosition;
    /// <summary>
    /// Horizontal distance, in world units, that turns a drag into a swipe.
    /// </summary>
    private float _triggerSwipe = 1.5f;

    public MonsterPopUp()
    {
        // The pop-up stays not ready until Configure has filled it and calls
        // updateReadystate(true).
        _isReady = false;
    }

    public PlayerMonster Monster
    {
        get { return _monster; }
    }

    /// <summary>
    /// With a box or a team panel, the pop-up can go through their other monsters.
    /// </summary>
    public MonsterPopUp Configure(PlayerMonster monster, MonsterBox box = null, TeamPanelScript team = null)
    {
        _box = box;
        _team = team;

        // Listeners are cleared before they are added, so a pop-up configured again still runs
        // each handler once per click.
        _closingCross.onClick.RemoveAllListeners();
        _closingCross.onClick.AddListener(QuitAction);
        _previousButton.onClick.RemoveAllListeners();
        _previousButton.onClick.AddListener(ShowPrevious);
        _nextButton.onClick.RemoveAllListeners();
        _nextButton.onClick.AddListener(ShowNext);
        _linkerButton.onClick.RemoveAllListeners();
        _linkerButton.onClick.AddListener(OpenLinker);

        // With neither a box nor a team there is nothing to page through, so the arrows are hidden
        // and Update ignores swipes.
        bool canSwipe = _box != null || _team != null;
        _previousButton.gameObject.SetActive(canSwipe);
        _nextButton.gameObject.SetActive(canSwipe);

        Show(monster);

        updateReadystate(true);
        return this;
    }

    private void Show(PlayerMonster monster)
    {
        _monster = monster;
        MonsterDefinition def = monster.Definition;

        // The card is built once and then only given the new monster on later Show calls, so
        // paging adds no new cards.
        if (_card == null)
        {
            _card = MenuMonsterCardScript.Instantiate(null, false, null, false);
            _card.BlockMonsterPopupOpening = true;
            Utils.KeepSizeButChangeParent(_card.transform, _cardAnchor.transform, Vector3.zero);
        }
        _card.SetMonster(monster, false, false, MonsterFusability.Available, true);

        _name.LocalizedText = monster.MonsterId;
        _level.text = LocalizationManager.Instance.Format("monsterpopup_level", monster.Level.ToString(), def.LvlMax.ToString());
        // A maxed monster shows a full bar instead of its ratio within the level, so level 50 of
        // LvlMax 50 gives 1.
        _xpBar.Value = monster.Level >= def.LvlMax ? 1f : monster.GetXpRatioInLevel();
        _hp.text = monster.Hp.ToString();
        _attack.text = monster.Dp.ToString();
        // "0.#" keeps at most one decimal: 3.0 shows "3" and 2.5 shows "2.5".
        _initiative.text = def.AttackInitiative.ToString("0.#");

        // When no definition is found for the skill, the no-skill text replaces the name and the
        // description is emptied.
        AbilityDefinition ability = AbilityDefinitionsManager.Instance.GetAbility(def.Ability);
        if (ability != null)
        {
            _ability.text = string.Format("{0} {1} / {2}", LocalizationManager.Instance.Localize(def.Ability), monster.AbilityLevel, ability.maxLevel);
            _abilityDescription.text = ability.GetDescriptionString(monster, true);
        }
        else
        {
            _ability.text = LocalizationManager.Instance.Localize("monstercard_noskill");
            _abilityDescription.text = string.Empty;
        }
        AbilityDefinition leaderAbility = AbilityDefinitionsManager.Instance.GetAbility(def.LeaderAbility);
        _leaderAbility.text = leaderAbility != null ? leaderAbility.GetDescriptionString(monster, true) : LocalizationManager.Instance.Localize("no_leader_skill");

        // This is tested on every Show because the answer depends on the monster being shown.
        _linkerButton.gameObject.SetActive(CanShowLinker(monster.MonsterId));

        BestFitStaticFont.UpdateFontSizes(gameObject);
    }

    /// <summary>
    /// The loupe shows on screens that allow it, for a monster some dungeon gives.
    /// </summary>
    private static bool CanShowLinker(string monsterId)
    {
        MenuMonoBehaviour menu = MenuManager.Instance.CurrentMenu;
        if (menu == null || !menu.AllowMonsterLinker)
        {
            return false;
        }
        // A monster is findable through a progression match or a campaign definition match; either
        // one is enough.
        return ProgressionManager.Instance.WhereToFindInProgression(monsterId, 1).Count > 0
            || CampaignsDefinitionManager.Instance.WhereToFindInDefinition(monsterId) != null;
    }

    public override void OnPopUpAnimationEnded()
    {
        base.OnPopUpAnimationEnded();
        // The tutorial only points at the loupe when the loupe is actually shown for this monster.
        if (TutorialManager.Instance.DoingFirstTimeMonsterLinker && _linkerButton.gameObject.activeInHierarchy)
        {
            TutorialManager.Instance.MonsterPopUpOpenedForFirstTimeLinker(_linkerButton.gameObject);
        }
    }

    private void OpenLinker()
    {
        // Tapping the loupe completes the first-time tutorial before the linker opens.
        if (TutorialManager.Instance.DoingFirstTimeMonsterLinker)
        {
            TutorialManager.Instance.EndFirstTimeMonsterFinderTuto();
        }
        // The origin is set before the push so that it is already in place while the linker is
        // configured.
        PopUpManager.Instance.OriginOfMonsterLinker = this;
        MonsterLinkerPopUp linker = PopUpManager.Instance.PushPopup("MonsterLinkerPopUp") as MonsterLinkerPopUp;
        linker.Configure(_monster.MonsterId);
    }

    public void ShowNext()
    {
        // When the box or team gives null or the same monster, the view and the sound stay as they
        // are.
        PlayerMonster next = _box != null ? _box.GetNextMonster(_monster) : (_team != null ? _team.GetNextMonster(_monster) : null);
        if (next != null && next != _monster)
        {
            Show(next);
            SoundManager.instance.PlaySound("Sound/SoundFX/swoosh");
        }
    }

    public void ShowPrevious()
    {
        PlayerMonster previous = _box != null ? _box.GetPreviousMonster(_monster) : (_team != null ? _team.GetPreviousMonster(_monster) : null);
        if (previous != null && previous != _monster)
        {
            Show(previous);
            SoundManager.instance.PlaySound("Sound/SoundFX/swoosh");
        }
    }

    void Update()
    {
        // Camera.main is needed to turn screen positions into world units.
        if ((_box == null && _team == null) || Camera.main == null)
        {
            return;
        }

        if (Input.GetMouseButtonDown(0))
        {
            // The press is remembered only when it happens while this pop-up is updating, so a
            // release without a matching press is ignored.
            _swipeStarted = true;
            _downPosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        }
        else if (_swipeStarted && Input.GetMouseButtonUp(0))
        {
            _swipeStarted = false;
            Vector2 upPosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            // Dragging left shows the next monster, dragging right the previous one.
            if (_downPosition.x - upPosition.x > _triggerSwipe)
            {
                // For example, a press at x 3.0 and a release at 1.0 gives 2.0, which is over 1.5,
                // so the next monster shows; drags of 1.5 or less either way change nothing.
                ShowNext();
            }
            else if (_downPosition.x - upPosition.x < -_triggerSwipe)
            {
                ShowPrevious();
            }
        }
    }

    public void QuitAction()
    {
        // Closing by the cross counts as a decline, then closes.
        OnPopUpDeclined();
        OnPopUpClosed();
    }

    void OnDestroy()
    {
        // The origin is only cleared while it still refers to this pop-up, so one set by another
        // pop-up is left alone.
        if (PopUpManager.Instance.OriginOfMonsterLinker == this)
        {
            PopUpManager.Instance.OriginOfMonsterLinker = null;
        }
        // The card is a child of the pop-up and goes with it.
        _card = null;
    }
}
