/*
 * Shows, inside a MonsterLinkerPopUp, the dungeons where a given monster can be found, one
 * "ticket" at a time. Configure asks progression for dungeons listing the monster; if there are
 * none it falls back to a locked dungeon from the campaign definitions and offers a summon option
 * when the gacha holds the monster. With several dungeons the user steps through them with the
 * next/prev buttons or a horizontal swipe over DungeonItem. Each step preloads the thumbnail
 * inside a loading block, slides the card out, reloads the ticket and slides it back in from the
 * other side. _isProcessingSwipe blocks further steps until ResetSwipingState runs at the end of
 * the slide-in.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DungeonLinker : MonoBehaviour
{
    /// <summary>
    /// The card that is moved during transitions and that a press must hit to start a swipe.
    /// </summary>
    public GameObject DungeonItem;

    [SerializeField]
    private Button _nextBtn;
    [SerializeField]
    private Button _prevBtn;
    [SerializeField]
    private Text _dungeonsCount;
    [SerializeField]
    private LocalizedTextField _dungeonTitle;
    [SerializeField]
    private LocalizedTextField _summonInfo;

    [SerializeField]
    private Text _dungeonChestCompletion;
    [SerializeField]
    private Text _dungeonRareCompletion;
    [SerializeField]
    private Text _dungeonCommonCompletion;

	public DungeonThumbnailScript DungeonThumbnail;

	public GameObject ChestsIndicator;
	public GameObject RaresIndicator;
	public GameObject CommonsIndicator;
    public GameObject ThumbnailBG;

    public GameObject CompletedStemp;
    public GameObject ClearedStemp;

	[SerializeField]
	private LocalizedTextField _body;
	/// <summary>
	/// Index into _dungeonsList; GoToNext and GoToPrev wrap it around both ends.
	/// </summary>
	public  int                indexOfCurrentDungeon;

	private Texture2D          _bg;
	private MonsterLinkerPopUp _parent;

	/// <summary>
	/// Only used when progression lists no dungeon for the monster.
	/// </summary>
	private DungeonDefSearchItem _lockedDungeon;

    public LocalizedTextField DifficultyText;

    public GameObject DifficultyRoot;

	private List<DungeonDefSearchItem> _dungeonsList = new List<DungeonDefSearchItem>();

    private string _monsterId;

    /// <summary>
    /// Guards AnimateEnd so a second call during the slide-in does not start another tween.
    /// </summary>
    private bool _isAnimatingEnd = false;

    private bool _beginSwipeDetected = false;
    /// <summary>
    /// Set by GoToNext/GoToPrev and cleared only by ResetSwipingState, so buttons and swipes are
    /// ignored for the whole transition.
    /// </summary>
    private bool _isProcessingSwipe = false;

    /// <summary>
    /// Chooses the direction of both the slide-out and the slide-in.
    /// </summary>
    private bool _isSwipingForPrev = false;

    private Vector2 _downPosition = Vector2.zero;
    /// <summary>
    /// Swipe threshold in world units, because both press and release points go through
    /// Camera.main.ScreenToWorldPoint.
    /// </summary>
    private float _triggerSwipe = 1.5f;

    /// <summary>
    /// Must run first: it stores the parent and monster id that the button callbacks and the gacha
    /// lookup use later.
    /// </summary>
    public void Configure(string monsterID, MonsterLinkerPopUp parent)
    {
        _parent = parent;
        _monsterId = monsterID;
        _dungeonsList = new List<DungeonDefSearchItem>(ProgressionManager.Instance.WhereToFindInProgression(monsterID, int.MaxValue));
        if (_dungeonsList.Count == 0) _lockedDungeon = CampaignsDefinitionManager.Instance.WhereToFindInDefinition(monsterID);
        LoadDungeonTicket();
    }

    /// <summary>
    /// firstCall is true from Configure and false after a transition; it decides whether to wait
    /// for loading before the parent shows, and whether AnimateEnd slides the new ticket in.
    /// </summary>
    void LoadDungeonTicket(bool firstCall = true)
    {
        if (_dungeonsList.Count == 0)
        {
            ThumbnailBG.SetActive(true);

            var indexs = CampaignsDefinitionManager.Instance.IndexsOfDungeon(_lockedDungeon.Dungeon.Id);

            _nextBtn.gameObject.SetActive(false);
            _prevBtn.gameObject.SetActive(false);

            // IndexsOfDungeon gives zero-based positions shown one-based, e.g. {0, 2, 4} is
            // displayed as 1, 3, 5; at least three entries are read.
            _body.text = LocalizationManager.Instance.Format("path_indicator", new string[] { (indexs[0] + 1).ToString(), (indexs[1] + 1).ToString(), (indexs[2] + 1).ToString() });
            _dungeonsCount.text = string.Empty;

            _dungeonTitle.LocalizedText = "monsterlinker_dungeonlocked";

            var resGacha = GachaManager.Instance.FindMonsterInGacha(_monsterId);

            // If the gacha does not have the monster, the summon text is left unchanged.
            if (resGacha.Count > 0)
                _summonInfo.LocalizedText = "monsterlinker_dungelocked_summonoption";

            // With no dungeon, the action button either opens the summon linker (monster in gacha)
            // or simply closes.
            SetUpParentActionButton(null, resGacha.Count > 0);
            // The locked ticket has no texture to wait for, so the parent is told right away that
            // it can show.
            _parent.ReadyToShow();
            DifficultyRoot.SetActive(false);
        }
        else
		{
            _summonInfo.text = string.Empty;
            var dungeon = _dungeonsList[indexOfCurrentDungeon];
            var progression = CampaignsDefinitionManager.Instance.GetDungeonProgressionByID(dungeon.Dungeon.Id, dungeon.Difficulty);

            DungeonThumbnail.gameObject.SetActive(true);
            DungeonThumbnail.ConfigureThumbnail(dungeon.Dungeon, progression, 0.28f);

            if (ProgressionManager.DifficultyLevelsEnabled)
            {
                DifficultyRoot.SetActive(true);
                DifficultyText.LocalizedText = "mode_" + dungeon.Difficulty.ToString();

                var eD = GlobalGameConfigManager.Instance.GameConfig.DifficultyModes;

                // Difficulty is used as an index into DifficultyModes; outside that list the text
                // keeps its previous colour.
                if (eD != null && dungeon.Difficulty < eD.Count)
                    DifficultyText.color = Utils.ParseColor(eD[dungeon.Difficulty].color);
            }
            else
                DifficultyRoot.SetActive(false);
            
            var indexs = CampaignsDefinitionManager.Instance.IndexsOfDungeon(dungeon.Dungeon.Id);

            // With one dungeon the arrows are hidden. Otherwise each step's GoToNext/GoToPrev
            // strips the listeners from its own button, and this branch adds them back when the
            // new ticket loads.
            if (_dungeonsList.Count == 1)
            {
                _nextBtn.gameObject.SetActive(false);
                _prevBtn.gameObject.SetActive(false);
            }
            else
            {
                _nextBtn.onClick.AddListener(GoToNext);
                _prevBtn.onClick.AddListener(GoToPrev);
            }

            _body.text = LocalizationManager.Instance.Format("path_indicator", new string[] { (indexs[0] + 1).ToString(), (indexs[1] + 1).ToString(), (indexs[2] + 1).ToString() });

            // Position counter, e.g. the second of three dungeons shows "2/3".
            if (_dungeonsList.Count > 1)
                _dungeonsCount.text = (indexOfCurrentDungeon + 1) + "/" + _dungeonsList.Count;
            else
                _dungeonsCount.text = string.Empty;

            // Strips a whitespace followed by digit/digit from the localized caption, so a caption
            // such as "Caves 1/3" becomes "Caves".
            _dungeonTitle.text = Regex.Replace(LocalizationManager.Instance.Localize(dungeon.Dungeon.Caption), @"\s\d/\d", string.Empty);

            CompletedStemp.SetActive(progression.IsCompleted(dungeon.Dungeon));
            // The two stamps are exclusive: Cleared shows only when the dungeon is cleared but not
            // completed.
            ClearedStemp.SetActive(!progression.IsCompleted(dungeon.Dungeon) && progression.Cleared);

            _dungeonChestCompletion.text = progression.OpenedChests.Count + "/" + dungeon.Dungeon.DungeonIndex.ChestNb;

            _dungeonRareCompletion.text = progression.CountRareLootObtained() + "/" + dungeon.Dungeon.CountTotalLoots(false, true, false);

            _dungeonCommonCompletion.text = progression.CountCommonLootObtained() + "/" + dungeon.Dungeon.CountTotalLoots(true, false, false);

            // Only on the first load is OnBGTextureReceived hooked to LoadingComplete between
            // Begin/EndLoadingBlock, so the parent shows once the thumbnail has loaded.
            if (firstCall)
            {
                LoadingManager.Instance.BeginLoadingBlock();
                LoadingManager.Instance.LoadingComplete += OnBGTextureReceived;
                DungeonThumbnail.gameObject.SetActive(true);
                DungeonThumbnail.ConfigureThumbnail(dungeon.Dungeon, progression, 0.28f);
                LoadingManager.Instance.EndLoadingBlock();
            }

            SetUpParentActionButton(dungeon);

            // After a transition the card is off-screen, so it is slid back in.
            if(!firstCall)
                AnimateEnd();
        }
    }

    void SetUpParentActionButton(DungeonDefSearchItem dungeonRef = null, bool optionalButton = false)
    {
        // Cleared first so a handler left from the previously shown dungeon does not also fire.
        _parent.ActionButton.onClick.RemoveAllListeners();

        if (dungeonRef == null) {
            
            _parent.SetActionButtonText(!optionalButton ? "ok_button" : "goto_button", optionalButton);

            _parent.ActionButton.onClick.AddListener(() => {
                if (optionalButton)
                {
                    _parent.OpenSummonLinker(_monsterId);
                }
                else 
                {
                    _parent.ValidateAndClose();
                }});
        }
        else 
        {
            _parent.SetActionButtonText("goto_button");

            // Closes all pop-ups, sets the player's selected difficulty to this dungeon's, then
            // deep-links to the campaign detail path built from the dungeon Id.
            _parent.ActionButton.onClick.AddListener(() => {
                PopUpManager.Instance.CloseAllPopUps();

                ProgressionManager.Instance.PlayerData.SelectedDifficulty = dungeonRef.Difficulty;

                DeepLinkManager.Instance.TravelTo("CampaignDetailMenu/Campaigns/" + dungeonRef.Dungeon.Id, MenuManager.EMenuAnimation.OLDLEFTNEWUP);
            });
        }
    }

    void OnBGTextureReceived ()
    {
        // Unsubscribes itself so later loading completions, such as those from swipes, do not call
        // ReadyToShow again.
        LoadingManager.Instance.LoadingComplete -= OnBGTextureReceived;
        _parent.ReadyToShow();
    }

    void ReleaseTexture()
    {
        ImageManager.Instance.ReleaseTexture(_bg);
        _bg = null;
    }

    void OnDestroy()
    {

        ReleaseTexture();

    }

    /// <summary>
    /// Swipe detection runs only when there is more than one dungeon to switch to.
    /// </summary>
    void Update()
    {
        if(_dungeonsList != null && _dungeonsList.Count > 1)
        {
            var pressed = Input.GetMouseButtonDown(0);

            //trigger the detection if we're clicking in the correct area
            if (!_beginSwipeDetected && pressed && EventSystem.current != null)
            {
                var isOnDungeonItem = false;

                var pointerData = new PointerEventData(EventSystem.current);

                pointerData.position = Input.mousePosition;

                var raycastResults = new List<RaycastResult>();

                EventSystem.current.RaycastAll(pointerData, raycastResults);

                foreach (var r in raycastResults)
                {
                    // Only a hit on the DungeonItem object itself counts; hits on its children do
                    // not start a swipe.
                    if (r.gameObject == DungeonItem)
                    {
                        isOnDungeonItem = true;
                        break;
                    }
                }

                if (isOnDungeonItem)
                {
                    _beginSwipeDetected = true;

                    _downPosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                }
            }

            // The release clears the tracking flag, so each swipe needs a new press on
            // DungeonItem.
            if (_beginSwipeDetected && Input.GetMouseButtonUp(0) && !_isProcessingSwipe)
            {
                _beginSwipeDetected = false;

                var upPosition = (Vector2)Camera.main.ScreenToWorldPoint(Input.mousePosition);

                // Leftward motion goes next and rightward goes previous; e.g. a press at x 2.0 and
                // release at x 0.2 gives 1.8 > 1.5, so GoToNext runs, while a difference of 1.0
                // does nothing.
                if (_downPosition.x - upPosition.x > _triggerSwipe)
                {
                    GoToNext();
                }
                else if (_downPosition.x - upPosition.x < -_triggerSwipe)
                {
                    GoToPrev();
                }
            }
            else if (_beginSwipeDetected && _isProcessingSwipe)
            {
                // During a transition a started press stays tracked; GetMouseButtonUp is true only
                // on the release frame, so it is evaluated on a later release after
                // ResetSwipingState.
                _beginSwipeDetected = true;
            }
        }
    }

    void GoToPrev()
    {
        // Ignored while a transition is running.
        if (!_isProcessingSwipe)
        {
            _isProcessingSwipe = true;

            _prevBtn.onClick.RemoveAllListeners();

            FrameRateController.Instance.DeclareActivity(5);
            _isSwipingForPrev = true;
            indexOfCurrentDungeon--;

            // Wraps from the first dungeon to the last, e.g. with three dungeons index 0 becomes
            // 2.
            if (indexOfCurrentDungeon < 0)
                indexOfCurrentDungeon = _dungeonsList.Count - 1;

            PreCacheAndLoadNextSprites();
        }
    }

    void GoToNext()
    {
        if (!_isProcessingSwipe)
        {
            _isProcessingSwipe = true;

            _nextBtn.onClick.RemoveAllListeners();

            FrameRateController.Instance.DeclareActivity(5);
            _isSwipingForPrev = false;
            indexOfCurrentDungeon++;
            // Wraps from the last dungeon back to 0.
            if (indexOfCurrentDungeon >= _dungeonsList.Count)
                indexOfCurrentDungeon = 0;

            PreCacheAndLoadNextSprites();
        }
    }

    /// <summary>
    /// The thumbnail preload runs inside a loading block, and AnimateTransition fires once
    /// LoadingComplete is raised.
    /// </summary>
    void PreCacheAndLoadNextSprites()
    {
        var dungeon = _dungeonsList[indexOfCurrentDungeon];

        LoadingManager.Instance.BeginLoadingBlock();

        MazeProgression progression = CampaignsDefinitionManager.Instance.GetDungeonProgressionByID(dungeon.Dungeon.Id, 0);

        LoadingManager.Instance.LoadingComplete += AnimateTransition;

		DungeonThumbnail.PreloadThumbnail(dungeon.Dungeon);

        LoadingManager.Instance.EndLoadingBlock();
    }

    void AnimateTransition ()
    {
        // Unsubscribes itself so it fires once per step. The card leaves toward local x 980 after
        // a prev step and −980 after a next step, over 0.18 s, then the ticket reloads.
        LoadingManager.Instance.LoadingComplete -= AnimateTransition;

        if (_isSwipingForPrev)
            (DungeonItem.transform as RectTransform).DOLocalMoveX(980f, 0.18f).SetEase(Ease.InQuad).OnComplete(PrepareNextDungeonShow);
        else
            (DungeonItem.transform as RectTransform).DOLocalMoveX(-980f, 0.18f).SetEase(Ease.InQuad).OnComplete(PrepareNextDungeonShow);
    }

    void PrepareNextDungeonShow()
    {
        LoadDungeonTicket(false);
    }

    void AnimateEnd()
    {
        if (_isAnimatingEnd)
            return;

        _isAnimatingEnd = true;

        Vector3 currentPos = (DungeonItem.transform as RectTransform).localPosition;

        if (_isSwipingForPrev)
        {
            // The card enters from the side opposite to its exit, scaled by ReScaleFactor; e.g.
            // with a factor of 2 a prev step starts it at x −490, then it moves to 0 over 0.25 s.
            currentPos.x = -980f / MenuManager.ReScaleFactor;

            (DungeonItem.transform as RectTransform).localPosition = currentPos;

            (DungeonItem.transform as RectTransform).DOLocalMoveX(0f, 0.25f).SetEase(Ease.OutQuad).OnComplete(ResetSwipingState);
        }
        else
        {
            currentPos.x = 980f / MenuManager.ReScaleFactor;

            (DungeonItem.transform as RectTransform).localPosition = currentPos;

            (DungeonItem.transform as RectTransform).DOLocalMoveX(0f, 0.25f).SetEase(Ease.OutQuad).OnComplete(ResetSwipingState);
        }
    }

    void ResetSwipingState()
    {
        // Clearing both flags re-enables the buttons, swipes and the next slide-in.
        _isProcessingSwipe = false;
        _isAnimatingEnd = false;
    }
}
