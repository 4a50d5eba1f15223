/*
 * Configure fills the six UI references (by child path, if the serialized ones are missing), sets
 * the localized texts, subscribes the optional handlers and rebinds both buttons, and only then
 * marks the pop-up ready. A click raises PopUpValidated or PopUpDeclined first and PopUpClosed
 * second.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A yes/no question: the accept button validates, the decline button (and the back key)
/// declines; both close it. Call Configure before it shows: it stays not ready until then.
/// </summary>
public class QuestionPopUp : PopUpGeneric
{
    [SerializeField] private LocalizedTextField _title;
    [SerializeField] private LocalizedTextField _body;
    [SerializeField] private Button _acceptButton;
    [SerializeField] private Button _declineButton;
    [SerializeField] private LocalizedTextField _acceptButtonText;
    [SerializeField] private LocalizedTextField _declineButtonText;

    public QuestionPopUp()
    {
        _isReady = false;
    }

    /// <summary>
    /// Only _title is tested, so the other five fields are looked up only when _title is also
    /// unset.
    /// </summary>
    private void ResolveObjects()
    {
        if (_title == null)
        {
            _title = Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/Title");
            _body = Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/Body");
            _acceptButton = Utils.FindComponent<Button>(gameObject, "PopUp/AcceptButton");
            _declineButton = Utils.FindComponent<Button>(gameObject, "PopUp/DeclineButton");
            _acceptButtonText = Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/AcceptButton/Text");
            _declineButtonText = Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/DeclineButton/Text");
        }
    }

    /// <summary>
    /// Texts are localization keys; the handlers are added to PopUpValidated and PopUpDeclined.
    /// </summary>
    public QuestionPopUp Configure(string title, string body, string acceptText = "accept_button", string declineText = "decline_button", CallbackHandler validated = null, CallbackHandler declined = null)
    {
        ResolveObjects();

        _title.LocalizedText = title;
        _body.LocalizedText = body;
        _acceptButtonText.LocalizedText = acceptText;
        _declineButtonText.LocalizedText = declineText;

        // Handlers are added rather than replaced, so configuring the same pop-up twice leaves
        // both handlers subscribed and both run.
        if (validated != null)
        {
            PopUpValidated += validated;
        }
        if (declined != null)
        {
            PopUpDeclined += declined;
        }

        // Clearing the listeners first keeps a reconfigured pop-up from running its action twice
        // per click.
        _acceptButton.onClick.RemoveAllListeners();
        _acceptButton.onClick.AddListener(AcceptAction);
        _declineButton.onClick.RemoveAllListeners();
        _declineButton.onClick.AddListener(DeclineAction);

        // Ready is set last, once texts and buttons are in place.
        updateReadystate(true);
        return this;
    }

    public void AcceptAction()
    {
        // The answer event fires before the close, so its handlers run while the pop-up is still
        // open.
        OnPopUpValidated();
        OnPopUpClosed();
    }

    public void DeclineAction()
    {
        OnPopUpDeclined();
        OnPopUpClosed();
    }
}
