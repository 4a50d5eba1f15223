/*
 * Lays out a grid of DropSlot objects, lines by columns, instantiated from a Resources prefab, and
 * places MenuMonsterCardScript cards in them. Card clicks are forwarded as CardClickedOnGrid and
 * plus-button clicks as OnPlusClicked. ResolveGameObjects lazily loads the prefab and derives the
 * slot size from the MenuMonsterCard prefab plus the margin. UpdateLayout destroys the old slots
 * and cards, resizes the RectTransform and recreates the slots row by row. Slot indices are
 * row-major (index = line × columns + column), which SetFromList, SetCard and GetCard rely on.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class MonsterGrid : MonoBehaviour {

	#region member
	[SerializeField]
	private GameObject _slotPrefab;

	/// <summary>
	/// Resources path used when the slot prefab is loaded lazily.
	/// </summary>
	private string _slotPrefabName = "CardSlot";

	[SerializeField]
	private int _nbLines = 2;
	[SerializeField]
	private int _NbColumns = 5;
	[SerializeField]
	private float _itemMargin = 20;
	/// <summary>
	/// Card prefab size plus the margin on each axis; set in ResolveGameObjects.
	/// </summary>
	private Vector2 _slotSize = Vector2.zero;

	private List<DropSlot> _slotList;
	/// <summary>
	/// Cards placed through SetFromList; ClearCards destroys them.
	/// </summary>
	private List<MenuMonsterCardScript> _cardList;
	#endregion

	#region properties
	public float Margin {
		get { return _itemMargin; }
		set {
			// Shifts the slot size by the change in margin, then rebuilds; e.g. margin 20→30 with
			// a 200×300 card turns slots of 220×320 into 230×330.
			_slotSize += new Vector2(value - _itemMargin, value - _itemMargin);
			_itemMargin = value;
			UpdateLayout();
		}
	}

	public int NbLine {
		get { return _nbLines; }
		// Only stores the value; UpdateLayout or InitializeGrid must run for the grid to change.
		set {
			if (_nbLines != value) {
				_nbLines = value;
			}
		}
	}

	public int NbColumn {
		get { return _NbColumns; }
		set {
			if(_NbColumns != value) {
				_NbColumns = value;
			}
		}
	}

	public List<DropSlot> SlotList{
		get{ return _slotList; }
	}
	#endregion

	#region event
	public delegate void CardClickedOnGridEvent(MenuMonsterCardScript senderCard, MonsterGrid gridSource);
	public event CardClickedOnGridEvent CardClickedOnGrid;

	public event Utils.CallbackHandler OnPlusClicked;									
	#endregion

	#region API
	public void SetSlotPrefab(string name){
		_slotPrefabName = name;
		// On a first call ResolveGameObjects already loads the new name; the explicit load below
		// covers grids that were already resolved.
		ResolveGameObjects();
		_slotPrefab = Resources.Load(_slotPrefabName) as GameObject;
	}

	public void InitializeGrid(int lineNb, int columnNb) {
		ResolveGameObjects();
		_nbLines = lineNb;
		_NbColumns = columnNb;
		this.UpdateLayout();
	}

	private void ResolveGameObjects() {
		// Runs once, keyed on _slotList being null.
		if(_slotList == null) {
			_slotPrefab = Resources.Load(_slotPrefabName) as GameObject;
			_slotList = new List<DropSlot>();
			RectTransform cardTransform = (Resources.Load("MenuMonsterCard") as GameObject).transform as RectTransform;
			_slotSize = new Vector2(cardTransform.rect.width + _itemMargin, cardTransform.rect.height + _itemMargin);
		} 
	}

	public void ResizeGrid() {
		ResolveGameObjects();
		Vector3 position = this.transform.localPosition;
		(this.transform as RectTransform).offsetMin = new Vector2(0f, 0f);
		(this.transform as RectTransform).offsetMax = this.CalculateGridSize(this.NbLine, this.NbColumn);
		this.transform.localPosition = position;
	}

	public Vector2 CalculateGridSize(int line, int column) {
		ResolveGameObjects();
		// E.g. 2 lines and 5 columns with 220×320 slots give 1100×640.
		return new Vector2(column * _slotSize.x, line * _slotSize.y);
	}

	public void UpdateLayout() {
		ResolveGameObjects();
		foreach(DropSlot slot in _slotList) {
			// Detached first because Destroy only takes effect at the end of the frame, while the
			// rebuild happens now.
			slot.transform.SetParent(null);
			Destroy(slot.gameObject);
		}
		_slotList.Clear();
		// Cards are destroyed with the slots, so anything set earlier must be set again.
		this.ClearCards();

		this.ResizeGrid();
		// The first column centre sits half a slot from the left edge, and rows run downward from
		// the top; e.g. a width of 1100 with 220-wide slots puts the columns at −440, −220, 0,
		// 220, 440.
		float startX = -(this.transform.GetComponent<RectTransform>().rect.width/2) + _slotSize.x/2;
		float startY = -(_slotSize.y/2);
		for(int i=0; i<this.NbLine; ++i) {
			for(int j=0; j<this.NbColumn; ++j) {
				float posX = startX + j * _slotSize.x;
				float posY = startY - i * _slotSize.y;
				DropSlot slot = CreateSlot(_slotSize, new Vector2(posX, posY));
				_slotList.Add(slot);
			}
		}
	}

	public void ClearCards() {
		// The first call only creates the list.
		if(_cardList == null) {
			_cardList = new List<MenuMonsterCardScript>();
			return;
		}

		foreach(MenuMonsterCardScript card in _cardList) {
			Destroy(card.gameObject);
		}
		_cardList.Clear();
	}

	public void SetFromList(List<MenuMonsterCardScript> cardlist = null) {
		for(int y = 0; y < NbLine; y++)
		{
			for(int x = 0; x < NbColumn; x++)
			{
				// Row-major order; slots past the end of cardlist get a null card. Placed cards
				// are also added to _cardList so that ClearCards destroys them.
				int index = (y* NbColumn) + x ;

				if(cardlist != null && index < cardlist.Count){
					SetCard(index, cardlist[index]);
					_cardList.Add(cardlist[index]);
				}else{
					SetCard(index, null);
				}
			}
		}
	}

	public void SetCard(int index, MenuMonsterCardScript card) {
		// An out-of-range index is ignored. The previous card's click handler is removed so only
		// the current card forwards clicks, and the slot is re-enabled each time.
		if(_slotList.Count > index) {
			DropSlot currentSlot = _slotList[index];
			if(currentSlot.Card != null) {
				currentSlot.Card.CardClicked -= OnCardClicked;
			}

			_slotList[index].Card = card;
			_slotList[index].SetSlotEnabled(true);

			if(card != null) {
				card.CardClicked += OnCardClicked;
			}
		}
	}

	/// <summary> THIS Disables the slots from the end. 
	/// Passing a number of n disables the last n - 1 slots. </summary>
	public void DisableSlots(long number, bool showPluses = true) {
		for(int i = _slotList.Count - 1; i >= 0; i--) {
			// With 10 slots and number 3, only i = 8 and 9 pass, so number − 1 slots are disabled;
			// number ≤ 1 disables none.
			if(i > _slotList.Count - number) {
				if(showPluses) {
					// Listeners are cleared before adding, so one click raises OnPlusClicked once.
					_slotList[i].PlusButton.onClick.RemoveAllListeners();
					_slotList[i].PlusButton.gameObject.SetActive(true);
					_slotList[i].PlusButton.enabled = true;
					_slotList[i].PlusButton.onClick.AddListener(HandleOnPlusClicked);
				}

				_slotList[i].SetSlotEnabled(false);
			}
		}
	}

	void HandleOnPlusClicked ()
	{
		if(OnPlusClicked != null) {
			OnPlusClicked(this);
		}
	}

	private DropSlot CreateSlot(Vector2 size, Vector2 pos, string name = null) {
		GameObject item = GameObject.Instantiate(_slotPrefab as GameObject);
		// The offsets below set the slot rect to the requested size before it is moved to its
		// centre position.
		Utils.KeepSizeButChangeParent(item.transform, this.transform);
		(item.transform as RectTransform).offsetMin = new Vector2(0, 0);
		(item.transform as RectTransform).offsetMax = size;
		item.transform.localPosition = pos;
		DropSlot slot = item.gameObject.GetComponent<DropSlot>();
		return slot;
	}

	/// <summary>
	/// Gets the card by monster identifier.
	/// return the MenuMonsterCardScript in the grid with the passed monsterID or null if none is found.
	/// </summary>
	/// <returns>The card by monster identifier.</returns>
	/// <param name="monsterID">Monster identifier.</param>
	public MenuMonsterCardScript GetCardByMonsterIdForEvoTuto(string monsterID)
	{
		if(string.IsNullOrEmpty(monsterID) || _slotList == null || _slotList.Count == 0)
		{
			return null;
		}

		MenuMonsterCardScript card      = null;

		foreach (var slot in _slotList) 
		{
			if(slot.Card != null && slot.Card.PlayerMonster.Definition.MonsterID == monsterID)
			{
				// When several cards hold the same monster, the one with the highest level wins;
				// on a tie the earlier slot is kept.
				if(card == null || card.PlayerMonster.Level < slot.Card.PlayerMonster.Level)
				{
					card = slot.Card;
				}
			}
		}
			
		return card;
	}

	public bool HasMonsterInGrid(string monsterID){
		if(string.IsNullOrEmpty(monsterID) || _slotList == null || _slotList.Count == 0)
		{
			return false;
		}

		foreach (var slot in _slotList) 
		{
			if(slot.Card != null && slot.Card.PlayerMonster.Definition.MonsterID == monsterID)
			{
				return true;
			}
		}

		return false;
	}

	public MenuMonsterCardScript GetCard(int line, int column) {
		// Row-major index, matching the order UpdateLayout creates the slots in.
		return GetCard(line * this.NbColumn + column);
	}
	public MenuMonsterCardScript GetCard(int index) {
		return _slotList[index].Card;
	}

	public MenuMonsterCardScript GetCard(PlayerMonster monster) {
		int index = IndexOf(monster);
		if(index == -1) return null;
		return _slotList[index].Card;
	}

	public DropSlot GetSlot(int index) {
		return _slotList[index];
	}

	public List<PlayerMonster> GetMonstersInGrid() {
		List<PlayerMonster> monsterList = new List<PlayerMonster>();
		// Returns null when there are no slots, but an empty list when slots exist and none hold a
		// card.
		if(_slotList == null || _slotList.Count == 0) return null;
		for(int i=0; i<_slotList.Count; ++i) {
			if(_slotList[i].Card != null && _slotList[i].Card.PlayerMonster != null) {
				monsterList.Add(_slotList[i].Card.PlayerMonster);
			}
		}
		return monsterList;
	}

	public int IndexOf(PlayerMonster monster) {
		for(int i=0; i<_slotList.Count; ++i) {
			// Matches by reference, whereas FindIndexById compares Id values.
			if(_slotList[i].Card != null && _slotList[i].Card.PlayerMonster == monster) return i;
		}
		return -1;
	}

	public int FindIndexById(PlayerMonster monster)
	{
		for(int i=0; i<_slotList.Count; ++i) {
			if(_slotList[i].Card != null && _slotList[i].Card.PlayerMonster.Id == monster.Id) return i;
		}
		return -1;
	}

	public int IndexOf(DropSlot slot)
	{
		for(int i=0; i<_slotList.Count; ++i) {
			if(_slotList[i] == slot) return i;
		}
		return -1;
	}

	public int NbCard {
		// Counts occupied slots, unlike Length, which is the capacity.
		get { 
			int currentCount = 0;
			for(int i=0; i<_slotList.Count; ++i) {
				if(_slotList[i].Card != null) currentCount++;
			}
			return currentCount;
		}
	}

	public bool CheckIfContainsById(PlayerMonster playerMonster)
	{
		return FindIndexById(playerMonster) != -1;
	}

	public bool Contains(PlayerMonster playerMonster) {
		return IndexOf(playerMonster) != -1;
	}

	public int Length {
		// Computed from the configured lines and columns, so it can differ from the slot count if
		// the setters changed them without a rebuild.
		get{ return _nbLines * _NbColumns;}
	}

	#endregion

	#region callbacks
	private void OnCardClicked(MenuMonsterCardScript senderCard) {
		// Adds this grid as the source so handlers can tell grids apart.
		if(CardClickedOnGrid != null) CardClickedOnGrid(senderCard, this);
	}
	#endregion
}
