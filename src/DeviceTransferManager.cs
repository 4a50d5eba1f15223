/*
 * Runs the flow that moves a saved game from another device to this one, using a Facebook login to
 * find the player's games on the server. State lives on one eagerly built singleton: the Facebook
 * token, id, names and picture, the chosen game, the loading popup and the caller's callback. The
 * order is LaunchFeature, then IdentifyUser; without a token and id, IdentifyUser first loops
 * through ConnectedFB, server validation and SuccessFBDataCallBack and then calls itself again. A
 * StartDeviceTransfer reply opens the game picker, ShowSelected opens the confirm popup, and
 * ExecuteTransfer ends in a reboot on success. Failures, time blocks and empty game lists go
 * through popups whose closing reaches EndFeature.
 */
using System;
using System.Collections.Generic;
using Facebook.Unity;
using UnityEngine;

public class DeviceTransferManager
{
	public delegate void DeviceTransferCallBack(object obj);

	public delegate void FBImageLoaded();

	/// <summary>
	/// Set by LaunchFeature and invoked with null by EndFeature; a later launch without a callback
	/// keeps the previous one.
	/// </summary>
	private DeviceTransferCallBack _updateScriptCallBack;

	public string FbToken;

	public string FbUID;

	public string Fb_firstName;

	public string Fb_lastName;

	public Texture2D FbPic;

	private DungeonMonstersGame _gameToTransfer;

	private string _deviceTransferID;

	private LoadingPopUp _waitPopUp;

	/// <summary>
	/// Built on first use of the class, so the constructor's registry read happens then.
	/// </summary>
	private static DeviceTransferManager _instance = new DeviceTransferManager();

	private FBImageLoaded _facebookImageLoaded;

	public static DeviceTransferManager Instance => _instance;

	public event FBImageLoaded FacebookImageLoaded
	{
		add
		{
			_facebookImageLoaded = (FBImageLoaded)Delegate.Combine(_facebookImageLoaded, value);
		}
		remove
		{
			_facebookImageLoaded = (FBImageLoaded)Delegate.Remove(_facebookImageLoaded, value);
		}
	}

	/// <summary>
	/// Only the token is restored. FbUID starts null, so IdentifyUser still goes through the
	/// Facebook connection until ConnectedFB sets both values.
	/// </summary>
	private DeviceTransferManager()
	{
		FbToken = UpdateManager.GetLocalRegistry().FBAccessToken;
	}

	/// <summary>
	/// Clears session state before a reboot; subscribers of FacebookImageLoaded are kept.
	/// </summary>
	public void ResetForReboot()
	{
		FbToken = null;
		FbUID = null;
		Fb_firstName = null;
		Fb_lastName = null;
		FbPic = null;
		_gameToTransfer = null;
		_deviceTransferID = null;
		_updateScriptCallBack = null;
		_waitPopUp = null;
	}

