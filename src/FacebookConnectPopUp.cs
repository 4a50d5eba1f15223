/*
 * Connects the player's Facebook account and ties it to their progression. FacebookConnect blocks
 * input on the popup, shows a loading popup and starts the login. On success, the token is checked
 * by the backend through the "ValidateFBID" command. Only a successful check stores the Facebook
 * ID, advances the FacebookConnect challenge, saves and asks for the email. Every path ends in
 * CloseAction, which closes the loading popup and invokes the closed handler.
 */
using UnityEngine;
using UnityEngine.UI;
using Facebook.Unity;

public class FacebookConnectPopUp : PopUpGeneric {

	[SerializeField]
	private LocalizedTextField _title = null;
	[SerializeField]
	private LocalizedTextField _body = null;
	[SerializeField]
	private Button _connectButton = null;
	[SerializeField]
	private Button _exitButton = null;
	
	private PopUpGeneric.CallbackHandler _closedHandler = null;
	private LoadingPopUp _loadingPopUp = null;
	/// <summary>
	/// Keeps the user ID between the login callback and the backend callback, because the backend
	/// response handler does not receive it.
	/// </summary>
	private string _fbUserId = null;
	
	public FacebookConnectPopUp()
	{
	}

	void Start () {
		ResolveObjects();
	
		_exitButton.onClick.AddListener(QuitAction);
		_connectButton.onClick.AddListener(FacebookConnect);
	}
	
	void ResolveObjects()
	{
		if(_title == null)
		{
			_title =    Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/Title");
			_body =     Utils.FindComponent<LocalizedTextField>(gameObject , "PopUp/Description");
			_connectButton =    Utils.FindComponent<Button>(gameObject, "PopUp/ConnectButton");
			_exitButton =   Utils.FindComponent<Button>(gameObject, "PopUp/ExitCross");
		}
	}
	
	/// <summary>
	/// Unlike CloseAction, this also declines the popup and does not touch the loading popup.
	/// </summary>
	public void QuitAction()
	{
		OnPopUpDeclined();
		if(_closedHandler != null)
		{
			_closedHandler.Invoke(this);
		}
		OnPopUpClosed();
	}
	
	public void CloseAction()
	{
		CloseLoadingPopUp();
		if(_closedHandler != null)
		{
			_closedHandler.Invoke(this);
		}
		OnPopUpClosed();
	}

	public FacebookConnectPopUp Configure(PopUpGeneric.CallbackHandler closed = null, string altTitle = null, string altBody = null)
	{
		// The Contains check means "FB" is added to the first-time tutorials only once, however
		// often the popup is configured.
		if( !ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains("FB") )
		{
			ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add("FB");
		}
		
		ResolveObjects();

		_title.LocalizedText = altTitle ?? "facebookconnect_title";
		_body.LocalizedText = altBody ?? "facebookconnect_body";
		_closedHandler = closed;
		updateReadystate(true);
		
		return this;
	}
	
	public void FacebookConnect()
	{
		Utils.SetInputEventsEnables(gameObject, false);

		_loadingPopUp = (PopUpManager.Instance.PushPopup("LoadingPopUp") as LoadingPopUp).Configure("loading_screen");
		SocialUtils.ConnectToFacebook(OnConnectSuccess, OnConnectFail);
	}
	
	void CloseLoadingPopUp()
	{
		if (_loadingPopUp != null)
		{
			_loadingPopUp.ValidateAndClose();
		}
		// The reference is cleared, so a second call does not close the loading popup again.
		_loadingPopUp = null;
	}

	void OnConnectSuccess(AccessToken token)
	{
		if (!string.IsNullOrEmpty(token.UserId))
		{
			ConfigRegistry _localConfig = UpdateManager.GetLocalRegistry();
			// Ten seconds is used unless the server boot config provides a timeout for request
			// validation.
			float backendRequestTimeout = 10.0f;
			if (_localConfig.ServerBootData != null && _localConfig.ServerBootData.config != null)
			{
				backendRequestTimeout = _localConfig.ServerBootData.config.RequestsValidationTimeOut;
			}

			_fbUserId = token.UserId;
			GameCommandManager.RunGameCommand<FBValidationResult>("ValidateFBID", token.TokenString, FBAuthCallback_NewBackend, false, backendRequestTimeout);
		}
		else
		{
			CloseAction();
		}
	}
	
	void FBAuthCallback_NewBackend(object response, RequestResultType status, string error)
	{
		if (status == RequestResultType.Success)
		{
			FBValidationResult result = response as FBValidationResult;
			if (!string.IsNullOrEmpty(_fbUserId))
			{
				// The ID is written only after the backend accepts the token, and then saved right
				// away.
				ProgressionManager.Instance.PlayerProgression.FBID = _fbUserId;
				ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("FacebookConnect", 1, true);
				ProgressionManager.Instance.SaveProgressionToDisk();
				SocialUtils.GetFacebookStringElement("email", OnGetEmailSuccess, OnGetEmailFail);
			}
			else
			{
				CloseAction();
			}
		}
		else
		{
			// Any status other than Success drops the stored ID, so nothing partial is saved.
			_fbUserId = null;
			CloseAction();
		}
	}
	
	void FailFBAuth(object param)
	{
		CloseAction();
	}
	
	void SuccessFBAuth(object param)
	{
		// Does the same progression update as the success branch of FBAuthCallback_NewBackend,
		// using the stored user ID.
		FBValidationResult result = (FBValidationResult)param;
		ProgressionManager.Instance.PlayerProgression.FBID = _fbUserId;
		ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("FacebookConnect", 1, true);
		ProgressionManager.Instance.SaveProgressionToDisk();
		SocialUtils.GetFacebookStringElement("email", OnGetEmailSuccess, OnGetEmailFail);
	}
	
	void OnConnectFail(object obj)
	{
		_fbUserId = null;
		CloseAction();
	}
	
	void OnGetEmailSuccess(string email)
	{
		// An empty email leaves the stored one unchanged. The popup closes either way.
		if (!string.IsNullOrEmpty(email))
		{
			Debug.Log("Email: " + email);
			ProgressionManager.Instance.PlayerProgression.FBEmail = email;
			ProgressionManager.Instance.SaveProgressionToDisk();
		}
		CloseAction();
	}
	
	void OnGetEmailFail(object obj)
	{
		CloseAction();
	}
}
