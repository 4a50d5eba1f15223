/*
 * Single shared holder of the user's SettingModel. It is loaded lazily from settings.json on first
 * read, and a default model is used when loading returns null.
 */
using JALTAREL.Core;


public class UserSettings
{
    private static UserSettings _instance = new UserSettings();
    private SettingModel _settings;

    private UserSettings() { }

    public static UserSettings Instance
    {
        get
        {
            return _instance;
        }
    }

    public SettingModel CurrentSettings
    {
        get
        {
            if (_settings == null)
            {
                _settings = FileManager.Instance.GetJSONObject<SettingModel>("settings.json", false, true);
                if (_settings == null)
                {
                    _settings = new SettingModel();
                }
            }

            return _settings;
        }
    }

    /// <summary>
    /// Replaces the cached model and saves it at once. Passing null clears the cache without
    /// writing, so the next read loads from the file again.
    /// </summary>
    public void OverrideSettings(SettingModel settings)
    {
        _settings = settings;
        SaveSettings();
    }

    public void SaveSettings()
    {
        if (_settings == null)
        {
            return;
        }

        FileManager.Instance.SaveJSONObject<SettingModel>("settings.json", _settings, false);
    }
}
