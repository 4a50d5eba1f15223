/*
 * Lets the player pick a sorting option from a snapping scroll list; Result is the chosen index
 * into the list given to Configure. Configure stores the start index, builds one cell per item
 * with the localized key "monstersortingtype_" plus the item, and marks the popup ready. Opening
 * snaps to the start index, and both buttons simply close, leaving the caller to read Result.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class SortingPopUp : PopUpGeneric
{
    [SerializeField]
    private GameObject _cellPrefab;
    [SerializeField]
    private GameObject _grid;
    [SerializeField]
    private ScrollRectSnapping _scroll;
    [SerializeField]
    private Button _exitButton;
    [SerializeField]
    private Button _SortButton;
    /// <summary>
    /// Reapplied on every opening by OnPopUpOpened.
    /// </summary>
    private int _sortingIndex = 0;

    public int Result { get { return _scroll.ChosenIndex; } }

    public SortingPopUp()
        : base()
    {
        _isReady = false;
    }

    void Start()
    {
        _SortButton.onClick.AddListener(OnPopUpClosed);
        _exitButton.onClick.AddListener(OnPopUpClosed);
    }

    public override void OnPopUpOpened()
    {
        base.OnPopUpOpened();
        _scroll.SetCurrentIndex(_sortingIndex);
    }

    public SortingPopUp Configure(List<string> itemList, int beginIndex = 0)
    {
        _sortingIndex = beginIndex;

        // Without a prefab no cells are built, but the popup is still marked ready.
        if (_cellPrefab != null)
        {
            int itemNumber = itemList.Count;
            RectTransform gridTransform = _grid.transform as RectTransform;
            RectTransform gridParentTransform = _scroll.transform as RectTransform;

            // Cells take the prefab width and the scroll height, and the grid is made the scroll
            // height times the item count tall; for example, 4 items in a 200-high scroll give an
            // 800-high grid.
            _grid.GetComponent<GridLayoutGroup>().cellSize = new Vector2((_cellPrefab.transform as RectTransform).rect.width, gridParentTransform.sizeDelta.y);
            gridTransform.sizeDelta = new Vector2(gridParentTransform.sizeDelta.x, gridParentTransform.sizeDelta.y * itemNumber);
            gridTransform.localPosition = Vector2.zero;

            _scroll.Configure(itemList.Count);

            foreach (string item in itemList)
            {
                GameObject cell = Instantiate(_cellPrefab) as GameObject;
                LocalizedTextField cellTextField = cell.GetComponentInChildren<LocalizedTextField>();

                cellTextField.LocalizedText = "monstersortingtype_" + item;
                // Parenting keeps the world position, then z and scale are reset so the cell lies
                // flat at unit scale.
                cell.transform.SetParent(_grid.transform, true);
                cell.transform.localPosition = new Vector3(cell.transform.localPosition.x, cell.transform.localPosition.y, 0);
                cell.transform.localScale = Vector3.one;
            }
        }

        updateReadystate(true); // Display the pop up
        return this;
    }

    public override bool NeedBackgroundFade
    {
        get { return true; }
    }
}
