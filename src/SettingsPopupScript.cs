/*
 * Each toggle button flips one flag on the shared settings model, saves at once and redraws all
 * four on/off labels through Refresh; the music toggle also asks the sound manager to update the
 * music volume before saving. Start wires every listener and draws the first labels. The opener
 * may call EnableExitDungeonButton to store a leave callback and show its button. Leaving
 * validates and closes the pop-up before running that callback, while the close button declines
 * and closes.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The settings (prefab "SettingsPopup"): music, sound effects and the two swipe directions,
/// each switched by its button and saved at once through UserSettings. In a dungeon it also has
/// a button to leave it.
/// </summary>
public class SettingsPopupScript : PopUpGeneric
{
    [SerializeField] private Button _musicButton;
    [SerializeField] private LocalizedTextField _musicState;
    [SerializeField] private Button _sfxButton;
    [SerializeField] private LocalizedTextField _sfxState;
    [SerializeField] private Button _reverseSwipeXButton;
    [SerializeField] private LocalizedTextField _reverseSwipeXState;
    [SerializeField] private Button _reverseSwipeYButton;
    [SerializeField] private LocalizedTextField _reverseSwipeYState;
    [SerializeField] private Button _exitDungeonButton;
    [SerializeField] private Button _closeButton;

    /// <summary>
    /// Set only through EnableExitDungeonButton; stays null when no callback was given.
    /// </summary>
    private CallbackHandler _exitDungeonAction;

    private void Start()
    {
        _musicButton.onClick.AddListener(() =>
        {
            CurrentSettings.MusicActive = !CurrentSettings.MusicActive;
            SoundManager.instance.UpdateMusicVolume();
            SaveAndRefresh();
        });
        _sfxButton.onClick.AddListener(() =>
        {
            CurrentSettings.SfxActive = !CurrentSettings.SfxActive;
            SaveAndRefresh();
        });
        _reverseSwipeXButton.onClick.AddListener(() =>
        {
            CurrentSettings.ReverseSwipeX = !CurrentSettings.ReverseSwipeX;
            SaveAndRefresh();
        });
        _reverseSwipeYButton.onClick.AddListener(() =>
        {
            CurrentSettings.ReverseSwipeY = !CurrentSettings.ReverseSwipeY;
            SaveAndRefresh();
        });
        _exitDungeonButton.onClick.AddListener(ExitDungeonAction);
        _closeButton.onClick.AddListener(QuitAction);

        Refresh();
    }

    /// <summary>
    /// Read from UserSettings on every access rather than cached, so each toggle and Refresh sees
    /// the model currently held there.
    /// </summary>
    private SettingModel CurrentSettings
    {
        get { return UserSettings.Instance.CurrentSettings; }
    }

    /// <summary>
    /// Shows the leave-dungeon button, which closes the settings and runs exitAction; null hides
    /// it (outside a dungeon).
    /// </summary>
    public void EnableExitDungeonButton(CallbackHandler exitAction)
    {
        _exitDungeonAction = exitAction;
        // A null callback hides the button, so ExitDungeonAction cannot be reached without one.
        _exitDungeonButton.gameObject.SetActive(exitAction != null);
    }

    private void ExitDungeonAction()
    {
        // Copied into a local before the pop-up validates and closes, so the callback stored at
        // this moment is the one that runs afterwards.
        CallbackHandler exitAction = _exitDungeonAction;
        OnPopUpValidated();
        OnPopUpClosed();
        if (exitAction != null)
        {
            exitAction(this);
        }
    }

    private void SaveAndRefresh()
    {
        UserSettings.Instance.SaveSettings();
        Refresh();
    }

    private void Refresh()
    {
        // Each label gets a localization key from its flag, e.g. MusicActive true gives
        // "settings_on".
        _musicState.LocalizedText = CurrentSettings.MusicActive ? "settings_on" : "settings_off";
        _sfxState.LocalizedText = CurrentSettings.SfxActive ? "settings_on" : "settings_off";
        _reverseSwipeXState.LocalizedText = CurrentSettings.ReverseSwipeX ? "settings_on" : "settings_off";
        _reverseSwipeYState.LocalizedText = CurrentSettings.ReverseSwipeY ? "settings_on" : "settings_off";
    }

    public void QuitAction()
    {
        OnPopUpDeclined();
        OnPopUpClosed();
    }
}
