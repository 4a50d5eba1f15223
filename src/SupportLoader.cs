/*
 * Opens the support web page for the current user. LoadSupport stores the feedback flag, logs an
 * analytics event, starts a user fetch and shows a loading popup. FetchCallback is passed as both
 * fetch callbacks; it closes that popup, fires SupportLoaded, and opens a URL built from the
 * user's id, email, a hash of both, the platform and the language.
 */
using System;
using System.Runtime.CompilerServices;
using Parse;
using UnityEngine;

public class SupportLoader {
	private LoadingPopUp						_loadingPopUp;
	private bool								_isFeedbackSupport;
	private SupportDelegate						_supportLoaded;

	public delegate void SupportDelegate();
	public event SupportDelegate SupportLoaded
	{
		[MethodImpl (MethodImplOptions.Synchronized)]
		add
		{
			_supportLoaded += value;
		}

		[MethodImpl (MethodImplOptions.Synchronized)]
		remove
		{
			_supportLoaded -= value;
		}
	}

	public void LoadSupport() {
		LoadSupport (false);
	}

	public void LoadSupport(bool isFeedbackSupport) {
		_isFeedbackSupport = isFeedbackSupport;

		AnalyticsManager.Instance.TrackDesign("OpenSupport");

		ServerLogicManager.Instance.FetchUser(FetchCallback,FetchCallback);
		_loadingPopUp = (PopUpManager.Instance.PushPopup("LoadingPopUp",0f, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp).Configure("loading_screen");
	}

	private void FetchCallback (object param) {

		ParseUser user = ParseUser.CurrentUser;
		if(_loadingPopUp != null) {
			_loadingPopUp.ValidateAndClose();
		}
		_loadingPopUp = null;
		SupportDelegate supportLoaded = _supportLoaded;
		if (supportLoaded != null) {
			supportLoaded ();
		}
		// Clearing after the call means each subscriber is notified at most once.
		_supportLoaded = null;
		// cb gets a random value from 0 to 99999; feedback becomes lowercase true or false.
		Application.OpenURL(
			GlobalGameConfigManager.Instance.GameConfig.SUPPORT_ADDRESS + 
			"?p=" + WWW.EscapeURL(Utils.GetCurrentPlateform()) + 
			"&u=" + WWW.EscapeURL(user.ObjectId) + 
			"&e=" + WWW.EscapeURL(user.Email != null ? user.Email : string.Empty) + 
			"&h=" + WWW.EscapeURL(Utils.HashData(user.ObjectId + user.Email)) + 
			"&l=" + WWW.EscapeURL(LocalizationManager.Instance.LanguageCodeSuffix) + 
			"&cb=" + UnityEngine.Random.Range(0,100000).ToString() + 
			"&feedback=" + _isFeedbackSupport.ToString().ToLower());

	}
}
