/*
 * Asks the player to confirm contact with one ally, reached either through an ally code or as a
 * suggestion, and shows that ally and the invite reward. Configure picks the ally, builds the
 * texts and stores the callbacks. Accepting updates challenge progress. For a first ally code with
 * enlisting enabled, it also records the referrer and queues a greeting to that ally before the
 * validated hooks run. Declining, and any outside close through CloseWithNoValidation, take the
 * same declined path.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// AllyInvite popUp.
/// Called when we receive a valid ally code, or when we want to suggest someone else to the current user.
/// </summary>
public class AllyInvitePopUp : PopUpGeneric
{
	#region explicitFields

	[SerializeField]
	private OfferDisplay _reward;

	[SerializeField]
	private AllyDisplay _ally;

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

	#endregion

	private CallbackHandler _validatedHandler;
	private CallbackHandler _declinedHandler;
	private Ally _allyToContact;
	private bool _calledFromAllyCode;

	#region Popup setup
	public AllyInvitePopUp()
		: base()
	{
		_isReady = false;
	}

	void Start()
	{
		ResolveObjects();

		_acceptButton.onClick.AddListener(AcceptClicked);
		_declineButton.onClick.AddListener(DeclineClicked);
		TutorialManager.Instance.ShowFirstTimeTutorial("InviteFriend");
	}

	public override void CloseWithNoValidation(CallbackInvoker.EventCallback callBack = null)
	{
		// The back button callback can be used by someone else
		_backButtonCallBack = callBack;
		// A close from outside counts as a decline, so analytics and the declined callback fire
		// just as for the decline button.
		DeclineClicked ();
	}


	void DeclineClicked()
	{
		AnalyticsManager.Instance.TrackDesign("InviteSuggestedAlly", "Accept", "false");
		OnPopUpDeclined();
		OnPopUpClosed();

		if (_declinedHandler != null)
		{
			_declinedHandler(this);
		}
	}

	void AcceptClicked()
	{
		AnalyticsManager.Instance.TrackDesign("InviteSuggestedAlly", "Accept", "true");
		// Challenge progress counts only once the tutorial is complete; an ally-code entry and a
		// suggested invite feed different challenges.
		if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete)) 
		{
			if (!_calledFromAllyCode) {
				ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("SendAllyInvite", 1);
			} else {
				ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("AddAllyCode", 1);
			}

		}

		// Enlisting happens only on the ally-code path, when the server boot data enables it and
		// the player has no referrer yet, so a later code does not replace the first referrer.
		if (_calledFromAllyCode && UpdateManager.GetLocalRegistry().ServerBootData.version.EnlistEnabled && string.IsNullOrEmpty (ProgressionManager.Instance.PlayerData.EnlistReferer))
		{
			ProgressionManager.Instance.PlayerData.EnlistReferer = _allyToContact.nickname;

			MessageToSend outEnlistMessage = new MessageToSend();
			outEnlistMessage.message = "msg_enlist_player";
			outEnlistMessage.type = MessageToSendType.Greeting;
			outEnlistMessage.playerInbox = _allyToContact.playerInbox;
			// The sender's nickname, auto-capitalised, is the message's single parameter.
			outEnlistMessage.Params = new string[] {LocalizationManager.AutoCaps(ProgressionManager.Instance.PlayerProgression.nickName)};
			outEnlistMessage.image = "Messages/EnlistReward.png";
			InboxManager.Instance.OutBox.AddMessage(outEnlistMessage);
			// Progression is saved right away so the newly set referrer is stored.
			ProgressionManager.Instance.SaveProgressionToDisk();
		}

		OnPopUpValidated();
		OnPopUpClosed();

		if (_validatedHandler != null)
		{
			_validatedHandler(this);
		}
	}

	void ResolveObjects()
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
	#endregion

	public AllyInvitePopUp Configure(CallbackHandler validated = null, CallbackHandler declined = null, bool calledFromAllyCode = false, string altTitle = null, string altBody = null, Ally altAlly = null)
	{
		ResolveObjects();
		_calledFromAllyCode = calledFromAllyCode;
		_title.LocalizedText = altTitle ?? "sendinvitetoally_title";
		// Without altAlly, the ally currently selected in FriendManager is used; its nickname is
		// read just below, so one of the two must be set.
		_allyToContact = altAlly ?? FriendManager.Instance.SelectedAlly;

		// The nickname is wrapped in a rich-text colour tag and passed as the format argument of
		// the body key.
		string generatedbody = LocalizationManager.Instance.Format(altBody ?? "sendinvitetoally_body", "<color=#9C592D>" + _allyToContact.nickname + "</color>");
		_body.LocalizedText = generatedbody;
		_validatedHandler = validated;
		_declinedHandler = declined;

		_acceptButtonText.LocalizedText = "accept_button";
		_declineButtonText.LocalizedText = "decline_button";

		// The reward shown is the configured InviteFriendCoinBonus amount of the FriendCoin
		// special item.
		Valuable reward = new Valuable(ValuableType.SpecialItem, GlobalGameConfigManager.Instance.GameConfig.InviteFriendCoinBonus, "FriendCoin");
		_reward.InitWithValuable(reward, null, true);
		_ally.SetAlly(_allyToContact);

		updateReadystate(true);
		return this;
	}
}
