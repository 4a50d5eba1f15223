/*
 * Shows up to Limit icons in a single-row grid, or a single-column one when Vertical is set. All
 * requested icons are revealed together, once every image has finished loading. Awake collects the
 * ContentImage children and hides every child. SetIcons starts the loads, and HandleSpriteLoaded
 * counts them down.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(GridLayoutGroup))]
public class IconGrid : MonoBehaviour
{
    #region private members
    private GridLayoutGroup _grid;
    private List<ContentImage> _iconList = new List<ContentImage>();
    #endregion

    #region public inspector members
    [SerializeField]
    private bool Centered = true;
    [SerializeField]
    private bool Vertical = false;
    [SerializeField]
    private int Limit = 3;
    #endregion

    private int _numberOfSpriteToLoad;
    private int _currentNbOfIcon;

    #region MonoBehaviour
    void Awake()
    {
        _grid = GetComponent<GridLayoutGroup>();
        _grid.childAlignment = Centered ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
        // With a constraint count of 1, the grid keeps one row, or one column when Vertical is
        // set.
        _grid.constraint = Vertical ? GridLayoutGroup.Constraint.FixedColumnCount : GridLayoutGroup.Constraint.FixedRowCount;
        _grid.constraintCount = 1;

        foreach (Transform child in transform)
        {
            ContentImage image = child.GetComponent<ContentImage>();
            
            if (image != null)
            {
                _iconList.Add(image);
            }
            
            child.gameObject.SetActive(false);
        }
    }

    void Start()
    {

    }
    #endregion

    #region public interface
    public bool SetIcons(List<string> icons)
    {
        // Null entries are removed from the caller's own list. The i-- re-checks the element that
        // shifts into the freed index.
        for (int i = 0; i < icons.Count; i++)
        {
            if (icons[i] == null)
            {
                icons.RemoveAt(i--);
            }
        }

        // Example: 5 icons, a Limit of 3 and 4 child slots give 3 loads to wait for.
        _numberOfSpriteToLoad = Mathf.Min(icons.Count, Mathf.Min(Limit, _iconList.Count));
        _currentNbOfIcon = _numberOfSpriteToLoad;

        // Slots past the number of icons or past Limit are hidden. The loaded slots stay hidden
        // until every load has reported back.
        for (int i = 0; i < _iconList.Count; i++)
        {
            if (i < icons.Count && i < Limit)
            {
                _iconList[i].LoadImage(icons[i], HandleSpriteLoaded, true);
            }
            else
            {
                _iconList[i].gameObject.SetActive(false);
            }
        }

        return true;
    }
    #endregion

    #region private interface
    /// <summary>
    /// Each finished load lowers the counter. When it reaches zero, the first _currentNbOfIcon
    /// slots are shown together. With zero icons no callback arrives, so nothing is shown.
    /// </summary>
    void HandleSpriteLoaded(string texName, Texture2D tex)
    {
        _numberOfSpriteToLoad--;
        if (_numberOfSpriteToLoad <= 0)
        {
            for(int i = 0; i < _currentNbOfIcon && i < _iconList.Count; i++)
            {
                _iconList[i].gameObject.SetActive(true);
            }
        }
    }
    #endregion
}
