using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Asks the player to rate the game with one to five stars, after a good session (see
/// CheckDisplayConditions). A grade of at least GameConfig.MinimumRatingForStore opens the
/// store's page; a lower one asks for feedback instead (FeedbackPopUp, which gives the rating
/// reward). "Later" declines. The date is kept so it does not ask again too soon, and a rated
/// version is never asked about again.
/// </summary>
public class RatingPopUp : PopUpGeneric
{
    [SerializeField] private LocalizedTextField _title;
    [SerializeField] private LocalizedTextField _body;
    /// <summary>
    /// The star buttons, one star first.
    /// </summary>
    [SerializeField] private List<Button> _stars = new List<Button>();
    [SerializeField] private Button _laterButton;

    private CallbackHandler _closed;

    public RatingPopUp()
    {
        _isReady = false;
    }

    /// <summary>
    /// True when the server allows rating, the tutorial is over, this version has not been rated,
    /// the player has done enough dungeons in this session and was not asked too recently.
    /// </summary>
    public static bool CheckDisplayConditions()
    {
        ConfigRegistry registry = UpdateManager.GetLocalRegistry();
        if (registry == null || registry.ServerBootData == null || !registry.ServerBootData.version.RatingEnabled)
        {
            return false;
        }
        if (!TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            return false;
        }

        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        GlobalGameConfigModel config = GlobalGameConfigManager.Instance.GameConfig;
        if (data.LastRatedVersion == UpdateManager.CLIENT_VERSION.Trim())
        {
            return false;
        }
        if (data.DungeonsDoneInCurrentSession < config.MinDungeonsInSessionForRating)
        {
            return false;
        }
        return (DateTime.UtcNow - data.LastRatingDate.ToUniversalTime()).TotalHours >= config.HoursBetweenRatingDisplay;
    }

    /// <summary>
    /// closed runs once the rating is over (after the feedback pop-up, if one follows);
    /// validated when the player gave a grade, declined when they chose later.
    /// </summary>
    public RatingPopUp Configure(CallbackHandler closed, CallbackHandler validated = null, CallbackHandler declined = null)
    {
        _closed = closed;
        if (validated != null)
        {
            PopUpValidated += validated;
        }
        if (declined != null)
        {
            PopUpDeclined += declined;
        }

        _title.LocalizedText = "rating_title";
        _body.LocalizedText = "rating_body";
        for (int i = 0; i < _stars.Count; i++)
        {
            int grade = i + 1;
            _stars[i].onClick.RemoveAllListeners();
            _stars[i].onClick.AddListener(() => { Rate(grade); });
        }
        _laterButton.onClick.RemoveAllListeners();
        _laterButton.onClick.AddListener(LaterAction);

        ProgressionManager.Instance.PlayerData.LastRatingDate = DateTime.UtcNow;
        ProgressionManager.Instance.SaveProgressionToDisk(false);
        AnalyticsManager.Instance.TrackDesign("OpenRatingPopUp");

        updateReadystate(true);
        return this;
    }

    private void Rate(int grade)
    {
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        data.LastRatedGrade = grade;
        AnalyticsManager.Instance.TrackDesign("RatingPopUp", "Grade", grade.ToString());

        OnPopUpValidated();
        if (grade >= GlobalGameConfigManager.Instance.GameConfig.MinimumRatingForStore)
        {
            data.LastRatedVersion = UpdateManager.CLIENT_VERSION.Trim();
            ProgressionManager.Instance.SaveProgressionToDisk(false);
            Application.OpenURL(UpdateManager.GetLocalRegistry().ServerBootData.version.RatingPath);
            Close();
        }
        else
        {
            ProgressionManager.Instance.SaveProgressionToDisk(false);
            // The feedback pop-up takes over the closed handler and gives the rating reward.
            FeedbackPopUp feedback = PopUpManager.Instance.PushPopup("FeedbackPopUp") as FeedbackPopUp;
            feedback.Configure(_closed);
            _closed = null;
            OnPopUpClosed();
        }
    }

    public void LaterAction()
    {
        OnPopUpDeclined();
        Close();
    }

    public override void CloseWithNoValidation(CallbackInvoker.EventCallback callBack = null)
    {
        _backButtonCallBack = callBack;
        LaterAction();
    }

    private void Close()
    {
        CallbackHandler closed = _closed;
        _closed = null;
        OnPopUpClosed();
        if (closed != null)
        {
            closed(this);
        }
    }
}