	/// <summary>
	/// The loading popup is pushed first, so the transfer popup sits on top of it. A null callB
	/// leaves any earlier callback in place.
	/// </summary>
	public void LaunchFeature(DeviceTransferCallBack callB = null)
	{
		AnalyticsManager.Instance.TrackDesign("OpenDeviceTransfer");
		_waitPopUp = PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp;
		_waitPopUp.Configure("loading_screen");
		if (callB != null)
		{
			_updateScriptCallBack = callB;
		}
		PopUpManager.Instance.PushPopup("DeviceTransferPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp);
		AnalyticsManager.Instance.TrackDesign("OpenDeviceTransfer");
	}

	/// <summary>
	/// Sends the chosen game's playerID and the Facebook id. The timeout is 10 seconds unless the
	/// server boot config supplies RequestsValidationTimeOut.
	/// </summary>
	public void ExecuteTransfer(DungeonMonstersGame game)
	{
		_gameToTransfer = game;
		AnalyticsManager.Instance.TrackDesign("ExecuteDeviceTransfer");
		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("targetID", _gameToTransfer.playerID);
		parameters.Add("fbID", Instance.FbUID);
		ConfigRegistry localRegistry = UpdateManager.GetLocalRegistry();
		float timeout = 10f;
		if (localRegistry.ServerBootData != null && localRegistry.ServerBootData.config != null)
		{
			timeout = localRegistry.ServerBootData.config.RequestsValidationTimeOut;
		}
		GameCommandManager.RunGameCommand<long>("ExecuteDeviceTransfer", parameters, SuccessfullDT_NewBackend, forceCallCommand: false, timeout);
	}

	private void SuccessfullDT_NewBackend(object response, RequestResultType status, string error)
	{
		if (status == RequestResultType.Success)
		{
			// A positive long is a wait before another transfer is allowed; e.g. 3 is formatted
			// into the localized body. Zero, or a response that is not a long, falls through to
			// the success path.
			if (response is long result && result > 0)
			{
				MessagePopUp messagePopUp = PopUpManager.Instance.ShowMessage("devicetransfer_timeBlock_title", string.Format(LocalizationManager.Instance.Localize("devicetransfer_timeBlock_body"), result), "ok_button");
				// Returning here keeps the loading popup open until EndFeature closes it.
				messagePopUp.PopUpClosed += CloseFailPopUp;
				return;
			}
			AnalyticsManager.Instance.TrackDesign("SuccessfullDeviceTransfer");
			if (_waitPopUp != null)
			{
				_waitPopUp.ValidateAndClose();
			}
			// The reboot reloads the game with the transferred profile; ResetForReboot exists to
			// clear this singleton for that.
			Utils.ProceedToGameReboot();
		}
		else
		{
			FailProceedFeature("ExecuteTransferFailure");
		}
	}

	private void FailingDT(object param)
	{
		FailProceedFeature("ExecuteTransferFailure");
	}

	private void DeviceTransferFailed(object param)
	{
		_gameToTransfer = null;
	}

	/// <summary>
	/// Same success steps as the success branch of SuccessfullDT_NewBackend, for a callback taking
	/// a single object.
	/// </summary>
	private void DeviceTransferSucceeded(object param)
	{
		AnalyticsManager.Instance.TrackDesign("SuccessfullDeviceTransfer");
		if (_waitPopUp != null)
		{
			_waitPopUp.ValidateAndClose();
		}
		Utils.ProceedToGameReboot();
	}

	/// <summary>
	/// reason is not passed on. When the fail popup cannot be pushed, EndFeature runs at once with
	/// a null sender and is logged as a plain close.
	/// </summary>
	public void FailProceedFeature(string reason)
	{
		PopUpGeneric popUpGeneric = PopUpManager.Instance.PushPopup("DTFailPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp);
		if (popUpGeneric != null)
		{
			popUpGeneric.PopUpValidated += CloseFailPopUp;
		}
		else
		{
			EndFeature();
		}
	}

	public void CloseFailPopUp(object sender = null)
	{
		EndFeature(string.Empty);
	}

	/// <summary>
	/// A string sender counts as a failure; CloseFailPopUp passes string.Empty, which passes the
	/// type check. FbPic is cleared, while _gameToTransfer is left as it was.
	/// </summary>
	public void EndFeature(object sender = null)
	{
		if (sender != null && sender.GetType() == typeof(string))
		{
			AnalyticsManager.Instance.TrackDesign("FailedDeviceTransfer", "reason", sender as string);
		}
		else
		{
			AnalyticsManager.Instance.TrackDesign("ClosedDeviceTransfer");
		}
		if (_waitPopUp != null)
		{
			_waitPopUp.ValidateAndClose();
		}
		if (_updateScriptCallBack != null)
		{
			_updateScriptCallBack(null);
		}
		FbPic = null;
	}

	public void IdentifyUser()
	{
		// Both values are needed; a missing one starts the Facebook login, which calls back here
		// through SuccessFBDataCallBack or FailFBDataCallBack.
		if (string.IsNullOrEmpty(FbToken) || string.IsNullOrEmpty(FbUID))
		{
			SocialUtils.ConnectToFacebook(ConnectedFB, FailFBConnection);
			return;
		}
		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("fbToken", Instance.FbToken);
		parameters.Add("fbID", Instance.FbUID);
		ConfigRegistry localRegistry = UpdateManager.GetLocalRegistry();
		float timeout = 10f;
		if (localRegistry.ServerBootData != null && localRegistry.ServerBootData.config != null)
		{
			timeout = localRegistry.ServerBootData.config.RequestsValidationTimeOut;
		}
		GameCommandManager.RunGameCommand<DeviceTransferRQData>("StartDeviceTransfer", parameters, SuccesAuthDT_NewBackend, forceCallCommand: false, timeout);
	}

	private void SuccesAuthDT_NewBackend(object response, RequestResultType status, string error)
	{
		if (status == RequestResultType.Success)
		{
			DeviceTransferRQData transferData = (DeviceTransferRQData)response;
			// The wait is checked before the game list, so a blocked account sees the wait message
			// even when games exist.
			if (transferData.left > 0)
			{
				MessagePopUp messagePopUp = PopUpManager.Instance.ShowMessage("devicetransfer_timeBlock_title", string.Format(LocalizationManager.Instance.Localize("devicetransfer_timeBlock_body"), transferData.left), "ok_button");
				messagePopUp.PopUpClosed += CloseFailPopUp;
			}
			else if (transferData.games == null || transferData.games.Count == 0)
			{
				MessagePopUp noGamesPopUp = PopUpManager.Instance.ShowMessage("devicetransfer_noGamesFound_title", "devicetransfer_noGamesFound_body", "ok_button");
				noGamesPopUp.PopUpClosed += CloseFailPopUp;
			}
			else
			{
				// The picker gets the server's game list; ShowSelected is the step after a pick.
				DTSelectProfilePopUp selectProfilePopUp = PopUpManager.Instance.PushPopup("DTSelectProfilePopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as DTSelectProfilePopUp;
				selectProfilePopUp.Configure(transferData.games);
			}
		}
		else
		{
			FailProceedFeature("FailAuthenticateUser");
		}
	}

	public void ShowSelected(DungeonMonstersGame game)
	{
		DTDoTransferPopUp doTransferPopUp = PopUpManager.Instance.PushPopup("DTDoTransferPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as DTDoTransferPopUp;
		doTransferPopUp.Configure(game);
	}

	private void SuccesAuthDT(object result)
	{
		DeviceTransferRQData transferData = (DeviceTransferRQData)result;
		if (transferData.left > 0)
		{
			MessagePopUp messagePopUp = PopUpManager.Instance.ShowMessage("devicetransfer_timeBlock_title", string.Format(LocalizationManager.Instance.Localize("devicetransfer_timeBlock_body"), transferData.left), "ok_button");
			messagePopUp.PopUpClosed += CloseFailPopUp;
		}
		else if (transferData.games == null || transferData.games.Count == 0)
		{
			MessagePopUp noGamesPopUp = PopUpManager.Instance.ShowMessage("devicetransfer_noGamesFound_title", "devicetransfer_noGamesFound_body", "ok_button");
			noGamesPopUp.PopUpClosed += CloseFailPopUp;
		}
		else
		{
			DTSelectProfilePopUp selectProfilePopUp = PopUpManager.Instance.PushPopup("DTSelectProfilePopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as DTSelectProfilePopUp;
			selectProfilePopUp.Configure(transferData.games);
		}
	}

	private void FailAuthDT(object param)
	{
		FailProceedFeature("FailAuthenticateUser");
	}

	private void ConnectedFB(AccessToken result)
	{
		// Token and id are stored before the server validates them, so they stay set even if
		// validation fails.
		if (!string.IsNullOrEmpty(result.UserId) && !string.IsNullOrEmpty(result.TokenString))
		{
			FbToken = result.TokenString;
			FbUID = result.UserId;
			ConfigRegistry localRegistry = UpdateManager.GetLocalRegistry();
			float timeout = 10f;
			if (localRegistry.ServerBootData != null && localRegistry.ServerBootData.config != null)
			{
				timeout = localRegistry.ServerBootData.config.RequestsValidationTimeOut;
			}
			// Only the token string is sent, not the parameter dictionary used by the other
			// commands.
			GameCommandManager.RunGameCommand<FBValidationResult>("ValidateFBID", result.TokenString, FBConnectServerValidationCallback, forceCallCommand: false, timeout);
		}
		else
		{
			FailFBConnection(null);
		}
	}

	private void FBConnectServerValidationCallback(object response, RequestResultType status, string error)
	{
		// Only the status decides; on success the profile data is requested next.
		if (status == RequestResultType.Success)
		{
			FBValidationResult validationResult = response as FBValidationResult;
			SocialUtils.GetFbData(SuccessFBDataCallBack, FailFBDataCallBack);
		}
		else
		{
			FailFBConnection(null);
		}
	}

	private void FailFBDataCallBack(IResult data)
	{
		// Token and id are already set here, so IdentifyUser goes straight to the server, without
		// names.
		IdentifyUser();
	}

	private void SuccessFBDataCallBack(IResult data)
	{
		if (data != null)
		{
			// Each key missing from ResultDictionary would throw from the indexer; a non-string
			// value becomes null through the as cast.
			Fb_firstName = (data.ResultDictionary["first_name"] as string);
			Fb_lastName = (data.ResultDictionary["last_name"] as string);
		}
		// The picture loads in parallel with IdentifyUser, which does not wait for it; FBPicLoaded
		// stores it when it arrives.
		ImageManager.Instance.GetTexture("https://graph.facebook.com/" + FbUID + "/picture?type=large", FBPicLoaded);
		IdentifyUser();
	}

	private void FBPicLoaded(string texName, Texture2D tex)
	{
		// Raises FacebookImageLoaded so UI showing the picture can refresh.
		FbPic = tex;
		if (this._facebookImageLoaded != null)
		{
			this._facebookImageLoaded();
		}
	}

	private void FailFBConnection(AccessToken result)
	{
		Debug.Log("Connected to fb failure callback in DT");
		FailProceedFeature("FailFBConnection");
	}
}
