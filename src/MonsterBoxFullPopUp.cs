using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Asks what to do when the monster box is full; the given handlers run after the base close
/// events.
/// </summary>
public class MonsterBoxFullPopUp : PopUpGeneric
{
	[SerializeField] private LocalizedTextField _title;
	[SerializeField] private LocalizedTextField _body;
	[SerializeField] private Button _acceptButton;
	[SerializeField] private Button _declineButton;
	[SerializeField] private Button _closingCrossButton;
	
	[SerializeField] private LocalizedTextField _acceptButtonText;
	[SerializeField] private LocalizedTextField _declineButtonText;

	private CallbackHandler _validatedHandler;
	private CallbackHandler _declinedHandler;
	
	public MonsterBoxFullPopUp()
	{
		_isReady = false;
	}
	
	private void Start()
	{
		ResolveObjects();
		_acceptButton.onClick.AddListener(AcceptClicked);
		_declineButton.onClick.AddListener(DeclineClicked);
		_closingCrossButton.onClick.AddListener(()=>{
			// Closing with the cross calls neither handler.
			CloseWithNoValidation();
		});
	}

	void DeclineClicked()
	{
		OnPopUpDeclined();
		OnPopUpClosed();
		if (_declinedHandler != null)
			_declinedHandler(this);
	}

	void AcceptClicked()
	{
		OnPopUpValidated();
		OnPopUpClosed();
		if (_validatedHandler != null)
			_validatedHandler(this);
	}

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

	public MonsterBoxFullPopUp Configure(CallbackHandler validated = null, CallbackHandler declined = null )
	{
		ResolveObjects();
		_title.LocalizedText = "boxfullquestion_title";
		// The body goes through Format before it is assigned.
		string body = LocalizationManager.Instance.Format("boxfullquestion_body");
		_body.LocalizedText = body;
		
		_validatedHandler = validated;
		_declinedHandler = declined;

		_acceptButtonText.LocalizedText = "gotomonster_button";
		_declineButtonText.LocalizedText = "continue_button";

		updateReadystate(true);
		
		return this;
	}
}
