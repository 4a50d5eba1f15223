/*
 * A menu list that rebuilds its scrollable content each time ChangeList receives a list of item
 * GameObjects. It creates a fresh VerticalList prefab holding a GridLayoutGroup, moves the items
 * into it and sizes the grid from the number of active items. If a list is already shown, the old
 * one exits with a swipe and a coroutine loads the new one after LoadingDelay; otherwise the new
 * list is set up at once. Subclasses can override ConfigureItems, OnGridExit and OnGridEnter.
 * Scrolling works in normalized vertical positions derived from item indices, and optional render
 * pooling toggles each item's first child by visibility.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;


public abstract class MenuListScript : MenuMonoBehaviour
{
    protected GameObject itemPrefab;
    [SerializeField]
    protected float itemMargin;
    [SerializeField]
    protected ScrollRect _scroll;
	public float LoadingDelay = 0.3f;
	/// <summary>
	/// Items currently in the grid, replaced by each ChangeList call; it is not assigned until
	/// ChangeList has run.
	/// </summary>
	protected List<GameObject> _itemGOList;
	protected ChangeListAnim _currentAnim = ChangeListAnim.None;
	GridLayoutGroup _currentGrid;
	VerticalListScript _currentVertList;
	/// <summary>
	/// Absolute Time.time after which LoadAfterTimer loads the pending list; later ChangeList calls
	/// push it back.
	/// </summary>
	float _timer;
	/// <summary>
	/// Non-null while LoadAfterTimer is running, so repeated ChangeList calls reuse one coroutine
	/// instead of starting another.
	/// </summary>
	Coroutine _loadingCoroutine;
	/// <summary>
	/// True from the start of ChangeList until OnChangeListDone runs, which on the animated path is
	/// after the new grid has entered.
	/// </summary>
	bool _currentlyChanging;
    int _scrollIndex = 0;
    Tweener _changeTween;
    float[] _scrollPoints;
    /// <summary>
    /// Callback for the latest ScrollTo only; it is cleared once it fires.
    /// </summary>
    Utils.CallbackHandler _onScrollComplete;


	public enum ChangeListAnim
	{
		SwipeToLeft,
		SwipeToRight,
		None
	}

	public bool AllowItemsRenderPooling = true;

	protected MenuListScript()
	{
	}

    public ScrollRect Scroll
    {
        get
        {
            return _scroll;
        }
    }

	public List<GameObject> ItemGameObjects
	{
		get
		{
			return _itemGOList;
		}
	}

	public override bool NeedHeader
	{
		get
		{
			return true;
		}
	}

	public override bool NeedFooter
	{
		get
		{
			return true;
		}
	}

    /// <summary>
    /// The start index is capped at the last item, so 5 items with startIndex 9 scroll to index 4.
    /// </summary>
    public void ChangeList(List<GameObject> itemList, ChangeListAnim anim, int startIndex)
    {
        ChangeList(itemList, anim, false);
        ScrollIndex = Mathf.Min(_itemGOList.Count - 1, startIndex);
    }


	public void ChangeList(List<GameObject> itemList, ChangeListAnim anim = ChangeListAnim.None, bool hideFirstElement = false)
	{
		_currentlyChanging = true;

		// A null list is handled as an empty one.
		if (itemList == null)
			itemList = new List<GameObject>();

		if (itemList == null || itemList.Count == 0)
		{
			if (_currentVertList != null)
			{
                _currentVertList.transform.SetParent(null);
                _currentVertList.Destroy();
			}
		}

		VerticalListScript vertList = Utils.InstantiatePrefab("ScreenPrefabs/VerticalList").
			GetComponent<VerticalListScript>();
		vertList.gameObject.name = "VerticalList";

		GridLayoutGroup grid = vertList.gameObject.GetComponent<GridLayoutGroup>();

		RectTransform gridTransform = grid.transform as RectTransform;
        // The grid lays out every cell at the first item's size, so items are expected to share
        // that size.
        RectTransform itemGOTransform = (itemList.Count > 0) ? 
			itemList[0].transform as RectTransform
			: new RectTransform();

		if (itemGOTransform != null)
			grid.cellSize = itemGOTransform.sizeDelta;
		else
			grid.cellSize = Vector2.zero;

        ResizeGrid(grid, itemList);

		gridTransform.localPosition = Vector2.zero;
		for (int i = 0; i < itemList.Count; i++)
		{
            // The world position is kept while reparenting; z and scale are then reset so items
            // sit flat and unscaled in the grid.
            itemList[i].transform.SetParent(grid.transform, true);

            if (i == 0)
            {
				// A hidden first item stops counting toward the grid height, because ResizeGrid
				// counts only active items.
				if(hideFirstElement)
                	itemList[i].SetActive(false);
            }
            itemList[i].transform.localPosition = new Vector3(
                itemList[i].transform.localPosition.x,
                 itemList[i].transform.localPosition.y,
                 0);
            itemList[i].transform.localScale = Vector3.one;
		}

		BestFitStaticFont.UpdateFontSizes(grid.gameObject);

		_itemGOList = itemList;
		vertList.AnimDuration = LoadingDelay;
		_currentAnim = anim;

		// Replacing a shown list: scrolling stays off until OnGridEnter, and the new list starts
		// 960/ReScaleFactor to the right for SwipeToLeft, to the left for SwipeToRight, or in
		// place for None.
		if (_currentVertList != null)
		{
			_scroll.vertical = false;
			OnGridExit();
			_currentVertList.ExitScreenAndDestroy(anim);

			Vector3 transformChange = Vector3.zero;
			switch (anim)
			{
				case ChangeListAnim.SwipeToLeft:
					transformChange = new Vector3(960f / MenuManager.ReScaleFactor, 0, 0);
					break;
				case ChangeListAnim.SwipeToRight:
					transformChange = new Vector3(-960f / MenuManager.ReScaleFactor, 0, 0);
					break;
			}
			Utils.KeepSizeButChangeParent(vertList.transform, _scroll.transform, transformChange);

			_currentVertList = vertList;
			_currentGrid = grid;
			// Loading waits for the exit animation plus a small margin; with the default 0.3 s
			// delay that is 0.4 s.
			_timer = Time.time + LoadingDelay + .1f;

			if (_loadingCoroutine == null)
				_loadingCoroutine = StartCoroutine(LoadAfterTimer());
		}
		else
		{
			// First list shown: items are configured synchronously and the list becomes the scroll
			// content without any animation.
			ConfigureItems(false);
			vertList.SetAsReady();

			_currentVertList = vertList;
			_currentGrid = grid;

			Utils.KeepSizeButChangeParent(_currentVertList.transform, _scroll.transform, Vector3.zero);

            _scroll.content = _currentGrid.transform as RectTransform;
			OnChangeListDone();
		}
			

        // The earlier resize ran before the first item was hidden, so the grid height is
        // recalculated without it.
        if (hideFirstElement && itemList.Count > 1)
        {
            ResizeGrid(_currentGrid, _itemGOList);
            ScrollIndex = 0;
        }

        // Each new list is subscribed, and the call with 0 sets visibility for the top of the list
        // at once.
        if (AllowItemsRenderPooling)
        {
            _currentVertList.PositionUpdated += ListIsScrolling;
            ListIsScrolling(0);
        }
	}

    /// <summary>
    /// Activates the first child only for items inside the visible band, using the first item's
    /// height for every row. For example, with itemHeight 100, yPos 250 and a view 800 tall (1300
    /// with the 500 margin), indices 2 through 15 are shown. Lists with fewer than two items show
    /// everything.
    /// </summary>
    void ListIsScrolling(float yPos)
    {
        if (_itemGOList.Count < 2)
        {
            foreach (GameObject obj in _itemGOList)
            {
                Transform mainChild = obj.transform.GetChild(0);
                if (mainChild != null)
                    mainChild.gameObject.SetActive(true);
            }
        }
        else
        {
            Rect rect = (_itemGOList[0].transform as RectTransform).rect;
            float itemHeight = rect.height;
            float viewHeight = (_scroll.gameObject.transform as RectTransform).rect.height+500;

            int fromIndex = (int)Math.Floor(yPos / itemHeight);
            int toIndex = fromIndex + (int)Math.Ceiling(viewHeight / itemHeight);
            for (int i = 0; i < _itemGOList.Count; ++i)
            {
                GameObject obj = _itemGOList[i];
                Transform mainChild = obj.transform.GetChild(0);
                if (mainChild != null)
                    mainChild.gameObject.SetActive(i >= fromIndex && i <= toIndex);
            }
        }
    }

	/// <summary>
	/// Items not in the current list are ignored; a removed item is destroyed and the grid shrinks
	/// to match.
	/// </summary>
	public void DeleteItem(GameObject item)
	{
		if(_itemGOList.Contains(item))
		{
			_itemGOList.Remove(item);
			UnityEngine.GameObject.Destroy(item);

			ResizeGrid(_currentGrid, _itemGOList);
		}
	}

	/// <summary>
	/// Loops because _timer can move later while waiting; it then configures the new items and lets
	/// the list run its enter animation, and OnGridEnter fires once it has loaded.
	/// </summary>
	IEnumerator LoadAfterTimer()
	{
		while (Time.time < _timer)
		{
			yield return new WaitForSeconds(_timer - Time.time);

			yield return new WaitForEndOfFrame();
		}

		if (_currentVertList != null && _currentGrid != null)
		{
			ConfigureItems();
			_currentVertList.OnLoaded += OnGridEnter;
			_currentVertList.LoadAndEnterScreen();
		}

		_loadingCoroutine = null;
	}

	protected virtual void ConfigureItems(bool doAsync = true)
	{
	}

	protected virtual void OnGridExit()
	{
	}

	/// <summary>
	/// Overrides must call this base method, or scrolling stays disabled and CurrentlyChanging
	/// stays true.
	/// </summary>
	protected virtual void OnGridEnter()
	{
		_scroll.content = _currentGrid.transform as RectTransform;
		_scroll.vertical = true;
        OnChangeListDone();
	}

	/// <summary>
	/// Refits fonts once the items have their final layout.
	/// </summary>
	protected virtual void OnChangeListDone()
	{
		_currentlyChanging = false;

		if (_itemGOList != null && _itemGOList.Count > 0)
		{
			foreach (GameObject item in _itemGOList)
			{
				BestFitStaticFont.UpdateFontSizes(item);
			}
		}
	}

	public bool CurrentlyChanging
	{
		get
		{
			return _currentlyChanging;
		}
	}

    public int ScrollIndex {
        get {
            return _scrollIndex;
        }
        // The index is always stored, but scrolling only happens while the object is active, and
        // it is applied at the end of the frame so layout sizes are current.
        set {
            _scrollIndex = value;
            if (gameObject.activeSelf)
                StartCoroutine(iFocusOn(ComputeNewVerticalScrollPosition(value)));
        }
    }

	/// <summary>
	/// Errors from setting the position are logged rather than thrown out of the coroutine.
	/// </summary>
	IEnumerator iFocusOn(float x)
	{
		yield return new WaitForEndOfFrame();
		try
		{
			_scroll.verticalNormalizedPosition = x;
		}
		catch(Exception e)
		{ Debug.Log(e); }
	}

    /// <summary>
    /// Maps an index to a normalized position, where 1 is the top, over the scrollable range of
    /// grid height minus ContentHeight. Grid 1000, ContentHeight 400, item height 100 and index 3
    /// give 1 - 300/600 = 0.5. An empty list returns 1.
    /// </summary>
    public float ComputeNewVerticalScrollPosition(int index)
    {
        if (_itemGOList.Count == 0)
            return 1f;
        float contentHeight = ContentHeight;
        float gridHeight = (_currentGrid.transform as RectTransform).sizeDelta.y;
        float itemHeight = (_itemGOList[0].transform as RectTransform).sizeDelta.y;
        float normMax = gridHeight - contentHeight;
        float value = Mathf.Clamp01(1 - ((index*itemHeight) / normMax));
        return value;
    }
    

    /// <summary>
    /// With no list given it counts the current items; only activeSelf is checked.
    /// </summary>
    int CountNumberElemActive(List<GameObject> itemList = null)
    {
        int count = 0;
        if (itemList == null)
            itemList = _itemGOList;

        foreach (GameObject item in itemList)
        { 
            if (item.activeSelf)
                ++count;
        }
        return count;
    }

	/// <summary>
	/// Height is n × (item height + spacing) + one extra spacing + top and bottom padding. Item
	/// 100, spacing 10, padding 20 and 20, and n 3 give 330 + 10 + 40 = 380. Without an item
	/// transform, item height counts as 0.
	/// </summary>
	float GetGridSizeFromNbElem(int nbElem, GridLayoutGroup grid, RectTransform itemTrans)
	{
		if (itemTrans != null)
		{
			Vector2 itemSize = itemTrans.sizeDelta;
            return (itemSize.y + grid.spacing.y) * nbElem
                + grid.spacing.y
			 	+ grid.padding.bottom + grid.padding.top;
		}
		else
		{
			return (0 + grid.spacing.y) * nbElem + grid.spacing.y
				 + grid.padding.bottom + grid.padding.top;
		}
	}

    protected void UpdateGridSize(int focusOn = 0)
    {
        ResizeGrid(_currentGrid, _itemGOList);
    }

    /// <summary>
    /// Width follows the first item; height follows the count of active items.
    /// </summary>
    void ResizeGrid(GridLayoutGroup grid, List<GameObject> itemList)
    {
        int count = CountNumberElemActive(itemList);
        RectTransform itemGOTransform = (itemList.Count > 0) ?
            itemList[0].transform as RectTransform
            : new RectTransform();

        RectTransform gridTransform = grid.transform as RectTransform;
        if (itemGOTransform != null)
        {
            gridTransform.sizeDelta = new Vector2(itemGOTransform.sizeDelta.x, GetGridSizeFromNbElem(count, grid, itemGOTransform));
        }
        else
        {
            gridTransform.sizeDelta = new Vector2(0, GetGridSizeFromNbElem(count, grid, null));
        }
    }

    /// <summary>
    /// Returns the total duration, delay + 0.35 + 0.45 s, so callers can wait for it. The first
    /// item's movable panel is placed off screen to the left. After the delay, the grid grows over
    /// 0.35 s, then the panel slides back with an overshoot. Scrolling and grid input stay off
    /// until OnInsertFirstElementComplete. If the first item has no IListItem, nothing animates,
    /// but the duration is still returned.
    /// </summary>
    protected float PlayInsertFirstItemAnimation(float delay = 0)
    {
        float animDuration = .45f;
        float listSlidingDuration = .35f;
        Utils.KillAllTweens(this);

        IListItem firstItem = _itemGOList[0].GetComponent<IListItem>();
        if (firstItem != null)
        {
            GameObject movable = firstItem.GetMovablePanel();

            Vector3 targetPos = movable.transform.localPosition;
            movable.transform.localPosition = new Vector3(-960f / MenuManager.ReScaleFactor, targetPos.y, 0);

            DOVirtual.DelayedCall(delay, () => { MakeFirstItemAppear(listSlidingDuration); });
            _scroll.vertical = false;
            Utils.SetInputEventsEnables(_currentGrid.gameObject, false);

            Utils.KillAllTweens(movable.transform);
            movable.transform.DOLocalMove(targetPos, animDuration)
                .SetEase(Ease.OutBack)
                .SetDelay(delay+listSlidingDuration)
                .OnComplete(OnInsertFirstElementComplete);
        }
        return delay + listSlidingDuration + animDuration;
    }

    /// <summary>
    /// The grid is first set to the height of one item fewer and then tweened to the full height,
    /// so showing the first item opens a gap smoothly instead of jumping.
    /// </summary>
    void MakeFirstItemAppear(float listSlidingDuration)
    {
        Utils.SetInputEventsEnables(MenuManager.Instance.FooterPanel.gameObject, false);

        _itemGOList[0].SetActive(true);

        RectTransform gridTrans = _currentGrid.transform as RectTransform;
        gridTrans.sizeDelta = new Vector2(gridTrans.sizeDelta.x,
            GetGridSizeFromNbElem(_itemGOList.Count - 1, _currentGrid, _itemGOList[0].transform as RectTransform));

        gridTrans.DOSizeDelta(new Vector2(gridTrans.sizeDelta.x,
            GetGridSizeFromNbElem(_itemGOList.Count, _currentGrid, _itemGOList[0].transform as RectTransform)), listSlidingDuration)
            .SetEase(Ease.OutQuad);
    }

    /// <summary>
    /// Ends the insert animation with a fade, then restores scrolling and input on the scroll
    /// object and the footer.
    /// </summary>
    void OnInsertFirstElementComplete()
    {
        UIComponentManager.Instance.AddFading.FadeFromTo(new Color(.7f, .7f, .7f, 1), new Color(.3f, .3f, .7f, 0), .3f, null, true);
        _scroll.vertical = true;
        Utils.SetInputEventsEnables(_scroll.gameObject, true);
        Utils.SetInputEventsEnables(MenuManager.Instance.FooterPanel.gameObject, true);
    }

    public float ScrollPosition
    {
        get
        {
            return _scroll.verticalNormalizedPosition;
        }
        set
        {
            _scroll.verticalNormalizedPosition = value;
        }
    }

    /// <summary>
    /// Killing by the shared id leaves only one scroll tween running; a callback from an earlier,
    /// unfinished ScrollTo is replaced and never called.
    /// </summary>
    public void ScrollTo(int indexTo, float duration, float delay, Utils.CallbackHandler onComplete = null)
    {
        DOTween.Kill("ScrollingTween");
        _onScrollComplete = onComplete;
        indexTo = Mathf.Clamp(indexTo, 0, _itemGOList.Count - 1);
        DOTween.To(() => ScrollPosition, (x) => ScrollPosition = x, ComputeNewVerticalScrollPosition(indexTo), duration).
            SetId("ScrollingTween").
            SetEase(Ease.InOutQuad).
            SetDelay(delay).
            OnComplete(HandleScrollDone);
    }

    /// <summary>
    /// The callback is cleared after it runs, so each ScrollTo calls it at most once.
    /// </summary>
    void HandleScrollDone()
    {
        if (_onScrollComplete != null)
        {
            _onScrollComplete(this);
        }
        _onScrollComplete = null;
    }


    /// <summary>
    /// Only the current list is unsubscribed; earlier lists were already sent away to be destroyed.
    /// </summary>
    void OnDestroy()
    {
        if (AllowItemsRenderPooling)
        {
            if (_currentVertList != null)
                _currentVertList.PositionUpdated -= ListIsScrolling;
        }
    }

}
