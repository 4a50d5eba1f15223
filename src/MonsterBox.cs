/*
 * Shows the player's monsters as a paged grid of cards, with a chosen sort order, page buttons,
 * horizontal swipe paging and a count of monsters against capacity. Callers size the box with
 * InitializeAndFitIn and then pass monsters to UpdateCardList. That call copies the list, rebuilds
 * the sort options, sorts with PlayerMonsterComparer and renders a page through ShowPage, which
 * slices _monsterList by grid capacity and builds one card per monster. Scene references are
 * resolved lazily by ResolveGameObjects, which public entry points call first. Closing the sorting
 * or slot-shop pop-ups re-renders the page, and PageChanged fires after every render.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using UnityEngine.EventSystems;

public class MonsterBox : MonoBehaviour
{
	[SerializeField]
	GameObject _gridPrefab;
	[SerializeField]
	GameObject _BG;
	int _currentPage;
	[SerializeField]
	GameObject _pagination;
	[SerializeField]
	Text _pageText;
	[SerializeField]
	Button _previous;
	[SerializeField]
	Button _next;

    [SerializeField]
    Button _sortingButton;
    [SerializeField]
    LocalizedTextField _sortingLabel;
    List<string> _sortingList;
    MonsterSortingType _sorting = MonsterSortingType.cost;

	bool beginSwipeDetected = false;
	Vector2 downPosition = Vector2.zero;
	/// <summary>
	/// Minimum horizontal distance, in world units, between press and release for a drag to count
	/// as a swipe.
	/// </summary>
	float triggerSwipe = 1.5f;

	[SerializeField]
	Text _information;
	[SerializeField]
	GameObject _informationRoot;

	bool _showMonstersCount = true;


	/// <summary>
	/// Height of the box parts outside the grid; it is added to the grid height both when sizing
	/// the box and when testing whether a line count fits.
	/// </summary>
	float otherComponentHeight = 170f;

	[SerializeField]
	GameObject _cardPrefab;
	public event EventHandler PageChanged;

	/// <summary>
	/// When false, GetNextMonster and GetPreviousMonster skip monsters that are not in the
	/// bestiary.
	/// </summary>
	public bool AllowMonsterPopUpSwipe { get; set; }

	/// <summary>
	/// Orders null entries last, then optionally puts discovered monsters first, then uses the key
	/// for Mode. Ties fall back to Definition.Index ascending, then Level descending.
	/// </summary>
	public class PlayerMonsterComparer : IComparer<PlayerMonster>
	{
		private bool _unDiscoveredBehind;

		public PlayerMonsterComparer(MonsterSortingType mode, bool sortDiscovered = false)
		{
			Mode = mode;
			// sort discovered monsters first if true
			_unDiscoveredBehind = sortDiscovered;
		}

		private MonsterSortingType Mode { get; set; }

		public int Compare(PlayerMonster x, PlayerMonster y)
		{
			if (x == null && y == null)
				return 0;

			if (x == null)
				return 1;

			if (y == null)
				return -1;

			// Index mode skips the discovered grouping, so discovered and undiscovered monsters
			// stay interleaved by index. Two undiscovered monsters are compared only by Index,
			// whatever the mode.
			if(_unDiscoveredBehind && Mode != MonsterSortingType.index)
			{
				bool xIsInBestiary = ProgressionManager.Instance.PlayerData.IsMonsterInBestiary(x);
				bool yIsInBestiary = ProgressionManager.Instance.PlayerData.IsMonsterInBestiary(y);
				if (!xIsInBestiary && !yIsInBestiary)
				{
					return x.Definition.Index.CompareTo(y.Definition.Index);
				}
				else 
				{
					if (!xIsInBestiary)
						return 1;

					if (!yIsInBestiary)
						return -1;
				}
			}
				


			int compare = 0;
			// Keys compared as y against x sort highest first. For example, levels 10 (x) and 3
			// (y) give 3.CompareTo(10) = -1, so level 10 comes first. Index, name, element and
			// skill compare x against y and sort ascending.
			switch (Mode)
			{
				case MonsterSortingType.index:
					compare = x.Definition.Index.CompareTo(y.Definition.Index);
					break;
				case MonsterSortingType.name:
					compare = x.MonsterId.CompareTo(y.MonsterId);
					break;
				case MonsterSortingType.rarity:
					compare = y.Definition.Rarity.CompareTo(x.Definition.Rarity);
					break;
				case MonsterSortingType.level:
					compare = y.Level.CompareTo(x.Level);
					break;
                case MonsterSortingType.stars:
                    compare = y.Stars.CompareTo(x.Stars);
                    break;
				case MonsterSortingType.hp:
					compare = y.Hp.CompareTo(x.Hp);
					break;
                case MonsterSortingType.element:
                    compare = x.Definition.Element.CompareTo(y.Definition.Element);
                    break;
                case MonsterSortingType.attack:
                    compare = y.Dp.CompareTo(x.Dp);
                    break;
			    case MonsterSortingType.cost:
                    compare = y.Power.CompareTo(x.Power);
			        break;
				case MonsterSortingType.latest:
					compare = y.ObtainedDate.CompareTo(x.ObtainedDate);
					break;
                case MonsterSortingType.skill:
                    // If either side lacks a definition or ability, the pair counts as equal and
                    // is settled by the tie-breakers below.
                    if (x.Definition == null || x.Definition.Ability == null
                        || y.Definition == null || y.Definition.Ability == null)
                    {
                        compare = 0;
                    }
                    else
                    {
                        compare = x.Definition.Ability.CompareTo(y.Definition.Ability);
                    }
                    break;
				case MonsterSortingType.initiative:
					compare = y.Definition.AttackInitiative.CompareTo(x.Definition.AttackInitiative);
					break;
			    default:
					break;

			}

			// Tie-breakers keep the order stable between equal keys: lower Definition.Index first,
			// then higher Level.
			if (compare == 0)
				compare = x.Definition.Index.CompareTo(y.Definition.Index);

			if (compare == 0)
				compare = y.Level.CompareTo(x.Level);

			return compare;
		}
	}

	public int CurrentPage
	{
		get { return _currentPage; }
		// Setting the page also refreshes the label with a 1-based page number and a total of at
		// least 1, so page 0 with no pages reads as page 1 of 1.
		private set
		{
			_currentPage = value;
			if (_pageText != null)
			{
				int total = NbTotalPage;
				_pageText.text = string.Format(LocalizationManager.Instance.Localize("monsterbox_page"), _currentPage + 1, total <= 0 ? 1 : total);
			}
		}
	}

	/// <summary>
	/// Moves forward through the sorted list and wraps to the start. A monster missing from the
	/// list gives IndexOf -1, so the search starts at index 0.
	/// </summary>
	public PlayerMonster GetNextMonster(PlayerMonster monster)
	{
		int index = _monsterList.IndexOf(monster) + 1;
		if (index == _monsterList.Count)
			index = 0;

		if (!AllowMonsterPopUpSwipe)
		{
			// Keeps stepping forward, wrapping as it goes, until it reaches a monster that is in
			// the bestiary.
			while (!ProgressionManager.Instance.PlayerData.IsMonsterInBestiary(_monsterList[index]))
			{
				index++;
				if (index == _monsterList.Count)
					index = 0;
			}
		}

		return _monsterList[index];
	}

	/// <summary>
	/// Same as GetNextMonster but moves backward, wrapping from the first entry to the last.
	/// </summary>
	public PlayerMonster GetPreviousMonster(PlayerMonster monster)
	{
		int index = _monsterList.IndexOf(monster) - 1;
		if (index == -1)
			index = _monsterList.Count - 1;

		if (!AllowMonsterPopUpSwipe)
		{
			while (!ProgressionManager.Instance.PlayerData.IsMonsterInBestiary(_monsterList[index]))
			{
				index--;
				if (index == -1)
					index = _monsterList.Count - 1;
			}
		}

		return _monsterList[index];
	}

	MonsterGrid _grid;
	public MonsterGrid Grid { get { return _grid; } }

	bool _showIndex = false;
	bool _showTeam = false;
	bool _bestiaryMode = false;
	bool _shortClick = false;
	List<PlayerMonster> _monsterList;
	public List<PlayerMonster> MonsterList { get { return _monsterList; } }
	bool _showPluses;

	void Awake()
	{
		_monsterList = new List<PlayerMonster>();
		// References are resolved before the listeners are added because the buttons may only be
		// found by lookup.
		ResolveGameObjects();
        if (_previous != null)
            _previous.onClick.AddListener(GoPrevious);
        if (_next != null)
            _next.onClick.AddListener(GoNext);
        if (_sortingButton != null)
            _sortingButton.onClick.AddListener(OnSortingClicked);
	}

	/// <summary>
	/// Resolves the game objects.
	/// Needed because RessourceManager may instance it prior to Awake
	/// </summary>
	private void ResolveGameObjects()
    {
        
        // Each reference is loaded only while still null, so repeated calls do no extra work and
        // the grid is instantiated and subscribed to only once.
        if (_cardPrefab == null)
        {
            _cardPrefab = Resources.Load<GameObject>("MenuMonsterCard");
        }
		if (_gridPrefab == null)
		{
			_gridPrefab = Resources.Load<GameObject>("MonsterGrid");
		}
		if (_grid == null)
		{
			GameObject gridObject = Instantiate<GameObject>(_gridPrefab);
			Utils.KeepSizeButChangeParent(gridObject.transform, transform.FindChild("GridSlot"), Vector3.zero);
			_grid = gridObject.GetComponent<MonsterGrid>();
			_grid.OnPlusClicked += ManagePlusClicked;
			_grid.SetSlotPrefab("CardSlotWhite");
		}
		// The buttons, page text and info text are looked up only when _pagination itself is
		// unset.
		if (_pagination == null)
		{
			_pagination = transform.FindChild("Pagination").gameObject;
			_previous = Utils.FindComponent<Button>(_pagination, "Previous");
			_next = Utils.FindComponent<Button>(_pagination, "Next");
			_pageText = Utils.FindComponent<Text>(_pagination, "Text");
			_information = Utils.FindComponent<Text>(gameObject, "MonstersInfos/Text");
		}
        if (_sortingButton == null)
        {
            _sortingButton = Utils.FindComponent<Button>(gameObject, "SortButton");
        }
        if (_sortingLabel == null)
        {
            _sortingLabel = Utils.FindComponent<LocalizedTextField>(_sortingButton.gameObject, "Selected");
        }
        
	}

	void Update()
	{
		// Tracks one press/release pair. A press starts a swipe only if the raycast reaches this
		// box, and the release then decides the page direction.
		bool clicked = Input.GetMouseButtonDown(0);
		if (!beginSwipeDetected)
		{
			if (clicked && EventSystem.current != null)
			{
				PointerEventData pointer = new PointerEventData(EventSystem.current);
				pointer.position = Input.mousePosition;
				List<RaycastResult> raycastResults = new List<RaycastResult>();
				EventSystem.current.RaycastAll(pointer, raycastResults);

				bool detected = false;
				// The loop stops at the pop-up slot, so a press on a pop-up lying over the box
				// does not start a swipe.
				foreach (RaycastResult raycast in raycastResults)
				{
					if (raycast.gameObject == PopUpManager.Instance.PopUpSlot)
						break;

					if (raycast.gameObject == gameObject)
					{
						detected = true;
						break;
					}
				}

				if (detected)
				{
					beginSwipeDetected = true;
					downPosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);
				}
			}
		}

		if (beginSwipeDetected && Input.GetMouseButtonUp(0))
		{
			beginSwipeDetected = false;
			Vector2 upPosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);

			// Example: press at x = 3.0 and release at x = 1.0 gives 2.0, which exceeds 1.5, so a
			// leftward drag shows the next page.
			if (downPosition.x - upPosition.x > triggerSwipe)
			{
				GoNext();
			}
			else if (downPosition.x - upPosition.x < -triggerSwipe)
			{
				GoPrevious();
			}
		}
	}

	private void InitializeBox(int nbLine)
	{
		RectTransform rectTransform = transform as RectTransform;
		// The box height is the other components plus 90% of the height of a grid with five
		// columns. The view is then reset to page 0.
		rectTransform.sizeDelta = new Vector2(rectTransform.rect.width, otherComponentHeight + _grid.CalculateGridSize(nbLine, 5).y * 0.9f);
		_grid.InitializeGrid(nbLine, 5);
		ShowPage(0);
	}

	public void InitializeAndFitIn(float fitIn, int maxNbLine = 5, bool extendToScreenWidth = false)
    {
        if (extendToScreenWidth)
        {
            float scaleFactor = MenuManager.ReScaleFactor;
			RectTransform rect = _BG.transform as RectTransform;
			Vector2 currentSize = rect.sizeDelta;
			rect.sizeDelta = new Vector2(((RectTransform)UIComponentManager.Instance.Canvas.transform).rect.width * (1.0f / scaleFactor), currentSize.y);
        }

		// Tries line counts from maxNbLine downward and uses the first whose grid plus other
		// components is strictly shorter than fitIn. If none fits, one line is used.
		for (; maxNbLine > 0; maxNbLine--)
		{
			Vector2 boxSize = Grid.CalculateGridSize(maxNbLine, 5);
			boxSize.y += otherComponentHeight;
			if (boxSize.y < fitIn)
			{
				InitializeBox(maxNbLine);
				return;
			}
		}
		InitializeBox(1);
	}

    public void UpdateCardList(List<PlayerMonster> list, MonsterSortingType sort = MonsterSortingType.level, bool showindex = false, bool showteam = false, bool bestiaryMode = false, bool shortClick = false, bool showPluses = true, bool setFirstPage = true)
	{
		ResolveGameObjects();
		_monsterList.Clear();
		_monsterList.AddRange(list);
		_showIndex = showindex;
		_showTeam = showteam;
		_bestiaryMode = bestiaryMode;
		_shortClick = shortClick;
		_showPluses = showPluses;
        GenerateSortList();
		SetSorting(sort, setFirstPage);
		_previous.gameObject.SetActive(NbTotalPage > 1);
		_next.gameObject.SetActive(NbTotalPage > 1);
	}

	public void SetSorting(MonsterSortingType sort, bool updateDisplay = true)
	{
		_sorting = sort;
		// The bestiary flag becomes the comparer's discovered-first option.
		_monsterList.Sort(new PlayerMonsterComparer(sort, _bestiaryMode));
        // The label key is built from the enum name, for example "monstersortingtype_level".
        _sortingLabel.LocalizedText = "monstersortingtype_" + sort;
		// updateDisplay true returns to the first page; false re-renders the current page with the
		// new order.
		if (updateDisplay)
			ShowPage(0);
		else
			ShowPage(CurrentPage);
	}

	public void ShowPage(int page)
	{
		if(page < 0 || page > NbTotalPage)
			return ;

		CurrentPage = page;
		// Example: a grid Length of 15 on page 2 shows list entries 30 to 44. Positions past the
		// list end and null entries are skipped.
		int start = _grid.Length * page;
		int end = start + _grid.Length;

		UpdateMonstersInfos();

		List<MenuMonsterCardScript> cards = new List<MenuMonsterCardScript>();
		// The grid is emptied before the new cards are built.
		_grid.SetFromList(null);
		for (int i = start; i < end; i++)
		{
			if(i >= _monsterList.Count)
				continue;
			
			if (_monsterList[i] == null)
				continue;

			MenuMonsterCardScript card = CreateCard(_monsterList[i]);
			cards.Add(card);
		}
		_grid.SetFromList(cards);

		// Example: Length 15, page 1 gives end 30. With TotalMonsterSlot 20, this calls
		// DisableSlots(30 - 19) = DisableSlots(11, true).
		if (_showPluses && end >= ProgressionManager.Instance.PlayerData.TotalMonsterSlot)
		{
			_grid.DisableSlots(end - (ProgressionManager.Instance.PlayerData.TotalMonsterSlot - 1), true);
		}

		if (PageChanged != null)
		{
			PageChanged(this, null);
		}

	}

	public PlayerMonster GetPlayerMonsterForEvoTuo(string monsterID)
	{
		// Returns null for an empty id or an empty grid, even when the list holds matches.
		if(string.IsNullOrEmpty(monsterID) || Grid == null || Grid.Length == 0)
			return null;

		PlayerMonster highestLevel = null;
		// Returns the highest-level monster of that id in the whole list.
		foreach(PlayerMonster pm in _monsterList)
		{
			if(pm.MonsterId == monsterID && (highestLevel == null || highestLevel.Level < pm.Level))
				highestLevel = pm;
		}

		return highestLevel;
	}

	/// <summary>
	/// Matches by Id rather than by reference and returns the page that holds the monster, or -1 if
	/// it is not found.
	/// </summary>
	public int SearchMonsterPage(PlayerMonster monster)
	{
		if (monster == null)
			return -1;

		int index = _monsterList
			.FindIndex(x => x.Id == monster.Id);

		if (index != -1)
			return index / _grid.Length;
		else
			return -1;
	}

	public bool ShowMonstersCount
	{
		get
		{
			return _showMonstersCount;
		}
		set
		{
			_showMonstersCount = value;
			UpdateMonstersInfos();
		}
	}

	/// <summary>
	/// Bestiary mode shows discovered monsters against all defined monsters; otherwise it shows the
	/// inventory count against the slot total.
	/// </summary>
	void UpdateMonstersInfos()
	{
		ResolveGameObjects();
		if (_showMonstersCount)
		{
			_informationRoot.SetActive(true);
			if(_bestiaryMode)
			{
				_information.text = string.Format("{0} / {1}", ProgressionManager.Instance.PlayerData.MonstersBestiary.Count, MonsterDefinitionManager.Instance.AllMonsters.Count);
			}
			else
			{
				_information.text = string.Format("{0} / {1}", ProgressionManager.Instance.PlayerData.MonstersInventory.Count, ProgressionManager.Instance.PlayerData.TotalMonsterSlot);
			}
		}
		else
		{
			_informationRoot.SetActive(false);
			_information.text = string.Empty;
		}

	}

	/// <summary>
	/// With pluses shown, pages are counted from the slot total plus one extra cell. Example: 44
	/// slots over a grid of 15 gives 45/15 = 3 pages, while 45 slots gives 4. Without a grid the
	/// result is 1.
	/// </summary>
	public int NbTotalPage
	{
		get
		{
			if (_grid != null)
			{
				if (!_showPluses)
					return Mathf.CeilToInt(_monsterList.Count / (float)_grid.Length);
				else
					return Mathf.CeilToInt((ProgressionManager.Instance.PlayerData.TotalMonsterSlot + 1) / (float)_grid.Length);
			}
			return 1;
		}
	}

	void GoPrevious()
	{
		// Paging is ignored while the tutorial mask is active. Example wrap: page 0 of 3 gives (0
		// - 1 + 3) % 3 = 2.
		if (TutorialManager.Instance.TutoMask.IsActive)
			return;

		if (NbTotalPage > 1)
		{
			int next = (_currentPage - 1 + NbTotalPage) % NbTotalPage;
			if (CurrentPage != next)
				ShowPage(next);
		}
	}

	void GoNext()
	{
		if (TutorialManager.Instance.TutoMask.IsActive)
			return;

		if (NbTotalPage > 1)
		{
			// Wraps from the last page to page 0.
			int next = (_currentPage + 1) % NbTotalPage;
			if (CurrentPage != next)
				ShowPage(next);
		}
	}

	public MenuMonsterCardScript CreateCard(PlayerMonster monster)
	{
		// Create a card
		MenuMonsterCardScript script = MenuMonsterCardScript.Instantiate(null, _bestiaryMode || _shortClick,
		null, true, false);

		MonsterFusability fusability = MonsterFusability.Available;

		// Outside bestiary mode every monster is shown as discovered. When teams are shown, PvP
		// team membership takes precedence over other teams.
		bool discovered = !_bestiaryMode || ProgressionManager.Instance.PlayerData.IsMonsterInBestiary(monster);
		if(_showTeam)
		{
			if( ProgressionManager.Instance.PlayerData.IsMonsterInPvPTeam(monster))
			{
				fusability = MonsterFusability.InPvp;
			}
			else if( ProgressionManager.Instance.PlayerData.IsMonsterInTeams(monster))
			{
				fusability = MonsterFusability.InTeam;
			}
		}
		script.SetMonster(monster, _showIndex, false, fusability, discovered, this);
		return script;
	}
	private void OnSortingClicked()
    {
        SortingPopUp popup = PopUpManager.Instance.PushPopup("SortingPopUp", 0.0f, PopUpManager.EPopUpAnimation.QuadFromLeft) as SortingPopUp;
        // Looks up the current sort by its enum name. This gives -1 if that name was removed from
        // the bestiary list.
        int currentSorting = _sortingList.IndexOf(""+_sorting);
        popup.Configure(_sortingList, currentSorting);

        // A new handler is attached to each pop-up that opens.
        popup.PopUpClosed += HandleSortingPopUpClosed;
    }

	void ManagePlusClicked(object sender)
	{
		MiniShopPopUp popup = PopUpManager.Instance.ShowMiniShop("monsterbox_not_enough_room_title", "monsterbox_not_enough_room_body", "BoxSlotMiniShop", "BuyMoreSlots", PopUpManager.EPopUpAnimation.ScaleUp, 0);
		// NbTotalPage depends on TotalMonsterSlot, so after the shop closes the page is
		// re-rendered and the arrow visibility is recomputed.
		popup.PopUpClosed += HandlePopUpClosed;
	}

	void HandlePopUpClosed(object sender)
	{
		ShowPage(CurrentPage);
		_previous.gameObject.SetActive(NbTotalPage > 1);
		_next.gameObject.SetActive(NbTotalPage > 1);
	}

    void HandleSortingPopUpClosed(object sender)
    {
        int result = (sender as SortingPopUp).Result;
        // The chosen index maps back to the enum through the stored name.
        MonsterSortingType type = (MonsterSortingType)System.Enum.Parse(typeof (MonsterSortingType), _sortingList[result]);
        SetSorting(type) ;

		// In the collection, not the bestiary, a new choice of the player is tracked once and
		// stored as the player's favorite. Picking the same sorting again sends nothing.
		if (!_bestiaryMode && ProgressionManager.Instance.PlayerData.FavoriteSorting != type)
		{
			AnalyticsManager.Instance.TrackDesign("SelectedSortingOption", new string[] { "Source", MenuManager.Instance.CurrentMenu.name});
			ProgressionManager.Instance.PlayerData.FavoriteSorting = type;
		}
    }

    /// <summary>
    /// Lists the enum names in declaration order. Bestiary mode drops level, attack, hp and latest.
    /// </summary>
    void GenerateSortList()
    {
        if (_sortingList == null)
        {
            _sortingList = new List<string>();
        } else
        {
            _sortingList.Clear();
        }

        foreach (MonsterSortingType item in Enum.GetValues(typeof (MonsterSortingType)))
        {
            _sortingList.Add(item.ToString());
        }

        if (_bestiaryMode) {
            _sortingList.Remove("level");
            _sortingList.Remove("attack");
            _sortingList.Remove("hp");
            _sortingList.Remove("latest");
        }
    }

    // Clean grid to prevent non-garbage-collected instances
    void OnDestroy()
    {
        _grid.SetFromList(null);
    }
}
