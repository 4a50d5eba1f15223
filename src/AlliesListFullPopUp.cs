/*
 * Shows a two-choice pop-up about a full allies list and reports which choice was made. Configure
 * fills the texts and stores two callbacks, and Start wires the buttons. Each button runs the base
 * validated or declined hook, then the closed hook, then the matching stored callback with this
 * pop-up as argument. ResolveObjects fills missing references by path, so Configure works even
 * when it is called before Start.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// Shown when the allies list is full.
/// Lets the user acknowledge it or go to the allies management screen.
/// </summary>
public class AlliesListFullPopUp : PopUpGeneric
{
	#region explicitFields

	[SerializeField]
	private LocalizedTextField _title;

	[SerializeField]
	private LocalizedTextField _body;

	[SerializeField]
	private Button _okButton;

	[SerializeField]
	private Button _manageAlliesButton;

	[SerializeField]
	private Button _closingCrossButton;

	[SerializeField]
	private LocalizedTextField _okButtonText;

	[SerializeField]
	private LocalizedTextField _manageAlliesButtonText;

	#endregion

	private CallbackHandler _validatedHandler;
	private CallbackHandler _declinedHandler;

	#region Popup setup
	public AlliesListFullPopUp()
		: base()
	{
		_isReady = false;
	}

	void Start()
	{
		ResolveObjects();

		_okButton.onClick.AddListener(AcceptClicked);
		// The manage-allies button is wired to the decline path, so choosing it fires the callback
		// passed as managealliesCallback.
		_manageAlliesButton.onClick.AddListener(DeclineClicked);
		// The cross is optional and closes through CloseWithNoValidation instead of either click
		// handler.
		if (_closingCrossButton != null)
		{
			_closingCrossButton.onClick.AddListener(() => { CloseWithNoValidation(null); });
		}
	}

	void DeclineClicked()
	{
		OnPopUpDeclined();
		OnPopUpClosed();

		if (_declinedHandler != null)
		{
			_declinedHandler(this);
		}
	}

	void AcceptClicked()
	{
		OnPopUpValidated();
		OnPopUpClosed();

		if (_validatedHandler != null)
		{
			_validatedHandler(this);
		}
	}

	void ResolveObjects()
	{
		// Lookups run only when the title is unset, so references assigned in the inspector are
		// kept; every path sits under the PopUp child.
		if (_title == null)
		{
			_title = Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/Title");
			_body = Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/Body");
			_okButton = Utils.FindComponent<Button>(gameObject, "PopUp/AcceptButton");
			_manageAlliesButton = Utils.FindComponent<Button>(gameObject, "PopUp/DeclineButton");
			_okButtonText = Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/AcceptButton/Text");
			_manageAlliesButtonText = Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/DeclineButton/Text");
		}
	}

	#endregion
	public AlliesListFullPopUp Configure(CallbackHandler okCallback = null, CallbackHandler managealliesCallback = null, string optionalTitle = null, string optionalBody = null)
	{
		ResolveObjects();
		// A null title or body falls back to the default localization key.
		_title.LocalizedText = optionalTitle ?? "friendlistfull_title";
		_body.LocalizedText = optionalBody ?? "friendlistfull_body";
		_validatedHandler = okCallback;
		_declinedHandler = managealliesCallback;

		_manageAlliesButtonText.LocalizedText = "gotoallies_button";
		_okButtonText.LocalizedText = "ok_button";

		updateReadystate(true);
		return this;
	}
}
