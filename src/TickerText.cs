using UnityEngine;

/// <summary>
/// The footer's scrolling line: a localized message that runs from right to left across its
/// parent and starts again. A key with no translation shows nothing.
/// </summary>
public class TickerText : UnityEngine.UI.Text
{
    /// <summary>
    /// Scrolling speed, in units per second.
    /// </summary>
    public float Speed = 120f;

    private string _key;

    /// <summary>
    /// The localization key of the message (e.g. "ticker_innmenu").
    /// </summary>
    public string Text
    {
        get { return _key; }
        set
        {
            _key = value;
            string localized = string.IsNullOrEmpty(value) ? string.Empty : LocalizationManager.Instance.Localize(value);
            // Localize gives an unknown key back unchanged: such a menu has no message.
            text = localized == value ? string.Empty : localized;
            Restart();
        }
    }

    private float ParentWidth
    {
        get
        {
            RectTransform parent = rectTransform.parent as RectTransform;
            return parent != null ? parent.rect.width : 0f;
        }
    }

    /// <summary>
    /// Puts the message just past the right edge of the parent.
    /// </summary>
    private void Restart()
    {
        Vector2 pos = rectTransform.anchoredPosition;
        rectTransform.anchoredPosition = new Vector2(ParentWidth, pos.y);
    }

    void Update()
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        Vector2 pos = rectTransform.anchoredPosition;
        pos.x -= Speed * Time.deltaTime;
        // Once the whole message has left on the left, it comes back from the right.
        if (pos.x < -preferredWidth)
        {
            pos.x = ParentWidth;
        }
        rectTransform.anchoredPosition = pos;
    }
}
