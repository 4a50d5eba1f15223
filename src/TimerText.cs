using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A Text counting down to ReferenceDate, refreshed every second: the time left, written into
/// the localized TextTemplate ("{0}") when one is set, then the localized TextAtTimeUp once the
/// date is reached.
/// </summary>
public class TimerText : Text
{
    /// <summary>
    /// A localization key with "{0}" for the time left; the bare time when empty.
    /// </summary>
    public string TextTemplate = null;

    private string _textAtTimeUp = null;
    private DateTime _referenceDate = DateTime.MinValue;
    private bool _hasReference = false;
    private float _nextRefresh = 0f;

    /// <summary>
    /// The date counted down to, in local or universal time (its Kind says which).
    /// </summary>
    public DateTime ReferenceDate
    {
        get { return _referenceDate; }
        set
        {
            _referenceDate = value;
            _hasReference = true;
            Refresh();
        }
    }

    /// <summary>
    /// A localization key shown when the time is up, or when there is no date to count to.
    /// </summary>
    public string TextAtTimeUp
    {
        get { return _textAtTimeUp; }
        set
        {
            _textAtTimeUp = value;
            Refresh();
        }
    }

    void OnEnable()
    {
        Refresh();
    }

    void Update()
    {
        if (Time.unscaledTime >= _nextRefresh)
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        _nextRefresh = Time.unscaledTime + 1f;

        // With no date yet, only the time-up text can be shown; otherwise the text is left as is.
        if (!_hasReference)
        {
            if (!string.IsNullOrEmpty(_textAtTimeUp))
            {
                text = LocalizationManager.Instance.Localize(_textAtTimeUp);
            }
            return;
        }

        TimeSpan left = _referenceDate.ToUniversalTime() - DateTime.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            if (!string.IsNullOrEmpty(_textAtTimeUp))
            {
                text = LocalizationManager.Instance.Localize(_textAtTimeUp);
                return;
            }
            left = TimeSpan.Zero;
        }

        string time = LocalizationManager.Instance.LocalizeTime(left);
        text = string.IsNullOrEmpty(TextTemplate) ? time : string.Format(LocalizationManager.Instance.Localize(TextTemplate), time);
    }
}
