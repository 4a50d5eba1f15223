/*
 * Runs the pre-launch screen for the current dungeon. It resolves UI references, instantiates a
 * team panel, shows the dungeon's energy cost, and tints a title banner by the boss's element. It
 * also builds a rules text from the leader's skill, the ally's skill and the dungeon's skill. When
 * the player switches team on the panel, the player's current team index is updated, the rules are
 * rebuilt and progression is saved. The start button spends energy, tracks the spend and fades to
 * black before launching the game. Every frame, the rules font is refitted if the text box height
 * has changed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/** Implements TeamSelectionMenu behavior.
 *  TeamSelectionMenu is in charge of displaying the chosen campaign's information.
 */
public class TeamSelectionMenu : MenuMonoBehaviour {
    #region serialized_properties
    /// <summary>
    /// Instantiated once in ResolveGameObjects, only when _team has not been set yet.
    /// </summary>
    [SerializeField] private GameObject _teamPanelPrefab;
	[SerializeField] private LocalizedTextField _rules;
    [SerializeField] private Text _energyCount;
    [SerializeField] private Button _backButton;
    [SerializeField] private Button _teamButton;
    [SerializeField] public Button _startButton;
    [SerializeField] private Image _titleBanner;
    [SerializeField] private LocalizedTextField _title;
    #endregion

    #region private_properties
    TeamPanelScript _team;
    DungeonDefinition _dungeonDef;
    /// <summary>
    /// Last rules height seen by Update; it starts at 0, so the first frame with a real height
    /// triggers a font refit.
    /// </summary>
    float _oldHight;
    #endregion

    public override bool NeedHeader {
        get { return false; }
    }

    public override bool NeedFooter {
        get { return true; }
    }

    #region mono_behavior
    /// <summary>
    /// ResolveGameObjects must run first, because the listeners and _team below use the references
    /// it fills in. _dungeonDef must also be set before SetTitle and SetRulesDescription, since
    /// both read it.
    /// </summary>
    void Start() {
		ResolveGameObjects();
		_startButton.onClick.AddListener(StartDungeon);
		// The selected ally is cleared before popping, so leaving this screen drops the ally
		// choice.
		_backButton.onClick.AddListener( () => { FriendManager.Instance.SelectedAlly = null; MenuManager.Instance.PopMenu(); } );
		_teamButton.onClick.AddListener(GotoTeamMenu);
		_dungeonDef = CampaignsDefinitionManager.Instance.CurrentDungeon;
		if (_dungeonDef==null) {
			Debug.Log("BrokenContext");
			// Fallback reads element 0 of each list, so it needs at least one chapter, one
			// campaign and one dungeon.
			_dungeonDef = CampaignsDefinitionManager.Instance.AllChapters[0].Campaigns[0].Dungeons[0];
		}

		if(_dungeonDef != null)
		{
			if(_dungeonDef.theMaze != null)
			{
				// The energy text is only written when the dungeon has a maze; otherwise it keeps
				// its prefab value.
				_energyCount.text = _dungeonDef.EnergyForCurrentDifficulty.ToString();
			}
			
			SetTitle(_dungeonDef);
			
			SetRulesDescription();
		}
		
		_team.TeamSwitched+=HandleTeamSwitched;

        _team.SetCompleteTeamsMode(true);
        _team.ShowTeam(ProgressionManager.Instance.PlayerData.GetTeam());
        updateReadystate(true);
	}

    /// <summary>
    /// Maps the panel's current team to its index, and any negative index becomes 0. If that equals
    /// the stored index, it returns before rebuilding the rules or saving. For example, an index of
    /// -1 with CurrentTeam 0 gives 0 == 0, so nothing is written.
    /// </summary>
    private void HandleTeamSwitched (TeamDefinition team, bool showDelta)
    {
        int teamIdx = ProgressionManager.Instance.PlayerData.IndexOfTeam(_team.CurTeam);
		if(ProgressionManager.Instance.PlayerData.CurrentTeam == Mathf.Max(teamIdx,0))
			return;	
	
        ProgressionManager.Instance.PlayerData.CurrentTeam = Mathf.Max(teamIdx,0);

		SetRulesDescription();
		ProgressionManager.Instance.SaveProgressionToDisk();
    }

