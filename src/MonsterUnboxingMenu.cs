/*
 * Shows the loot of a finished dungeon run. Start draws one monster per common and rare box, adds
 * them to the inventory, sends any star box, bonus or campaign reward to the inbox and saves, so
 * the later animations only display what was already granted. Every button and the back action
 * call SkipAnim, which moves one _currentStep state machine from box opening through the star box
 * and bonus zones to leaving. Zone changes wait for LoadingManager and then slide in with DOTween.
 * ReturnToCampaignFlow may first chain reward, difficulty or ally invite popups before changing
 * menu.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

/// <summary>
/// Menu that reveals a mission's loot boxes, then an optional star box card and dungeon bonus card,
/// and finally routes to the campaign, campaign detail or home menu.
/// </summary>
public class MonsterUnboxingMenu : MenuMonoBehaviour {
    #region Private Methods

    private MissionRecord _missionRecord;
    private MazeProgression _mazeProgress;
    private CampaignProgression _campaignProgress;
    private GameObject _unboxingZone;
    private GameObject _starboxZone;
    private GameObject _bonusZone;
    private GameObject _cardSlot;
    private MenuMonsterCardScript _theCard;
    private GameObject _cardSlotStarZone;
    private MenuMonsterCardScript _theCardStarZone;
    private PopUpGeneric _loadingPopup;
    private List<MysteryBoxScript> _boxList = new List<MysteryBoxScript>();
    private List<PlayerMonster> _monsterList = new List<PlayerMonster>();

    /// <summary>
    /// Set in Start when the mission's special item is the star box; it decides whether SkipAnim
    /// passes through the star box step.
    /// </summary>
    private bool _hasStarBox;
    /// <summary>
    /// Set by AddMonstersToInventory only on the run where the player first collects every loot of
    /// the dungeon; it enables the bonus loot step.
    /// </summary>
    private bool _hasBonusLoot;

    [SerializeField] private LocalizedTextField _bonusTitle;

    [SerializeField] private Button _fullScreenButton;

    [SerializeField]
    private Button _openButton;

    [SerializeField]
    private Button _regularLootButton;

    [SerializeField]
    private Button _starBoxButton;

    [SerializeField]
    private Button _menuButton;

    [SerializeField] private GameObject _mysteryBoxPrefab;

    /// <summary>
    /// GenerateLayout indexes this table by box count minus one, so it covers 1 to 20 boxes. Each
    /// inner array is one row, and the row sums equal the index plus one; for example, 5 boxes use
    /// {2, 1, 2}.
    /// </summary>
    public static byte[][] LayoutPosition = new byte[][] {
		// array of each cell containing the amount of boxes on the layer
        new byte[] { 1 },
        new byte[] { 2 },
        new byte[] { 1, 2 },
        new byte[] { 1, 2, 1 },
        new byte[] { 2, 1, 2 },
        new byte[] { 2, 2, 2 },
        new byte[] { 2, 3, 2 },
        new byte[] { 3, 2, 3 },
        new byte[] { 3, 3, 3 },
        new byte[] { 2, 3, 3, 2 },
        new byte[] { 2, 3, 3, 3 },
        new byte[] { 3, 3, 3, 3 },
        new byte[] { 4, 3, 3, 3 },
        new byte[] { 3, 4, 4, 3 },
        new byte[] { 4, 4, 4, 3 },
        new byte[] { 4, 4, 4, 4 },
        new byte[] { 3, 4, 4, 4, 2 },
        new byte[] { 3, 4, 4, 4, 3 },
        new byte[] { 4, 4, 4, 4, 3 },
        new byte[] { 4, 4, 4, 4, 4 },
    };

    /// <summary>
    /// Orders monsters by descending rarity, because it compares y against x.
    /// AddMonstersToInventory uses it so the rarest monsters are added first.
    /// </summary>
    public class CompareRarityClass : IComparer<PlayerMonster> {
        public int Compare(PlayerMonster x, PlayerMonster y) {
            return y.Definition.Rarity.CompareTo(x.Definition.Rarity);
        }
    }

    /// <summary>
    /// Steps of the SkipAnim state machine. The order of the members matters only in that OpenBox,
    /// as the first member, is the default value of _currentStep.
    /// </summary>
    private enum UnboxingStep {
        OpenBox,
        SkipBoxOpening,
        StarBoxUnBoxing,
        BonusLootUnBoxing,
        GoToMenu
    }

    /// <summary>
    /// Starts at OpenBox unless Start jumps straight to a star box or bonus step. Only SkipAnim,
    /// OpenBoxes and Start change it.
    /// </summary>
    private UnboxingStep _currentStep;

    /// <summary>
    /// The order in Start matters: FillLists must fill _monsterList before AddMonstersToInventory
    /// sorts and adds it. Both must run before the save, so the loot flags they set on the maze
    /// progression are written to disk.
    /// </summary>
    private void Start() {
        _justCompletedCampaign = false;
        ResolveGameObjects();

        if (MenuManager.Instance.CurrentMissionRecord != null) {
            MissionRecord = MenuManager.Instance.CurrentMissionRecord;
        } else {
            ReturnToCampaignFlow();
        }

        _mazeProgress = ProgressionManager.Instance.GetCurrentMazeProgression();
        _campaignProgress = ProgressionManager.Instance.GetCurrentCampaignProgression();

        // Every button leads to SkipAnim, so what a tap does depends only on _currentStep and not
        // on which button was pressed.
        _openButton.onClick.AddListener(() => SkipAnim());
        _regularLootButton.onClick.AddListener( () => SkipAnim());
		_menuButton.onClick.AddListener(() => SkipAnim());
		_fullScreenButton.onClick.AddListener(() => SkipAnim());
        _starBoxButton.onClick.AddListener(() => SkipAnim());
        _bonusZone.SetActive(false);
        _starboxZone.SetActive(false);

        // The full-screen button takes the open button's graphic and transition, so a tap anywhere
        // gives the same visual feedback as the open button.
        _fullScreenButton.targetGraphic = _openButton.targetGraphic;
        _fullScreenButton.transition = _openButton.transition;

        _menuButton.gameObject.SetActive(false);
        _regularLootButton.gameObject.SetActive(false);
        _starBoxButton.gameObject.SetActive(false);
        _bonusTitle.gameObject.SetActive(false);

        FillLists();

        _hasStarBox = MissionRecord.SpecialItem.Value == "StarBox";
        // True when the mission gave no common or rare loot boxes. The boxes step is then skipped
        // in favour of the star box or bonus step.
        var everyFirstTime = MissionRecord.CommonLootNb + MissionRecord.RareLootNb == 0;

        AddMonstersToInventory();

        // Event campaigns are excluded. For other campaigns the completion reward goes to the
        // inbox once, and _justCompletedCampaign makes ReturnToCampaignFlow show the reward popup
        // before leaving.
        if (!(CampaignsDefinitionManager.Instance.CurrentCampaign is EventDefinition)) {
            if (_campaignProgress != null && _campaignProgress.IsCompleted(CampaignsDefinitionManager.Instance.CurrentCampaign) && !_campaignProgress.CompletedRewardGiven) {
                _justCompletedCampaign = true;

                var campaign = CampaignsDefinitionManager.Instance.CurrentCampaign;
                var valuable = campaign.GetFullyCompleteReward();
                InboxManager.Instance.SendGameplayMessage("msg_reward_campaign_completed_title", "msg_reward_campaign_completed_body", "msg_reward_campaign_completed_summary", new Gift($"campaign_completed_reward", valuable), campaign.Caption ?? campaign.Id);
            }
        }

        ProgressionManager.Instance.SaveProgressionToDisk(false);

        // Fills the bonus card now, although the bonus zone stays hidden until SwitchUnboxingZones
        // slides it in.
        if (_hasBonusLoot) {
            _theCard.SetMonster(new PlayerMonster(_missionRecord.theDungeon.GetBonusLoot()), false, false, MonsterFusability.Available, true);
        }

        // Picks the first step shown. With no boxes, it goes to the star box, or else to the
        // bonus. With boxes, they are laid out and wait for a tap. With nothing to show, the
        // screen leaves at once.
        if (everyFirstTime && _hasStarBox)
        {
            _openButton.gameObject.SetActive(false);
            _regularLootButton.gameObject.SetActive(false);
            _currentStep = UnboxingStep.StarBoxUnBoxing;
            SwitchUnboxingZones();
            _openButton.gameObject.SetActive(false);
        } else if (everyFirstTime && !_hasStarBox && _hasBonusLoot) {
            _currentStep = UnboxingStep.BonusLootUnBoxing;
            SwitchUnboxingZones();
            _openButton.gameObject.SetActive(false);
            _menuButton.gameObject.FindComponent<LocalizedTextField>("Text").LocalizedText = "monsterunboxingmenu_nextbutton";
        } else if (MissionRecord.CommonLootNb + MissionRecord.RareLootNb > 0) {
            GenerateLayout();
        } else {
            updateReadystate();
            ReturnToCorrectMenu();
            return;
        }

        updateReadystate();
    }

    /// <summary>
    /// Hides the footer each time the ready state changes, before the base class handles it.
    /// </summary>
    override protected void updateReadystate(bool ready = true) {
        MenuManager.Instance.HideFooter();
        base.updateReadystate(ready);
    }

    /// <summary>
    /// Can be called from several entry points. The _unboxingZone null check makes the child
    /// lookups and the card instantiation happen only once per menu instance.
    /// </summary>
    private void ResolveGameObjects() {
        if (_openButton != null) {
            // Points _oldButton at the open button whenever that button is assigned. SwapButtons
            // slides out whatever _oldButton refers to.
            _oldButton = _openButton.transform as RectTransform;
        }

        if (_unboxingZone == null) {
            _mysteryBoxPrefab = Resources.Load<GameObject>("MenuMysteryBox");
            _unboxingZone = transform.FindChild("UnboxingZone").gameObject;
            _starboxZone = transform.FindChild("StarBoxZone").gameObject;
            _bonusZone = transform.FindChild("BonusZone").gameObject;
            _cardSlot = transform.FindChild("BonusZone/CardSlot").gameObject;
            _cardSlotStarZone = transform.FindChild("StarBoxZone/CardSlot").gameObject;
            // Two separate cards are created: one for the bonus zone and one for the star box
            // zone. Each is reparented into its zone's CardSlot at the origin.
            _theCard = MenuMonsterCardScript.Instantiate();
            _theCard.transform.KeepSizeButChangeParent(_cardSlot.transform, Vector3.zero);
            _theCardStarZone = MenuMonsterCardScript.Instantiate();
            _theCardStarZone.transform.KeepSizeButChangeParent(_cardSlotStarZone.transform, Vector3.zero);
        }
    }

    public MissionRecord MissionRecord {
        get {
            return _missionRecord;
        }
        set {
            _missionRecord = value;
        }
    }

    public override bool NeedHeader { get { return false; } }
    public override bool NeedFooter { get { return false; } }

    /// <summary>
    /// Returns the index of the first false entry among the first numLoots flags, or -1 when all
    /// are set. For example, {true, false, true} with numLoots 3 gives 1.
    /// </summary>
    private int FindMissing(bool[] boolTable, int numLoots) {
        for (int i = 0; i < numLoots; i++) {
            if (!boolTable[i])
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Destroys any earlier boxes before building new ones, so calling it twice does not leave
    /// duplicate box objects. _monsterList is not cleared here.
    /// </summary>
    private void FillLists() {
        ResolveGameObjects();
        int i;

        // destroy all the box gameobject (if any)
        for (i = 0; i < _boxList.Count; ++i) {
            Destroy(_boxList[i].gameObject);
        }

        _boxList.Clear();

        MazeProgression mazProgression = ProgressionManager.Instance.GetCurrentMazeProgression();
        var gameConfig = GlobalGameConfigManager.Instance.GameConfig; 
        // Number of successful runs of this maze, used below to decide when a loot drop is forced.
        int numTry = mazProgression.plays - mazProgression.fails;

        var indexOfCommonUnregistered = FindMissing(mazProgression.CommonLoot, MissionRecord.theDungeon.CommonLoot.Length);
        for (i = 0; i < _missionRecord.CommonLootNb; ++i) {
            var boxObj = Instantiate(_mysteryBoxPrefab);
            MysteryBoxScript box = boxObj.GetComponent<MysteryBoxScript>();
            PlayerMonster randomMonster;
            // Forced drop: once successful runs exceed RigLootDropAfterAttempt and some common
            // loot is still uncollected, the first common box always gets that monster and marks
            // it as collected. All other boxes use getRandomLoot. For example, with a threshold of
            // 3 and plays 5, fails 1, numTry is 4, so the drop is forced.
            if (i == 0 && indexOfCommonUnregistered != -1 && numTry > gameConfig.RigLootDropAfterAttempt)
            {
                randomMonster = new PlayerMonster(MissionRecord.theDungeon.CommonLoot[indexOfCommonUnregistered]);
                mazProgression.CommonLoot[indexOfCommonUnregistered] = true;
                randomMonster.RandomizeStarGrowth();
            }
            else 
            {
                randomMonster = getRandomLoot(false);
            }
            box.Configure(randomMonster, false);
            _boxList.Add(box);
            _monsterList.Add(randomMonster);
        }

        // Same rule as the common loop, applied to the rare loot table and the rare collected
        // flags.
        var indexOfRareUnregistered = FindMissing(mazProgression.RareLoot, MissionRecord.theDungeon.RareLoot.Length);
        for (i = 0; i < _missionRecord.RareLootNb; ++i)
        {
            var boxObj = Instantiate(_mysteryBoxPrefab);
            MysteryBoxScript box = boxObj.GetComponent<MysteryBoxScript>();
            PlayerMonster randomMonster;
            if (i == 0 && indexOfRareUnregistered != -1 && numTry > gameConfig.RigLootDropAfterAttempt)
            {
                randomMonster = new PlayerMonster(MissionRecord.theDungeon.RareLoot[indexOfRareUnregistered]);
                mazProgression.RareLoot[indexOfRareUnregistered] = true;
                randomMonster.RandomizeStarGrowth();
            }
            else
            {
                randomMonster = getRandomLoot(true);
            }
            box.Configure(randomMonster, true);
            _boxList.Add(box);
            _monsterList.Add(randomMonster);
        }
    }

    /// <summary>
    /// Centres each row horizontally and the rows vertically, with a spacing of 200 units. For 3
    /// boxes the layout is {1, 2}: row 0 is at y = -100 with one box at x = 0, and row 1 is at y =
    /// +100 with boxes at x = -100 and +100.
    /// </summary>
    private void GenerateLayout() {
        ResolveGameObjects();

        // Needs 1 to 20 boxes. Start only calls this when the common and rare counts sum to more
        // than zero.
        var layout = LayoutPosition[_boxList.Count - 1];
        int currentIndex = 0;

        _unboxingZone.transform.localScale = GetCorrectScale(GetMaxIndex());

        var width = 200f;
        var height = 200f;

        for (var y = 0; y < layout.Length; y++) {
            var heightToAdd = height;
            var yPos = (y - (layout.Length - 1) * 0.5f) * heightToAdd;
            for (var x = 0; x < layout[y]; ++x) {
                var widthToAdd = width;

                var xPos = (x - (layout[y] - 1) * 0.5f) * widthToAdd;
                var pos = new Vector2(xPos, yPos);

                // Prefixes each box name with its layout index, for example "{0}".
                _boxList[currentIndex].name = "{" + currentIndex + "}" + _boxList[currentIndex].name;
                configureItemPosition(_boxList[currentIndex], pos);
                ++currentIndex;
            }
        }
    }

    /// <summary>
    /// Grows the zone's x and y scale by 0.2 for each unit the grid size is below 4. For example, a
    /// size of 3 gives 1.2, a size of 2 gives 1.4, and a size of 4 gives 1.
    /// </summary>
    private Vector3 GetCorrectScale(int maxGridIndex) {
        var delta = (4 - maxGridIndex) * 0.2f;
        return Vector3.one + new Vector3(delta, delta, 1);
    }

    /// <summary>
    /// Returns the larger of the row count and the widest row of the current layout. For 5 boxes,
    /// {2, 1, 2} has 3 rows and a widest row of 2, so the result is 3.
    /// </summary>
    private int GetMaxIndex() {
        int maxSize = LayoutPosition[_boxList.Count - 1].Length;

        for (int i = 0; i < LayoutPosition[_boxList.Count - 1].Length; ++i) {
            maxSize = Mathf.Max(maxSize, LayoutPosition[_boxList.Count - 1][i]);
        }

        return maxSize;
    }

    private void configureItemPosition(MysteryBoxScript theBox, Vector2 position) {
        theBox.transform.KeepSizeButChangeParent(_unboxingZone.transform, position);

        theBox.gameObject.SetActive(true);
    }

    /// <summary>
    /// Chooses only between index 0 and index 1 of the loot table. A single-entry table always
    /// gives 0.
    /// </summary>
    private PlayerMonster getRandomLoot(bool rare) {
        var reversedLoot = false;

        NPCMonster[] mostrerArrayType;
        var mazeProgression = ProgressionManager.Instance.GetCurrentMazeProgression();
        if (rare) {
            if (mazeProgression != null) {
                // One seed bit per table, 8 for rare and 4 for common, decides whether this maze
                // swaps which index is the less likely one.
                reversedLoot = (mazeProgression.Seed & 8) == 0;
            }
            mostrerArrayType = MissionRecord.theDungeon.RareLoot;
        } else {
            if (mazeProgression != null) {
                reversedLoot = (mazeProgression.Seed & 4) == 0;
            }
            mostrerArrayType = MissionRecord.theDungeon.CommonLoot;
        }

        int indexLoot;
        if (mostrerArrayType.Length == 1)
            indexLoot = 0;
        else {
            // Index 1 is picked with probability LootDisparity. For example, with a LootDisparity
            // of 0.2 and no reversal, index 1 comes 20% of the time; with reversal, index 0 does.
            indexLoot = Random.value < GlobalGameConfigManager.Instance.GameConfig.LootDisparity ? 1 : 0;
            if (reversedLoot)
                indexLoot = 1 - indexLoot;
        }

        // Marks the drawn index as collected, which feeds the full-collection check for the bonus
        // loot in AddMonstersToInventory.
        if (_mazeProgress != null) {
            if (rare)
                _mazeProgress.RareLoot[indexLoot] = true;
            else
                _mazeProgress.CommonLoot[indexLoot] = true;
        }

        var newMonster = new PlayerMonster(mostrerArrayType[indexLoot]);
        newMonster.RandomizeStarGrowth();
        return newMonster;
    }


    /// <summary>
    /// Adds the drawn monsters to the player data, then grants the bonus and the star box. This has
    /// to run after FillLists, since the collected flags it checks are set while drawing.
    /// </summary>
    private void AddMonstersToInventory() {
        int i = 0;
        _monsterList.Sort(new CompareRarityClass());

        for (i = 0; i < _monsterList.Count; ++i) {
            ProgressionManager.Instance.PlayerData.AddMonster(_monsterList[i], false);
        }

        // The bonus is granted only when the collected loot count matches the dungeon's total and
        // BonusLoot is not yet set. Setting BonusLoot stops it being given again on later runs.
        if (_mazeProgress != null && !_mazeProgress.BonusLoot && _mazeProgress.CountTotalLoot() == _missionRecord.theDungeon.CountTotalLoots(true, true, false)) {
            _hasBonusLoot = true;
            _mazeProgress.BonusLoot = true;

            var campaignTitle = MenuManager.Instance.CurMazeId;
            if (CampaignsDefinitionManager.Instance.CurrentDungeon != null) {
                campaignTitle = CampaignsDefinitionManager.Instance.CurrentDungeon.Caption;
            }
            InboxManager.Instance.SendGameplayMessage("msg_monster_unlocked_title", "msg_monster_unlocked_body", "msg_monster_unlocked_summary", new Gift("monster_unlocked_gift", _missionRecord.theDungeon.GetBonusLoot()), campaignTitle);
        }

        if (_hasStarBox) {
            // Draws from the star box gacha and builds the monster with the drawn stars and the XP
            // needed for the drawn level, then shows it on the star zone card and sends it as an
            // inbox gift.
            var starBoxMonster = GachaManager.Instance.GachasModel.starBoxGacha.DrawRandomLoot();
            var starBoxValue = new PlayerMonster(starBoxMonster.monsterId, 0, 1);
            starBoxValue.Stars = starBoxMonster.stars;
            starBoxValue.RandomizeStarGrowth();
            starBoxValue.Xp = starBoxValue.Definition.XPForLevel(starBoxMonster.level);
            _theCardStarZone.SetMonster(starBoxValue, false, false, MonsterFusability.Available, true);

            var campaignTitle = MenuManager.Instance.CurMazeId;
            if (CampaignsDefinitionManager.Instance.CurrentDungeon != null) {
                campaignTitle = CampaignsDefinitionManager.Instance.CurrentDungeon.Caption;
            }
            InboxManager.Instance.SendGameplayMessage("msg_starbox_found_title", "msg_starbox_found_body", "msg_starbox_found_summary", new Gift("starbox_gift", new Valuable(new NPCMonster(starBoxValue)), null), campaignTitle);
        }
    }

    /// <summary>
    /// Reached from SkipAnim in the OpenBox step. It shows the opening, updates the challenges, and
    /// then sets up the next button and step.
    /// </summary>
    private void OpenBoxes() {
        FrameRateController.Instance.DeclareActivity(3f);
        if (TutorialManager.Instance.StateIsLowerOrEqualThan(TutorialStep.FirstDungeon)) {
            PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("firstDungeon_unboxing"));
        }

        if (_boxList.Count != 0) {
            // Shuffling after layout changes only the order in which boxes open, not where they
            // sit. Each box opens 0.1 s after the one before; for example, 4 boxes start at 0,
            // 0.1, 0.2 and 0.3 s.
            _boxList.ShuffleList();
            for (var i = 0; i < _boxList.Count; ++i) {
                _boxList[i].Open(i * 0.1f);
                // After the tutorial, each evolution material monster counts toward the challenge
                // whose ID fragment it contains. Only the first matching fragment counts.
                if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
                {
                    var monsterDef = _boxList[i].Card.Monsterdef;
                    if (monsterDef.Type == MonsterType.EvoMaterial) {
                        if (monsterDef.MonsterID.Contains("Frog")) {
                            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockMonsterFrog", 1);
                        } else if (monsterDef.MonsterID.Contains("Snake")) {
                            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockMonsterSnake", 1);
                        } else if (monsterDef.MonsterID.Contains("Voodoo")) {
                            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockMonsterVoodoo", 1);
                        }else if (monsterDef.MonsterID.Contains("Blaze")) {
                            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockMonsterBlaze", 1);
                        }else if (monsterDef.MonsterID.Contains("Mandragore")) {
                            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockMonsterMandrake", 1);
                        }
                    }
                }
			}
        }

        ProgressionManager.Instance.SyncBestiaryAchievement();
        // If there is a star box or bonus still to show, the step stays at SkipBoxOpening and the
        // regular loot button comes in. Otherwise the step goes straight to GoToMenu and the menu
        // button shows the next label.
        _currentStep = UnboxingStep.SkipBoxOpening;
        if (_mazeProgress != null && (_hasBonusLoot || _hasStarBox)) {
            SwapButtons(_regularLootButton.transform as RectTransform);
        } else {
            _currentStep = UnboxingStep.GoToMenu;
            SwapButtons(_menuButton.transform as RectTransform);
            _menuButton.gameObject.FindComponent<LocalizedTextField>("Text").LocalizedText = "monsterunboxingmenu_nextbutton";
        }
    }

    /// <summary>
    /// Sets the titles and button for the requested step, parks the zone one width to the right,
    /// and slides it in only after LoadingManager reports that everything has loaded.
    /// </summary>
    private void SwitchUnboxingZones() {
        if (_currentStep == UnboxingStep.BonusLootUnBoxing) {
            var bonusZoneRect = _bonusZone.transform as RectTransform;
            bonusZoneRect.anchoredPosition = new Vector2(bonusZoneRect.rect.width, 0);

            gameObject.FindComponent<LocalizedTextField>("Header/Title").LocalizedText = "monsterunboxingmenu_title_bonus";
            _bonusTitle.gameObject.SetActive(true);
            _bonusTitle.LocalizedText = "monsterunboxingmenu_title_bonus_body";
            _menuButton.gameObject.FindComponent<LocalizedTextField>("Text").LocalizedText = "monsterunboxingmenu_bonusnextbutton";

            _bonusZone.SetActive(true);
            RectTransform newButton = _menuButton.transform as RectTransform;
            SwapButtons(newButton);
            LoadingManager.Instance.WaitEverythingLoaded(BonusZoneLoaded);
        } else if (_currentStep == UnboxingStep.StarBoxUnBoxing) {
            var starboxZoneRect = _starboxZone.transform as RectTransform;
            starboxZoneRect.anchoredPosition = new Vector2(starboxZoneRect.rect.width, 0);

            gameObject.FindComponent<LocalizedTextField>("Header/Title").LocalizedText = "monsterunboxingmenu_title_starbox";
            _bonusTitle.gameObject.SetActive(true);
            _bonusTitle.LocalizedText = "monsterunboxingmenu_title_starbox_body";
            _menuButton.gameObject.FindComponent<LocalizedTextField>("Text").LocalizedText = "monsterunboxingmenu_starboxnextbutton";

            _starboxZone.SetActive(true);
            RectTransform newButton = _menuButton.transform as RectTransform;
            // When a bonus will follow the star box, the star box button is shown instead of the
            // menu button, so its label can differ from the final exit button.
            if (_hasBonusLoot)
            {
                newButton = _starBoxButton.transform as RectTransform;
            }
            SwapButtons(newButton);
            LoadingManager.Instance.WaitEverythingLoaded(StarBoxZoneLoaded);
        }
    }

    /// <summary>
    /// Unsubscribes first, so the slide runs only once. Over 0.2 s the star zone moves to the
    /// centre while the unboxing zone moves left by the star zone's width; DisplayStarBoxUnboxing
    /// runs when that finishes.
    /// </summary>
    public void StarBoxZoneLoaded() {
        LoadingManager.Instance.Unsubscribe(StarBoxZoneLoaded);

        var unboxingZoneRect = _unboxingZone.transform as RectTransform;
        var starboxZoneRect = _starboxZone.transform as RectTransform;

        Vector2 starboxZoneAnchoredPos = new Vector2(-starboxZoneRect.rect.width, unboxingZoneRect.anchoredPosition.y);

        FrameRateController.Instance.DeclareActivity(1f);
        starboxZoneRect.DOAnchorPos(Vector2.zero, 0.2f).SetEase(Ease.OutCubic);
        unboxingZoneRect.DOAnchorPos(starboxZoneAnchoredPos, 0.2f).SetEase(Ease.OutCubic).OnComplete(DisplayStarBoxUnboxing);
    }

    public void BonusZoneLoaded() {
        LoadingManager.Instance.Unsubscribe(BonusZoneLoaded);

        // Slides out whichever zone is on screen: the star zone after a star box, otherwise the
        // box zone.
        var closeZoneRect = (_hasStarBox ? _starboxZone.transform : _unboxingZone.transform) as RectTransform;
        var bonusZoneRect = _bonusZone.transform as RectTransform;

        Vector2 scaleZoneAnchoredPos = new Vector2(-bonusZoneRect.rect.width, closeZoneRect.anchoredPosition.y);

        // Once the tutorial is complete, reaching the bonus counts toward the general unlock
        // challenge.
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockMonster", 1);
		}

        FrameRateController.Instance.DeclareActivity(1f);
        bonusZoneRect.DOAnchorPos(Vector2.zero, 0.2f).SetEase(Ease.OutCubic);
        closeZoneRect.DOAnchorPos(scaleZoneAnchoredPos, 0.2f).SetEase(Ease.OutCubic).OnComplete(DisplayBonusLootUnboxing);
    }

    /// <summary>
    /// Runs after the slide. It leaves only the bonus zone active and enables BonusScript, which
    /// SkipAnim can later tell to complete its animation.
    /// </summary>
    private void DisplayBonusLootUnboxing() {
        _unboxingZone.SetActive(false);
        _starboxZone.SetActive(false);
        _bonusZone.SetActive(true);
        _bonusZone.GetComponent<BonusScript>().enabled = true;

        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            var monsterDef = _missionRecord.theDungeon.GetBonusLoot().Definition;
            // The evolution material challenges here count only while the campaign progression is
            // an event progression.
            if (monsterDef.Type == MonsterType.EvoMaterial && _campaignProgress is EventProgression)
            {
                if (monsterDef.MonsterID.Contains("Frog")) {
                    ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockMonsterFrog", 1);
                } else if (monsterDef.MonsterID.Contains("Snake")) {
                    ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockMonsterSnake", 1);
                } else if (monsterDef.MonsterID.Contains("Voodoo")) {
                    ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockMonsterVoodoo", 1);
                }else if (monsterDef.MonsterID.Contains("Blaze")) {
                    ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockMonsterBlaze", 1);
                }else if (monsterDef.MonsterID.Contains("Mandragore")) {
                    ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnlockMonsterMandrake", 1);
                }
            }
        }
    }

    /// <summary>
    /// Enabling StarBoxOpeningScript starts the star box reveal, which SkipAnim can complete early.
    /// </summary>
    private void DisplayStarBoxUnboxing() {
        SoundManager.instance.PlaySound("Sound/SoundFX/endscreen_treasure_sound");
        _unboxingZone.SetActive(false);
        _starboxZone.SetActive(true);
        _bonusZone.SetActive(false);
        _starboxZone.GetComponent<StarBoxOpeningScript>().enabled = true;
    }

    /// <summary>
    /// The button currently on screen, which the next SwapButtons call slides out. It is null after
    /// SwapButtons(null).
    /// </summary>
    RectTransform _oldButton;

    /// <summary>
    /// The old button loses input and slides down by the taller of the two heights, or up by its
    /// own height when there is no new button, and is deactivated when the 0.1 s tween ends. The
    /// new button starts at that lower spot and, after a 0.1 s delay, slides to the old button's
    /// position.
    /// </summary>
    private void SwapButtons(RectTransform newButton) {
        if (newButton == null && _oldButton == null) return;
        FrameRateController.Instance.DeclareActivity(1f);
        _oldButton.gameObject.SetInputEventsEnables(false);

        var _oldButtonPos = _oldButton.anchoredPosition;

        Vector2 oldButtonTargetPos;
        if (newButton != null) {
            newButton.gameObject.SetInputEventsEnables(true);

            oldButtonTargetPos = new Vector2(0, -Mathf.Max(newButton.rect.height, _oldButton.rect.height));

            newButton.anchoredPosition = oldButtonTargetPos;
            newButton.gameObject.SetActive(true);
            newButton.DOAnchorPos(_oldButtonPos, 0.1f).SetEase(Ease.OutCubic).SetDelay(0.1f);
        } else {
            oldButtonTargetPos = new Vector2(0, _oldButton.rect.height);
        }

        // The old object is captured in a local, because _oldButton is replaced below before the
        // tween's completion callback runs.
        var oldButton_tmp = _oldButton.gameObject;
        _oldButton.DOAnchorPos(oldButtonTargetPos, 0.1f).SetEase(Ease.OutCubic).OnComplete(() => { DisposeButton(oldButton_tmp); });

        _oldButton = newButton;
    }

    private void DisposeButton(GameObject obj) {
        obj.SetActive(false);
    }

    /// <summary>
    /// Removes the current button from view and saves progression before leaving, so state changed
    /// since Start is written out.
    /// </summary>
    private void ReturnToCorrectMenu() {
        SwapButtons(null);
        _menuButton.onClick.RemoveListener(ReturnToCorrectMenu);
        ProgressionManager.Instance.SaveProgressionToDisk(false);
        ReturnToCampaignFlow();
    }

    /// <summary>
    /// Order of checks: a pending campaign completion reward, then an ally invite, then tutorial
    /// routing, then the choice of campaign menu. Any step that opens a popup returns, and its
    /// close handler calls back in; the invite handlers pass askFriend false so the invite is not
    /// offered twice.
    /// </summary>
    private void ReturnToCampaignFlow(bool askFriend = true) {
        if (_justCompletedCampaign)
        {
            _justCompletedCampaign = false;
            HandleCampaignCompletedReward(_campaignProgress);
            return;
        }

        if (askFriend && FriendManager.Instance.SelectedAlly != null && !FriendManager.Instance.SelectedAlly.bot &&
            !ProgressionManager.Instance.PlayerProgression.Isolated && MissionRecord.Cleared)
        {
            // The invite popup is offered only when the ally is neither a friend nor already
            // covered by the second IsFriend check, and there is room for another friend. An
            // existing friend's bonus is credited instead.
            if (FriendManager.Instance.IsFriend(FriendManager.Instance.SelectedAlly.objectId))
            {
                FriendManager.Instance.CreditUsedFriendBonus(FriendManager.Instance.SelectedAlly);
            } 
            else if (!FriendManager.Instance.IsFriend(FriendManager.Instance.SelectedAlly.objectId, true) && FriendManager.Instance.EnoughFriendRoom()) 
            {
                var popup = (PopUpManager.Instance.PushPopup("AllyInvitePopUp") as AllyInvitePopUp);

                popup.Configure(HandleInviteFriend, HandleInviteFriendDeclined, false);
                return;
            }
        }

        MenuManager.Instance.ResetTransitionalVariable();
        MenuManager.Instance.PlayMenuMusic(false);

        //If the current event is complete, we go to the campaign menu
        bool isEventComplete = ProgressionManager.Instance.GetCurrentEventIsComplete();

        // Players still in the first dungeon tutorial are moved to the inbox tutorial step and
        // always sent home, skipping the campaign menus.
        if (TutorialManager.Instance.StateIsLowerOrEqualThan(TutorialStep.FirstDungeon)) {
            TutorialManager.Instance.SetState(TutorialStep.InboxMenuRail);
            TutorialManager.Instance.ReleaseAriannaGuide();
            MenuManager.Instance.GotoMenu(MenuManager.HomeMenuName, MenuManager.EMenuAnimation.OLDLEFTNEWUP);
            UserSettings.Instance.SaveSettings();
            return;
        }
        if (TutorialManager.Instance.StateIs(TutorialStep.NextDungeonRail)) {
            TutorialManager.Instance.SetState(TutorialStep.WaitForEnoughMonsters);
        }

        var nextCampaign = CampaignsDefinitionManager.Instance.CurrentCampaign;

        if (TutorialManager.Instance.StateIs(TutorialStep.WaitingEndDungeon2)) {
            TutorialManager.Instance.CheckIfPassToEvoTuto();
        } else if (TutorialManager.Instance.StateIs(TutorialStep.WaitForEnoughMonsters)) {
            TutorialManager.Instance.CheckIfPassToFusionTuto();
        } else if (TutorialManager.Instance.CheckEventsTutoTrigger()) {
            TutorialManager.Instance.EventTutoStarted = true;
            MenuManager.Instance.GotoMenu("CampaignMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
            return;
        }

        // An event campaign just cleared counts as complete even if isEventComplete is false.
        // Together with an unlocked campaign or a completed event, this sends the player to the
        // campaign list rather than the detail menu.
        var campaignAppearToBeComplete = MissionRecord.JustBeenCleared && nextCampaign is EventDefinition && ProgressionManager.Instance.GetCurrentCampaignProgression().IsCleared(nextCampaign);
        if (MissionRecord.CampaignUnlocked != null || isEventComplete || campaignAppearToBeComplete) {
            MenuManager.Instance.GotoMenu("CampaignMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
        } else {
            MenuManager.Instance.GotoMenu("CampaignDetailMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
        }
    }

    /// <summary>
    /// Set in Start when a campaign's completion reward was just granted. It is cleared before the
    /// reward popup is shown, so the popup appears once.
    /// </summary>
    private bool _justCompletedCampaign = false;

    void HandleCampaignCompletedReward(CampaignProgression campaignProgress)
    {
        // The flag is set on the progression object here, and the reward popup shows the same
        // reward the inbox message carried.
        campaignProgress.CompletedRewardGiven = true;

        var valuable = CampaignsDefinitionManager.Instance.CurrentCampaign.GetFullyCompleteReward();

        RewardPopup rewardPopup = PopUpManager.Instance.PushPopup("RewardPopup") as RewardPopup;

        if (CampaignsDefinitionManager.Instance.CurrentCampaign is EventDefinition)
        {
            rewardPopup.Title = "completed_reward_event_title";
        }
        else
        {
            rewardPopup.Title = "completed_reward_campaign_title";
        }
        rewardPopup.Caption = "completed_reward_body";
        rewardPopup.Reward = valuable;

        rewardPopup.PopUpClosed += HandleCampaignRewardPopUpClosed;
    }

    /// <summary>
    /// Chains difficulty unlock popups: each close asks UnlockDifficulty for another, and the flow
    /// resumes only when it returns null.
    /// </summary>
    void HandleCampaignRewardPopUpClosed(object sender)
    {
        var nextPopup = ProgressionManager.Instance.UnlockDifficulty();
        if(nextPopup != null) {
            nextPopup.PopUpClosed += HandleCampaignRewardPopUpClosed;
        }
        else {
            ReturnToCampaignFlow();
        }
    }

    /// <summary>
    /// If there is room for another friend, the invite is sent. When SendInvite returns true, a
    /// loading popup stays until the inbox sync callback continues the flow; otherwise the flow
    /// continues at once. When there is no room, a message is shown and closing it continues the
    /// flow.
    /// </summary>
    void HandleInviteFriend(object sender) {
        if (FriendManager.Instance.CountFriend(true) < FriendManager.Instance.FriendsMax) {
            PopUpManager.Instance.ClosePopup(sender as PopUpGeneric);
            if (InboxManager.Instance.SendInvite(FriendManager.Instance.SelectedAlly, ContinueFlowAfterSyncInbox)) {
                _loadingPopup = (PopUpManager.Instance.PushPopup("LoadingPopUp")as LoadingPopUp).Configure("askally_sendinvite"); 
            }
            else {
                ReturnToCampaignFlow(false);
            }
		}
        else
        {
            var popup = PopUpManager.Instance.ShowMessage("inboxmessage_nomorefriendroom_title", "inboxmessage_nomorefriendroom_body", "ok_button");
            popup.PopUpClosed += HandleInviteFriendDeclined;
        }
    }

    /// <summary>
    /// Inbox sync callback for the invite: closes the loading popup if one was shown, then finishes
    /// the flow without asking about the ally again.
    /// </summary>
    void ContinueFlowAfterSyncInbox(object sender, EventArgs e) {
		if(_loadingPopup != null)
        	_loadingPopup.ValidateAndClose();
        ReturnToCampaignFlow(false);
    }

	private void HandleInviteFriendDeclined(object sender) {
        ReturnToCampaignFlow(false);
    }

    /// <summary>
    /// Advances one step for each tap or back action. StarBox leads to Bonus or GoToMenu, Bonus
    /// leads to GoToMenu, and any remaining animation is completed before moving on. The card's
    /// monster popup is blocked whenever the screen is about to leave.
    /// </summary>
    private void SkipAnim() {
        ResolveGameObjects();

        switch (_currentStep) {
            case UnboxingStep.OpenBox:
                OpenBoxes();
                break;
            case UnboxingStep.SkipBoxOpening:
                if (_hasStarBox) {
                    _currentStep = UnboxingStep.StarBoxUnBoxing;
                    SwitchUnboxingZones();
                } else if (_mazeProgress != null && _hasBonusLoot) {
                    _currentStep = UnboxingStep.BonusLootUnBoxing;
                    SwitchUnboxingZones();
                } else {
                    _theCard.BlockMonsterPopupOpening = true;
                    _currentStep = UnboxingStep.GoToMenu;
                    ReturnToCorrectMenu();
                }
                break;
            case UnboxingStep.BonusLootUnBoxing:
                _theCard.BlockMonsterPopupOpening = true;
                _currentStep = UnboxingStep.GoToMenu;
                if (_bonusZone != null) {
                    BonusScript bonusAnimation = _bonusZone.GetComponent<BonusScript>();
                    if (bonusAnimation != null) {
                        bonusAnimation.CompleteAnimation();
                    }
                }
                ReturnToCorrectMenu();
                break;
            case UnboxingStep.StarBoxUnBoxing:
	            {
		            StarBoxOpeningScript starBoxAnimation = _starboxZone.GetComponent<StarBoxOpeningScript>();
		            if (starBoxAnimation != null)
		            {
			            starBoxAnimation.CompleteAnimation();
		            }

		            if (_mazeProgress != null && _hasBonusLoot)
		            {
			            _currentStep = UnboxingStep.BonusLootUnBoxing;
			            SwitchUnboxingZones();
		            }
		            else
		            {
			            _theCard.BlockMonsterPopupOpening = true;
			            _currentStep = UnboxingStep.GoToMenu;
			            ReturnToCorrectMenu();
		            }

		            break;
	            }
            case UnboxingStep.GoToMenu:
                _theCard.BlockMonsterPopupOpening = true;
                ReturnToCorrectMenu();

                break;
        }

        // A pending back button callback is invoked after the step has been handled.
        if (_backButtonCallBack != null) {
            _backButtonCallBack(null);
		}
    }

    /// <summary>
    /// The back action is treated like a tap: the callback is stored so SkipAnim can invoke it
    /// after advancing one step.
    /// </summary>
    public override void GoBackAction(CallbackInvoker.EventCallback callBAck) {
        _backButtonCallBack = callBAck;
        SkipAnim();
    }

    #endregion

    #region MenuBase

    public override void OnDisplayed() {
        base.OnDisplayed();
    }

    #endregion
}
