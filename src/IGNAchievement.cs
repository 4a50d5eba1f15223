/*
 * An in-game notification view that fills its title and body with localized text. The text comes
 * either from a daily challenge's keys or from caller-supplied keys, and the caller can also swap
 * the icon and the background colour. Start reports the notification as opened, then looks up the
 * text fields if the serialized references were not set.
 */
using UnityEngine;
using UnityEngine.UI;

public class IGNAchievement : InGameNotifcationGeneric
{
    #region private members
    #region public inspector members
    [SerializeField]
    private LocalizedTextField _title;
    [SerializeField]
    private LocalizedTextField _body;
    [SerializeField]
    private Button _bigButton;
    [SerializeField]
    private ContentImage _icon;
    [SerializeField]
    private Image _bgImage;
    #endregion
    #endregion

    #region MonoBehaviour
    void Start()
    {
        OnNotificationOpened();
        ResolveComponents();
    }

    private void ResolveComponents()
    {
        // The fallback lookup runs only when _bigButton was not assigned in the inspector. _icon
        // and _bgImage are never looked up here.
        if (_bigButton == null)
        {
            _bigButton = Utils.FindComponent<Button>(this.gameObject, "BigButton");
            _title = Utils.FindComponent<LocalizedTextField>(this.gameObject, "BigButton/Title");
            _body = Utils.FindComponent<LocalizedTextField>(this.gameObject, "BigButton/Body");
        }
    }
    #endregion

    #region public interface
    public void SkipNotification()
    {
        InGameNotificationsManager.Instance.CompleteTweenOfActiveNotification();
    }

    internal override void SetUpNotification(DailyChallenge achievement)
    {
        // The keys are built from the challenge id. For an id of 7, the title is the localized
        // prefix plus ": " plus the localized "achievement_7_title". The body formats the
        // challenge's Goal into "achievement_7_body".
        _title.text = LocalizationManager.Instance.Localize("daily_challenge_prefix_notification") + ": "+ LocalizationManager.Instance.Localize("achievement_"+achievement.Id+"_title");
        _body.text = string.Format(LocalizationManager.Instance.Localize("achievement_" + achievement.Id + "_body"), achievement.Goal);
        BestFitStaticFont.UpdateFontSizes(gameObject);
    }

    public void SetUpNotification(string title, string message, string image = null, string color = null)
    {
        _title.text = LocalizationManager.Instance.Localize(title);
        _body.text = string.Format(LocalizationManager.Instance.Localize(message)); 


        // A null image or colour leaves the current icon or background as it is.
        if (image != null)
        {
            _icon.ImagePath = image;
        }

        if (color != null)
        {
            Color c = Utils.ParseColor(color);
            _bgImage.color = c;
        }

        BestFitStaticFont.UpdateFontSizes(gameObject);
    }
    #endregion
}
