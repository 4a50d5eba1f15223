/*
 * Runs a feedback prompt with two buttons. Configure sets the texts and stores the close handler
 * and the reward flag. Each button logs an analytics event and reports to the base pop-up.
 * Accepting also opens a support page in the browser, with the player's identifiers in the query
 * string; declining, or closing without validation, skips that page. Both paths end in
 * ShowRewardAndClose. It either pushes a reward pop-up, which takes over the close handler, or
 * calls the handler at once, and then closes this pop-up.
 */
using UnityEngine;
using UnityEngine.UI;

public class FeedbackPopUp : PopUpGeneric
{
    [SerializeField]
    private LocalizedTextField _title;
    [SerializeField]
    private LocalizedTextField _body;
    [SerializeField]
    private Button _acceptButton;
    [SerializeField]
    private Button _declineButton;
    [SerializeField]
    private LocalizedTextField _acceptButtonText;
    [SerializeField]
    private LocalizedTextField _declineButtonText;
    /// <summary>
    /// Handler given to Configure. It runs when the flow ends, either directly or through the
    /// reward pop-up's PopUpClosed event.
    /// </summary>
    private PopUpGeneric.CallbackHandler _closedHandler;
    private bool _giveReward = true;

    private void Start()
    {
        ResolveObjects();
        this._acceptButton.onClick.AddListener(new UnityEngine.Events.UnityAction(this.AcceptClicked));
        this._declineButton.onClick.AddListener(new UnityEngine.Events.UnityAction(this.DeclineClicked));
    }

    /// <summary>
    /// Stores the callback in the base class field, then takes the same path as pressing decline,
    /// so the reward logic still runs.
    /// </summary>
    public override void CloseWithNoValidation(CallbackInvoker.EventCallback callBack)
    {
        this._backButtonCallBack = callBack;
        this.DeclineClicked();
    }

    private void DeclineClicked()
    {
        AnalyticsManager.Instance.TrackDesign("CancelFeedbackPopUp", new string[0]);
        base.OnPopUpDeclined();
        this.ShowRewardAndClose();
    }

    private void AcceptClicked()
    {
        AnalyticsManager.Instance.TrackDesign("AcceptFeedbackPopUp", new string[0]);
        base.OnPopUpValidated();
        this.OpenSupport();
    }

    /// <summary>
    /// Only _title is checked: when it is unset, all six references are looked up by path under
    /// this object. Configure calls this too, so it works even if it runs before Start.
    /// </summary>
    private void ResolveObjects()
    {
        if (this._title == null)
        {
            this._title = Utils.FindComponent<LocalizedTextField>(base.gameObject, "PopUp/Title");
            this._body = Utils.FindComponent<LocalizedTextField>(base.gameObject, "PopUp/Body");
            this._acceptButton = Utils.FindComponent<Button>(base.gameObject, "PopUp/AcceptButton");
            this._declineButton = Utils.FindComponent<Button>(base.gameObject, "PopUp/DeclineButton");
            this._acceptButtonText = Utils.FindComponent<LocalizedTextField>(base.gameObject, "PopUp/AcceptButton/Text");
            this._declineButtonText = Utils.FindComponent<LocalizedTextField>(base.gameObject, "PopUp/DeclineButton/Text");
        }
    }

    public FeedbackPopUp Configure(PopUpGeneric.CallbackHandler closed = null, bool giveReward = true, string altTitle = null, string altBody = null)
    {
        this.ResolveObjects();
        this._giveReward = giveReward;
        this._title.LocalizedText = altTitle ?? "askforfeedback_title";
        this._body.LocalizedText = altBody ?? "askforfeedback_body";
        this._closedHandler = closed;
        this._acceptButtonText.LocalizedText = "accept_button";
        this._declineButtonText.LocalizedText = "decline_button";
        this.updateReadystate(true);
        return this;
    }

    private void ShowRewardAndClose()
    {
        // The reward is skipped when Configure got giveReward false or the game config has no
        // rating reward. In that case the close handler is called here instead of by the reward
        // pop-up.
        if (this._giveReward && GlobalGameConfigManager.Instance.GameConfig.RatingReward != null)
        {
            RewardPopup rewardPopup = PopUpManager.Instance.PushPopup("RewardPopup", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as RewardPopup;
            rewardPopup.Title = "reward_rating_title";
            rewardPopup.Caption = "reward_rating_body";
            rewardPopup.Reward = GlobalGameConfigManager.Instance.GameConfig.RatingReward;
            rewardPopup.PopUpClosed += this._closedHandler;
            // Besides the pop-up, the same reward is also sent as an inbox gift message.
            InboxManager.Instance.SendGameplayMessage("msg_reward_rating_title", "msg_reward_rating_body", "msg_reward_rating_summary", new Gift("rating_reward", GlobalGameConfigManager.Instance.GameConfig.RatingReward, null), null);
        }
        else if (this._closedHandler != null)
        {
            this._closedHandler(this as PopUpGeneric);
        }
        base.OnPopUpClosed();
    }

    private void OpenSupport()
    {
        // The query holds the platform, this database id, the FBEmail value (empty when null), a
        // hash of id plus email, the language suffix, a random integer from 0 to 99999 and a
        // feedback flag. All but the last two are escaped.
        string arg = UpdateManager.GetLocalRegistry().Session.DataBaseId.ToString();
        string arg2 = ProgressionManager.Instance.PlayerProgression.FBEmail ?? string.Empty;
        Application.OpenURL(string.Concat(new string[]
        {
            GlobalGameConfigManager.Instance.GameConfig.SUPPORT_ADDRESS,
            "?p=",
            WWW.EscapeURL(Utils.GetCurrentPlateform()),
            "&u=",
            WWW.EscapeURL(arg),
            "&e=",
            WWW.EscapeURL(arg2),
            "&h=",
            WWW.EscapeURL(Utils.HashData(arg + arg2)),
            "&l=",
            WWW.EscapeURL(LocalizationManager.Instance.LanguageCodeSuffix),
            "&cb=",
            UnityEngine.Random.Range(0, 100000).ToString(),
            "&feedback=true"
        }));
        // Accepting also ends in the reward path, right after the browser is asked to open the
        // page.
        this.ShowRewardAndClose();
    }

}
