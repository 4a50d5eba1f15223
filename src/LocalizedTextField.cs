using UnityEngine.UI;

/// <summary>
/// A Text that shows a localization key in the player's language. A text written in the prefab
/// is taken as its key when the component wakes up.
/// </summary>
public class LocalizedTextField : Text
{
    private string _localizedText;

    /// <summary>
    /// The key shown; setting it writes its localized text (a text that is no key shows as it
    /// is).
    /// </summary>
    public string LocalizedText
    {
        get { return _localizedText; }
        set
        {
            _localizedText = value;
            text = string.IsNullOrEmpty(value) ? string.Empty : LocalizationManager.Instance.Localize(value);
        }
    }

    void Awake()
    {
        // A copy keeps its original's key, and localizes it again in case the texts were not
        // loaded yet when the original woke up.
        string key = _localizedText ?? text;
        if (!string.IsNullOrEmpty(key))
        {
            LocalizedText = key;
        }
    }
}