    void GotoTeamMenu()
    {
		// The panel's team is stored as current before TeamMenu is pushed.
		ProgressionManager.Instance.PlayerData.CurrentTeam = ProgressionManager.Instance.PlayerData.IndexOfTeam(_team.CurTeam);
        MenuManager.Instance.PushMenu("TeamMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
    }

    public override void OnDisplayed()
    {
        base.OnDisplayed();

        // Check tutorial states
        if ( TutorialManager.Instance.StateIs(TutorialStep.NextDungeonRail) ) {
            TutorialManager.Instance.OnArrivedInTeamSelectionScreen();
		} else if ( TutorialManager.Instance.StateIs(TutorialStep.WaitingEndDungeon2) ) {
            TutorialManager.Instance.OnArrivedInTeamSelectionMenuFromFuse();
		}
    }

	void Update()
	{		
		// Polls the rules box height every frame and refits the font only when it changes, for
		// example when it goes from 120 to 140 after a layout pass.
		float h = _rules.rectTransform.rect.height;
		if (h!=_oldHight) {
			_oldHight = h;
			BestFitStaticFont.UpdateFontSize(_rules);
		}
	}
    #endregion

    #region public_methods
    private void ResolveGameObjects() {
		if (_rules==null)
			_rules = Utils.FindComponent<LocalizedTextField>(gameObject,"Panel/Rules");

		if (_team == null) {
			GameObject team = Instantiate(_teamPanelPrefab);
			GameObject slot = transform.FindChild("Panel/TeamPanelSlot").gameObject;

			_team = team.GetComponent<TeamPanelScript> ();
			// The panel is parented into the slot with its size kept, shifted down by 37.6 units
			// and then scaled to 90 percent.
			Utils.KeepSizeButChangeParent(team.transform, slot.transform, new Vector3(0f, -37.6f, 0f));
			team.transform.localScale = new Vector3(0.9f, 0.9f, 1.0f);
		}

        if ( _backButton == null ) {
            _backButton = Utils.FindComponent<Button>(gameObject, "BackButton");
        }

        if ( _teamButton == null ) {
            _teamButton = Utils.FindComponent<Button>(gameObject, "ManageTeamButton");
        }

        if ( _startButton == null ) {
            _startButton = Utils.FindComponent<Button>(gameObject, "Panel/EnterDungeonButton");
        }

        if ( _energyCount == null ) {
            _energyCount = Utils.FindComponent<Text>(gameObject, "Panel/Torch/Image/Text");
        }

        if ( _titleBanner == null ) {
            _titleBanner = Utils.FindComponent<Image>(gameObject, "Panel/Title");
        }

        if ( _title == null ) {
            // The title is found under the banner, so the banner lookup above has to come first.
            _title = Utils.FindComponent<LocalizedTextField>(_titleBanner.gameObject, "Text");
        }
    }

	public override void ReInit() {
		base.ReInit();
		// Only refreshes once ready. ResolveTeamsLists runs before ShowTeam so the panel displays
		// against freshly resolved team lists.
		if(_isReady)
		{
			_team.ResolveTeamsLists();
			_team.ShowTeam (ProgressionManager.Instance.PlayerData.GetTeam());
	        SetRulesDescription();
		}
	}

    /// <summary>
    /// Chooses the team to describe. During the tutorial, up to and including FirstDungeon, the
    /// tutorial monsters are used. If progression is not loaded but a default team exists, the
    /// default team is used. Otherwise the saved team is used, with its friend slot overwritten by
    /// the selected ally's leader. The text then has three sections: leader skill, ally skill and
    /// dungeon skill.
    /// </summary>
    private void SetRulesDescription() {
        List<PlayerMonster> team;
        if (TutorialManager.Instance.StateIsLowerOrEqualThan( TutorialStep.FirstDungeon)) {
            team = TutorialManager.Instance.GetTutorialDungeonMonsters();
        } else if (!ProgressionManager.Instance.IsLoaded && MonsterDefinitionManager.Instance.DefaultTeam != null) {
            team = MonsterDefinitionManager.Instance.DefaultTeam.Monsters;
        } else {
			TeamDefinition teamDef = ProgressionManager.Instance.PlayerData.GetTeam();
			team = teamDef.GetMonstersTeam();
			team[TeamDefinition.FriendIdx] = FriendManager.Instance.SelectedAlly.leaderMonster;
		}

		string monsterLeaderDesc, monsterFriendDesc, dungeonDesc;
		string kFmonsterDescNoSkillFmtKey = "{0} : {1}";
		// Two layouts: label and "none" when there is no skill, or label, skill name in black and
		// its colored description on the next line.
		string kFmonsterDescWithSkillFmtKey = "{0} : <color=black>{1}</color>\n<color=#A88989>{2}</color>";

		if (string.IsNullOrEmpty(team[TeamDefinition.LeaderIdx].Definition.LeaderAbility))
		{
			monsterLeaderDesc = LocalizationManager.Instance.Format(kFmonsterDescNoSkillFmtKey, new string[] { "leader_skill_label", "skill_none" });
		}
		else
		{
			string strLeaderDesc = AbilityDefinitionsManager.Instance.GetAbility(team[TeamDefinition.LeaderIdx].Definition.LeaderAbility).GetDescriptionString(team[TeamDefinition.LeaderIdx], true);
			monsterLeaderDesc = LocalizationManager.Instance.Format(kFmonsterDescWithSkillFmtKey, new string[] { "leader_skill_label", team[TeamDefinition.LeaderIdx].Definition.LeaderAbility, strLeaderDesc });
		}

		if (string.IsNullOrEmpty(team[4].Definition.LeaderAbility))
		{
			// The ally and dungeon sections start with two newlines to leave a blank line after
			// the previous section.
			monsterFriendDesc = "\n\n" + LocalizationManager.Instance.Format(kFmonsterDescNoSkillFmtKey, new string[] { "ally_skill_label", "skill_none" });
		}
		else
		{
			string strFriendDesc = AbilityDefinitionsManager.Instance.GetAbility(team[TeamDefinition.FriendIdx].Definition.LeaderAbility).GetDescriptionString(team[TeamDefinition.FriendIdx], true);
			monsterFriendDesc = "\n\n" + LocalizationManager.Instance.Format(kFmonsterDescWithSkillFmtKey, new string[] { "ally_skill_label", team[TeamDefinition.FriendIdx].Definition.LeaderAbility, strFriendDesc });
		}

		if (string.IsNullOrEmpty(_dungeonDef.Ability))
		{
			dungeonDesc = "\n\n" + LocalizationManager.Instance.Format(kFmonsterDescNoSkillFmtKey, new string[] { "dungeon_skill_label", "skill_none" });
		}
		else
        {
			// A dungeon ability has no owning monster, so null is passed where the team sections
			// pass a monster.
			string strDungeonDesc = AbilityDefinitionsManager.Instance.GetAbility(_dungeonDef.Ability).GetDescriptionString(null, true);
			dungeonDesc = "\n\n" + LocalizationManager.Instance.Format(kFmonsterDescWithSkillFmtKey, new string[] { "dungeon_skill_label", _dungeonDef.Ability, strDungeonDesc });
		}

        _rules.text = monsterLeaderDesc + monsterFriendDesc + dungeonDesc;
        // Refits right after the text changes, because Update only reacts to height changes.
        BestFitStaticFont.UpdateFontSize(_rules);
    }

    void StartDungeon() {
        // All listeners are removed first, so further taps during the fade cannot run this again.
        this._startButton.onClick.RemoveAllListeners();

        if ( MenuManager.Instance.MazeToLaunch != null ) {
            // Set campaign team 
			int teamIdx = ProgressionManager.Instance.PlayerData.IndexOfTeam(_team.CurTeam);
            // Stores the chosen team, with a negative index turned into 0, before energy is spent.
            ProgressionManager.Instance.PlayerData.CurrentTeam=Mathf.Max(teamIdx,0);

            // Decrement player's food
            ProgressionManager.Instance.PlayerData.RemoveEnergy(_dungeonDef.EnergyForCurrentDifficulty);
            
            // Records the cost for the refill popup to use.
            RefillEnergyPopUp.lastDungeonFoodNeed = _dungeonDef.EnergyForCurrentDifficulty;

			ProgressionManager.Instance.SyncCommunications();
           
			UIComponentManager.Instance.LoadingAnim.Activate(0.2f);
            // Fades from transparent to opaque black over 0.2 seconds, passing LaunchGame to the
            // fade call.
            UIComponentManager.Instance.AlphaFading.FadeFromTo(new Color(0,0,0,0),new Color(0,0,0,1.1f),0.2f,MenuManager.Instance.LaunchGame,false);
            
            // Send Tracking
            bool campaign = (!CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent);
            // The spend is tracked as an event or campaign dungeon, depending on the current
            // campaign menu mode.
            AnalyticsManager.Instance.TrackResource(TransactionType.Debit, "Energy", _dungeonDef.EnergyForCurrentDifficulty, campaign ? "CampaignDungeon" : "EventDungeon", _dungeonDef.Id); 
            MenuManager.Instance.HideFooter();

        }
    }

    public void SetTitle(DungeonDefinition dungeon) {
        // The banner stays white unless the dungeon has an index whose BossId resolves to a
        // monster; then it takes that monster's element color.
        var leaderElementColor = Color.white;

        if (dungeon.DungeonIndex != null) {
            var leaderMonster = MonsterDefinitionManager.Instance.GetMonster(dungeon.DungeonIndex.BossId);

            if (leaderMonster != null) {
                leaderElementColor = Utils.ColorFromElement(leaderMonster.Element);
            }
        }

        if ( _title != null ) {
            _title.LocalizedText = dungeon.Caption;
        }

        _titleBanner.color = leaderElementColor;
    }
    #endregion
}
