using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A vertical picker on a ScrollRect whose content holds one item per viewport height: once the
/// player lets go, the list glides to the nearest item, and ChosenIndex is the item shown.
/// </summary>
[RequireComponent(typeof(ScrollRect))]
public class ScrollRectSnapping : MonoBehaviour
{
    /// <summary>
    /// How fast the list glides to the nearest item (fraction of the distance per 1/60 s).
    /// </summary>
    public float SnapSpeed = 0.25f;

    private ScrollRect _scroll;
    private int _count = 0;

    private ScrollRect Scroll
    {
        get
        {
            if (_scroll == null)
            {
                _scroll = GetComponent<ScrollRect>();
            }
            return _scroll;
        }
    }

    public void Configure(int count)
    {
        _count = count;
        Scroll.vertical = true;
        SetCurrentIndex(0);
    }

    /// <summary>
    /// The item nearest to the current scroll position (item 0 at the top).
    /// </summary>
    public int ChosenIndex
    {
        get
        {
            if (_count <= 1)
            {
                return 0;
            }
            float pos = Mathf.Clamp01(Scroll.verticalNormalizedPosition);
            return Mathf.Clamp(Mathf.RoundToInt((1f - pos) * (_count - 1)), 0, _count - 1);
        }
    }

    /// <summary>
    /// Shows the item at once.
    /// </summary>
    public void SetCurrentIndex(int index)
    {
        Scroll.verticalNormalizedPosition = PositionOf(Mathf.Clamp(index, 0, Mathf.Max(0, _count - 1)));
    }

    private float PositionOf(int index)
    {
        return _count <= 1 ? 1f : 1f - (float)index / (_count - 1);
    }

    void LateUpdate()
    {
        // While the player drags, the list follows the finger.
        if (_count <= 1 || Input.GetMouseButton(0))
        {
            return;
        }

        float target = PositionOf(ChosenIndex);
        float pos = Scroll.verticalNormalizedPosition;
        if (Mathf.Abs(target - pos) < 0.0005f)
        {
            Scroll.verticalNormalizedPosition = target;
            return;
        }
        float t = Mathf.Clamp01(SnapSpeed * Time.unscaledDeltaTime * 60f);
        Scroll.verticalNormalizedPosition = Mathf.Lerp(pos, target, t);
    }
}
