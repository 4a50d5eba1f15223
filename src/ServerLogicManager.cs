/*
 * Acts as the single client gateway to the Parse Cloud backend: device-account login and signup,
 * progression sync, inbox, ally, purchase, promo code, Facebook and device-transfer calls, plus a
 * cheat report tied to VRef. Each request stores the caller's callbacks and its pending task in
 * fields, starts a cloud call, arms a timeout through CallbackInvoker and routes the outcome back
 * through CallbackInvoker to private handlers. Handlers ignore results whose task no longer
 * matches the field, and the first handler to act nulls that field, so a late reply and its
 * timeout normally do not both reach the caller. A false authFlag ends in a reset popup and a
 * reboot.
 */
using GameAnalyticsSDK;
using Parse;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

public class ServerLogicManager  {

    /// <summary>
    /// Created eagerly the first time the class is used. The constructor is private, so Instance is
    /// the only way to reach it.
    /// </summary>
    private static ServerLogicManager _instance = new ServerLogicManager();
	/// <summary>
	/// Third argument to CallbackInvoker.InvokeCallback when arming the timeout of the login,
	/// signup, sync, inbox, ally, purchase, redeem, fetch and report calls. Facebook validation
	/// passes 10 and the device transfer steps pass 30 instead.
	/// </summary>
	private const float LOGIN_TIMEOUT = 12f;

	//FIELDS 
    private DateTime _lastTimeOut = DateTime.MinValue;

	// STATIC FIELDS
	public static ServerLogicManager Instance { get { return _instance; } }

	//FIELDS
	public bool UserIsNotAuthenticated;


	//TASKS AND HANDLERS
	private Task<string> _bootTask;

	/// <summary>
	/// One pending-task field per request kind, holding only the latest call of that kind. Its
	/// handlers compare the task they receive against this field and ignore any other task, and
	/// whichever handler acts first sets the field to null.
	/// </summary>
	private Task<ParseUser> _loginTask;
	private Task _signupTask;

	/// <summary>
	/// Caller callbacks are kept per request kind and overwritten by each new call of that kind.
	/// When two calls of the same kind overlap, only the second caller hears back, because the
	/// first call's result also fails the task match.
	/// </summary>
	private CallbackInvoker.EventCallback _syncSuccessCallback;
	private CallbackInvoker.EventCallback _syncFailedCallback;

	private CallbackInvoker.EventCallback _loginSuccessCallback;
	private CallbackInvoker.EventCallback _loginFailedCallback;

	private CallbackInvoker.EventCallback _signupSuccessCallback;
	private CallbackInvoker.EventCallback _signupFailedCallback;

	private CallbackInvoker.EventCallback _syncInboxesSuccessCallback;
	private CallbackInvoker.EventCallback _syncInboxesFailedCallback;
	private Task<string> _syncInboxTask;

	private CallbackInvoker.EventCallback _askAllyByCodeSuccessCallback;
	private CallbackInvoker.EventCallback _askAllyByCodeFailedCallback;
	private Task<string> _askAllyTask;

	private CallbackInvoker.EventCallback _purchaseValidationSuccesCallback;
	private CallbackInvoker.EventCallback _purchaseValidationFailureCallback;
	private Task<string> _purchaseValidationTask;

	private CallbackInvoker.EventCallback _redeemCodeSuccessCallback;
	private CallbackInvoker.EventCallback _redeemCodeFailedCallback;
	private Task<string> _redeemCodeTask;

	private CallbackInvoker.EventCallback _syncAlliesSuccess;
	private CallbackInvoker.EventCallback _syncAlliesFailure;
	private Task<string> _syncAlliesTask;

	private CallbackInvoker.EventCallback _FetchUserSuccessCallback;
	private CallbackInvoker.EventCallback _FetchUserFailedCallback;
	private Task<ParseUser> _FetchUserTask;


	#region VREF FIELDS
	/// <summary>
	/// Static, and true while a report call is outstanding. Sync and SyncAllies skip the server
	/// while it is set, and every report outcome handler clears it.
	/// </summary>
	private static bool _isReportingCheat = false;
	/// <summary>
	/// Static one-shot guard for Alert. Report sets it and CanReportVRef clears it.
	/// </summary>
	private static bool didReportVRef = false;
	private Task<string> _reportTask;
	/// <summary>
	/// Set when a Sync is held back by a report. The report's outcome handlers then call
	/// ForceTimeOut so the waiting caller gets a failure. The boot failure paths clear it.
	/// </summary>
	private bool _syncIsRequestedAfterReport;
    #endregion

	/// <summary>
	/// Sent to the server as syncRef (1 or 0) on the next Sync and reset right after, so each
	/// warning is reported once.
	/// </summary>
	public bool InstallManifestWarned = false;

	#region 2.1

	private CallbackInvoker.EventCallback _FBSuccessCallback;
	private CallbackInvoker.EventCallback _FBFailedCallback;
	private Task<string> _FBTask;

	private CallbackInvoker.EventCallback _startDTSuccessCallback;
	private CallbackInvoker.EventCallback _startDTFailedCallback;
	private CallbackInvoker.EventCallback _executeDTSuccessCallback;
	private CallbackInvoker.EventCallback _executeDTFailedCallback;
	private CallbackInvoker.EventCallback _finalizeDTSuccessCallback;
	private CallbackInvoker.EventCallback _finalizeDTFailedCallback;

	private Task<String> _startDTTask;
	private Task<String> _executeDTTask;
	private Task<String> _finalizeDTTask;
	#endregion

	private ServerLogicManager() 
    {
        UserIsNotAuthenticated = false;
    }
    #region STATIC FUNCTIONS
    /// <summary>
    /// Builds the ally record that Sync and SyncAllies send for this player. It holds the nickname
    /// and the XP level. The leader is the monster whose id is the first entry of team -1 in the
    /// compressed data.
    /// </summary>
    public static AllyRegistration GetMyAllyRegistration(PlayerProgressionModel model)
    {
        AllyRegistration reg = new AllyRegistration();
        reg.nickname = model.nickName;
        reg.level = model.XpLevel;
        reg.leaderMonster = model.CompressedData.GetMonsterById(model.CompressedData.GetTeam(-1).Monsters[0]);
        return reg;
    }

    #endregion



	#region NetHandling

    /// <summary>
    /// Sends one Sync cloud call that can carry progression, inbox changes, an ally registration
    /// and several flags. saveGame adds the progress, or asks the server for it when no model is
    /// usable, and checkInbox adds the inbox diff. The reply comes back through
    /// BootReceptionSuccessCallback, BootReceptionFailureCallback or BootTimeout, which hand it to
    /// the stored callbacks.
    /// </summary>
    public void Sync(bool saveGame,
                     bool checkInbox,
                     bool queryAllies,
                     bool syncFriends,
                     CallbackInvoker.EventCallback successCallback,
                     CallbackInvoker.EventCallback failedCallback,
                     bool forceSave = false)
	{
		// Built up step by step. A Sync that stops early for a cheat report discards it unsent.
		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("baseID",Utils.GetParseLogin());


		// Stored before any early return, so a held or refused Sync still reports through these
		// callbacks.
		_syncSuccessCallback = successCallback;
		_syncFailedCallback = failedCallback;

		// While a report call is pending nothing is sent. The flag marks this sync as waiting, and
		// ForceTimeOut at once feeds the failure callback with Boot Timeout.
		if(_isReportingCheat)
		{
            _syncIsRequestedAfterReport = true;
            ForceTimeOut();
			return ;
		}

		parameters.Add("platform", Utils.GetCurrentPlateform());
		string progressionJson = string.Empty;

		PlayerProgressionModel model;

		// Local offset from UTC in hours, which can be fractional. For example, a UTC+05:30 zone
		// sends 5.5.
		double timeZone = System.TimeZone.CurrentTimeZone.GetUtcOffset(System.DateTime.Now).TotalHours;
		parameters.Add("timeZone", timeZone);


		// A nonzero VRef in either the loaded or the on-disk progression sends a report first and
		// returns. The report's outcome handlers then fail this sync through ForceTimeOut. The
		// check is skipped when the flag is already set.
		if (!_syncIsRequestedAfterReport) 
		{
			if (ProgressionManager.Instance.IsLoaded) 
			{
				model = ProgressionManager.Instance.PlayerProgression;
				if (model.CompressedData.VRef != 0) 
				{
					_syncIsRequestedAfterReport = true;
					Report ();
					return;
				}
			} 
			else
			{
				// When nothing is loaded yet, the copy on disk is read here only to look at VRef.
				// A null result skips the check.
				model = ProgressionManager.Instance.ReadProgressionFromDisk();
				if (model != null) 
				{
					if (model.CompressedData.VRef != 0) 
					{
						_syncIsRequestedAfterReport = true;
						Report ();
						return;
					}
				}
			}
		}


		// Picks the model to send. A loaded model is used as it is, and it is written to disk
		// first when saveGame is set.
		if (ProgressionManager.Instance.IsLoaded)
		{
			if (saveGame)
			{
                ProgressionManager.Instance.SaveProgressionToDisk(false);
			}

			model = ProgressionManager.Instance.PlayerProgression;
		} 
		else
		{
			// An on-disk model is adopted only if its Linker matches the hash of the current
			// login. A mismatch leaves model null, so progression bound to another login is not
			// sent. An empty Linker is stamped with this login and the model is adopted.
			model = ProgressionManager.Instance.ReadProgressionFromDisk();
			if (model != null) 
			{
				if (!String.IsNullOrEmpty (model.CompressedData.Linker)) 
				{
					if (model.CompressedData.Linker == Utils.HashData (Utils.GetLogin ())) 
					{
                        ProgressionManager.Instance.OverrideProgression(model);
					}
					else
						model = null;
				} 
				else
				{
					// First sync of this saved data: from now on it is bound to the current login.
					model.CompressedData.Linker = Utils.HashData (Utils.GetLogin ());
                    ProgressionManager.Instance.OverrideProgression(model);
				}
			}
		}


		Debug.Log ("sync process");


		// With no usable model, a save request turns into a request for the server's copy through
		// retrievePlayerProgression.
		if (saveGame)
		{
			Debug.Log ("asked to save game");
			if (model != null)
			{
				Debug.Log ("model is not null");
                // Settings are copied in only for the conversion to ServerProgression and set back
                // to null right after, so the in-memory compressed data keeps no settings.
                model.CompressedData.Settings = UserSettings.Instance.CurrentSettings;
                ServerProgression progData = new ServerProgression ();
                progData.FromClientData (model);

                model.CompressedData.Settings = null;

				progressionJson = Utils.ToJson (progData);
				parameters.Add ("progress", progressionJson);

				// The ally registration is added only when there is a leader monster and a
				// non-empty nickname.
				AllyRegistration regData = GetMyAllyRegistration (model);

                    if (regData.leaderMonster != null && (!String.IsNullOrEmpty(regData.nickname)))
                    {
                        Debug.Log("sending ally reg");
                        parameters.Add("allyRegistration", Utils.ToJson(regData));
                    }
                    else
                    {
                        Debug.Log("not sending ally reg");
                    }
			} else
				parameters.Add ("retrievePlayerProgression", true);
		}
		// Inbox sync needs a model for the received and sent boxes. accessBox is the hash of the
		// exact inbox JSON sent.
		if (checkInbox && model != null)
		{
			string inboxjson = Utils.ToJson (InboxManager.Instance.GetSyncInboxParam (model.CompressedData.ReceivedInbox, model.CompressedData.Outbox));
			parameters.Add ("syncInbox", inboxjson);
			parameters.Add ("accessBox", Utils.HashData (inboxjson));
		}

        
        parameters.Add("syncFriends", syncFriends);

        parameters.Add("forceSave", forceSave);
		
        parameters.Add("clientTime", DateTime.UtcNow);
        // Computed over progressionJson even when no progress was added to the request.
        parameters.Add("access", Utils.HashData(progressionJson));
		parameters.Add("syncRef", InstallManifestWarned ? 1 : 0);
		// Uses the push id from the notifications handler, or else the Parse installation id. When
		// neither exists, notifID is left out.
		if (!String.IsNullOrEmpty (NotificationsHandler.PushIntallID))
			parameters.Add ("notifID", NotificationsHandler.PushIntallID);
		else if (ParseInstallation.CurrentInstallation != null)
			parameters.Add ("notifID", ParseInstallation.CurrentInstallation.InstallationId.ToString ());
		
		parameters.Add("loc",LocalizationManager.Instance.LanguageCodeSuffix);

		// Cleared as soon as its value is in the request.
		InstallManifestWarned = false;

		try
		{
			// Stored before the timeout is armed, so BootTimeout can match this task.
			_bootTask = ParseCloud.CallFunctionAsync<string>("Sync", parameters);
			// Captured so the continuation reports the task it belongs to, even if a later Sync
			// replaces _bootTask.
			Task taskToReport =  _bootTask;


			// The timeout and the reply race. Whichever handler runs first nulls _bootTask, and
			// the other then returns without effect.
			CallbackInvoker.Instance.InvokeCallback(BootTimeout,new CallbackParam(null, _bootTask),LOGIN_TIMEOUT); 

			// The continuation does no game work itself. It passes the outcome through
			// CallbackInvoker to the boot handlers.
			_bootTask.ContinueWith(t =>
				{
					if (t.IsFaulted || t.IsCanceled)
					{
						Debug.Log ("its faulted ? :: " + t.IsFaulted + " || and cancelled is :: " + t.IsCanceled);
						DisplayExceptionError(t.Exception);
						// Faulted or canceled calls go to the failure handler with the exception
						// text.
						CallbackInvoker.Instance.InvokeCallback(BootReceptionFailureCallback,new CallbackParam(t.Exception.Message,taskToReport));
					}
					else
					{


						try
						{
							
							// Reading Result can throw, and that error also goes to the failure
							// handler.
							string rez = t.Result;


							CallbackInvoker.Instance.InvokeCallback(BootReceptionSuccessCallback,
							                                        new CallbackParam(rez,
							                                                          taskToReport));
						}
						catch(Exception ex)
						{
							CallbackInvoker.Instance.InvokeCallback(BootReceptionFailureCallback,
							                                        new CallbackParam(ex.Message,
							                                                          taskToReport));
						}
						}
				});
		}
		catch(Exception ex)
		{
			// Reached when building or starting the call throws. BootSendingFailureCallback
			// reports this without any task check.
			DisplayExceptionError (ex);
			CallbackInvoker.Instance.InvokeCallback(BootSendingFailureCallback,new CallbackParam(ex.Message,_bootTask));
		}
	}


    /// <summary>
    /// Returns false only for a reply of the form (error) plus JSON whose error code is 0. In that
    /// case it wipes the loaded progression when a named user is logged in, logs out, and clears
    /// local files and update state. It then restarts through the update check or the update scene.
    /// Any other input, including null, returns true and changes nothing.
    /// </summary>
    private bool CheckIfUserAuthentified(string serverDatas)
    {
        ServerErrorResponse errorResp = RetrieveErrorToJson(serverDatas);

        if(errorResp != null)
        {
            if (errorResp.error.code == 0)
            {
                Debug.Log("error from server : " + errorResp.error.message);
                if (ParseUser.CurrentUser != null && (!String.IsNullOrEmpty(ParseUser.CurrentUser.Username)))
                {
                    ProgressionManager.Instance.WipeLoadedProgression();
                }

                ParseUser.LogOut();
                UpdateManager.Instance.ClearRootPathFiles();
                UpdateManager.Instance.ResetVariables();
                if (UpdateScript.Instance != null)
                {
                    UpdateScript.Instance.CheckForUpdate();
                }
                else
                {
                    UpdateManager.Instance.GotoUpdateScene();
                }

                return false;
            }
        }

        return true;
    }

	/// <summary>
	/// Handles a completed Sync reply and ignores stale replies or ones after a timeout. A missing
	/// or error reply ends in failure unless CheckIfUserAuthentified has already restarted the
	/// game. A parsed reply with authFlag false drops both callbacks and shows the reset popup,
	/// whose close reboots the game.
	/// </summary>
	private void BootReceptionSuccessCallback(object param)
	{
		CallbackParam cParam = param as CallbackParam;
		if (cParam.task != _bootTask || _bootTask == null)
			return;


		_bootTask = null;
		string jsonServerAnswer = cParam.param as string;

        SyncResult syncRez = null;
        if(jsonServerAnswer == null || jsonServerAnswer.StartsWith("(error)"))
        {
            // The server said the session is gone and the game is already restarting, so the
            // caller hears nothing.
            if (!CheckIfUserAuthentified(jsonServerAnswer))
            {
                _syncFailedCallback = null;
                _syncSuccessCallback = null;
                return ;
            }

            _syncFailedCallback.Invoke(jsonServerAnswer ?? "No response from server");
           
        }
        else
        {
            try
            {
                syncRez = Utils.FromServerJson<SyncResult>(jsonServerAnswer);

            }
            catch(Exception e)
            {
                _syncFailedCallback.Invoke("Deserialization error :" + e.Message);
            }
            if (syncRez != null)
            {
                if (!syncRez.authFlag)
                {
                    _syncFailedCallback = null;
                    _syncSuccessCallback = null;

                    MessagePopUp popup = PopUpManager.Instance.ShowMessage("messagepopup_resetgame_title",
                                                                                                           "messagepopup_resetgame_body",
                                                                                                           "ok_button",
                                                                                                           -1,
                                                                                                           PopUpManager.EPopUpAnimation.ScaleUp);
                    popup.PopUpClosed += ExecGameResetAndReboot;

                    return;
                }
                else
                    _syncSuccessCallback.Invoke(syncRez);
            }
            else
                _syncFailedCallback.Invoke("Corrupted or malformed server data answer");
        }

        // Both callbacks are dropped after reporting, so a later stray handler cannot call them
        // again.
        _syncFailedCallback = null;
        _syncSuccessCallback = null;

	}



	/// <summary>
	/// Fails the pending Sync. It acts when a request is pending, or when a sync was held for a
	/// report (the ForceTimeOut path with no request), and it clears that held flag. The task check
	/// applies only when a request exists. The callbacks are cleared even when nothing is reported.
	/// </summary>
	private void BootReceptionFailureCallback(object param)
	{

        if ((_bootTask != null) || _syncIsRequestedAfterReport) {
            _syncIsRequestedAfterReport = false;
            CallbackParam cParam = param as CallbackParam;

            if (_bootTask != null && cParam.task != _bootTask)
			    return;

            _bootTask = null;

            _syncFailedCallback.Invoke(cParam.param);
        }
        _syncFailedCallback = null;
        _syncSuccessCallback = null;
	}

	/// <summary>
	/// Used when starting Sync throws. There is no task to match, so the failure callback, if set,
	/// gets the message directly.
	/// </summary>
	private void BootSendingFailureCallback(object param)
	{

        _syncIsRequestedAfterReport = false;
        CallbackParam cParam = param as CallbackParam;

        if(_syncFailedCallback != null)
            _syncFailedCallback.Invoke(cParam.param);


		_bootTask = null;
        _syncFailedCallback = null;
        _syncSuccessCallback = null;

	}

    /// <summary>
    /// Fails the current Sync without waiting. It passes _bootTask itself, so the task test in
    /// BootReceptionFailureCallback always matches.
    /// </summary>
    private void ForceTimeOut()
    {
        CallbackParam param = new CallbackParam(null,_bootTask);
        param.param = "Boot Timeout";
        BootReceptionFailureCallback(param);
    }

	/// <summary>
	/// Armed for each Sync, and ignored when the reply already arrived or a newer Sync replaced the
	/// task. A real timeout fails the sync with Boot Timeout and stamps _lastTimeOut.
	/// </summary>
	private void BootTimeout(object param)
	{
		if (_bootTask != null) {
            CallbackParam cParam = param as CallbackParam;

            if (cParam.task != _bootTask)
                return;  
            cParam.param = "Boot Timeout";
			BootReceptionFailureCallback(cParam);
            _lastTimeOut = DateTime.UtcNow;
		}
	}



	/// <summary>
	/// Parses the JSON that follows the (error) marker. For example, (error){...} parses just
	/// {...}. Anything else, including null, yields null.
	/// </summary>
	ServerErrorResponse RetrieveErrorToJson(string serverBootDataJson)
	{

		if (serverBootDataJson != null &&
			serverBootDataJson.StartsWith ("(error)")) {
			string token = "(error)";
			return Utils.FromServerJson<ServerErrorResponse> (serverBootDataJson.Substring (token.Length));

		} else
			return null;
	}

	/// <summary>
	/// Logs into Parse with stored credentials. When the registry has no UserId, it uses a login
	/// and key both derived from the device id. New derived credentials are written into the
	/// registry and persisted only after a successful login. The outcome goes through
	/// LoginSuccessCallback, LoginFailureCallback or LoginTimeout.
	/// </summary>
	public void LogIn(ConfigRegistry registry , CallbackInvoker.EventCallback successCallback,CallbackInvoker.EventCallback failedCallback)
	{

		_loginSuccessCallback = successCallback;
		_loginFailedCallback = failedCallback;


        try
        {
            string login, pass;

            if (String.IsNullOrEmpty(registry.UserId))
            {
                string uid = SystemInfo.deviceUniqueIdentifier;

                login = Utils.ComputeLogin(uid);
                pass = Utils.ComputeKey(uid);

            }
            else
            {
                // get login and pass from registry
                Debug.Log("Has registry");
                login = registry.UserId;
                pass = registry.Pass;

            }

            Debug.Log("logging in with :: " + login);


            _loginTask = ParseUser.LogInAsync(login, pass);


            // Armed after _loginTask is set, so the timeout can match this login.
            CallbackInvoker.Instance.InvokeCallback(LoginTimeout, new CallbackParam(null, _loginTask), LOGIN_TIMEOUT);

            Task taskToReport = _loginTask;
                
            _loginTask.ContinueWith(t =>
                {

                	
                	
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        // Messages from a failed task carry the prefix 11. Exceptions thrown while
                        // starting carry 12.
                        CallbackInvoker.Instance.InvokeCallback(LoginFailureCallback, new CallbackParam("11:" + t.Exception.Message, taskToReport));
                    }
                    else
                    {

						// Only freshly derived credentials are saved. A registry that already had
						// a UserId is left as it was.
						if(String.IsNullOrEmpty(registry.UserId))
						{
							registry.UserId = login;
							registry.Pass = pass;
                            CallbackInvoker.Instance.InvokeCallback(PersisRegistry, registry);
						}




                        CallbackInvoker.Instance.InvokeCallback(LoginSuccessCallback, new CallbackParam(null,taskToReport));
                    }
                });
        }
        catch (Exception e)
        {
            CallbackInvoker.Instance.InvokeCallback(LoginFailureCallback,
                                                    new CallbackParam("12:" + e.Message, _loginTask));
        }
	}

	/// <summary>
	/// Passes on success only for the current login task, then nulls that task so a later timeout
	/// does nothing.
	/// </summary>
	private void LoginSuccessCallback(object param)
	{

		if (_loginTask != null) {
            CallbackParam cParam = param as CallbackParam;

            if (cParam.task != _loginTask)
                return;    
            _loginTask = null;
            _loginSuccessCallback.Invoke(cParam.param);
		}
	}

	/// <summary>
	/// Reports a login failure. While a login is pending, it first clears the root path files when
	/// a local registry exists. It then drops stale results and calls the failure callback once.
	/// </summary>
	private void LoginFailureCallback(object param)
	{

		Debug.Log ("login failure callback");

		if (_loginTask != null) {

            if (UpdateManager.HasLocalRegistry())
            {
                UpdateManager.Instance.ClearRootPathFiles();
            }


            CallbackParam cParam = param as CallbackParam;

            if (cParam.task != _loginTask)
                return;    
            _loginTask = null;
            _loginFailedCallback.Invoke(cParam.param);
		}
	}


	/// <summary>
	/// Fails the pending login with Login Timeout through LoginFailureCallback, which already nulls
	/// the task. Unlike the other timeouts, it does not stamp _lastTimeOut.
	/// </summary>
	private void LoginTimeout(object param)
	{

		if (_loginTask != null) {
            CallbackParam cParam = param as CallbackParam;

            if (cParam.task != _loginTask)
                return;   
            cParam.param = "Login Timeout";
			Debug.Log ("Login Timeout");
			LoginFailureCallback (cParam);
			_loginTask = null;
		}
	}



	/// <summary>
	/// Creates a new Parse account whose login and key are always derived from the device id,
	/// whatever the registry holds. On success it saves them to the registry and persists it.
	/// </summary>
	public void SignUp(ConfigRegistry registry, CallbackInvoker.EventCallback successCallback,CallbackInvoker.EventCallback failedCallback)
	{
		string uid = SystemInfo.deviceUniqueIdentifier;

		string login = Utils.ComputeLogin(uid);
		string pass = Utils.ComputeKey (uid);

		Debug.Log ("Signing up with login :: " + login);


		_signupSuccessCallback = successCallback;
		_signupFailedCallback = failedCallback;
		
		ParseUser user = new ParseUser()
		{
			Username = login,
			Password = pass
		};

		try{
			_signupTask = user.SignUpAsync();
			CallbackInvoker.Instance.InvokeCallback(SignupTimeout,new CallbackParam(null, _signupTask),LOGIN_TIMEOUT);

			Task taskToReport = _signupTask;

			_signupTask.ContinueWith(t =>
				{
					try
					{

						if (t.IsCompleted)
						{
							if (!t.IsFaulted && !t.IsCanceled)
							{
								registry.UserId = login;
								registry.Pass = pass;

								// success, persist registry
                                    CallbackInvoker.Instance.InvokeCallback(PersisRegistry, registry);
							

								CallbackInvoker.Instance.InvokeCallback(SignupSuccessCallback,new CallbackParam(null, taskToReport));

							}
							else
							{
								// Exception details are logged through CallbackInvoker before the
								// failure is reported with code 7.
								CallbackInvoker.Instance.InvokeCallback(DisplayExceptionError,t.Exception);
								CallbackInvoker.Instance.InvokeCallback(SignupFailureCallback,new CallbackParam("7:Signup failed", taskToReport));
							}						
						}
						else
						{
							// A task that is not completed reports code 7 when it has no
							// exception, and 8 with the exception message otherwise.
							if (t.Exception == null)
							{
								CallbackInvoker.Instance.InvokeCallback(SignupFailureCallback,new CallbackParam("7:Signup failed", taskToReport));

							}
							else
							{
								CallbackInvoker.Instance.InvokeCallback(SignupFailureCallback,new CallbackParam("8:" + t.Exception.Message, taskToReport));

							}
						}
					}
					catch(Exception e)
					{
						// Errors inside the continuation report with the current _signupTask
						// rather than the captured task, so they match only if no newer signup has
						// started.
						CallbackInvoker.Instance.InvokeCallback(SignupFailureCallback,new CallbackParam("9:" + e.Message, _signupTask));
					}
				}
				);
			

		}
		catch(Exception e)
		{
			CallbackInvoker.Instance.InvokeCallback(SignupFailureCallback,new CallbackParam("10:" + e.Message, _signupTask));
		}
	}


	/// <summary>
	/// Logs the UserCreated analytics event whenever a signup is pending, before checking that the
	/// result belongs to it, and then forwards success.
	/// </summary>
	private void SignupSuccessCallback(object param)
	{

		if (_signupTask != null) {
            AnalyticsManager.Instance.TrackDesign("UserCreated");
            CallbackParam cParam = param as CallbackParam;

            if (cParam.task != _signupTask)
                return;    
			_signupTask = null;
            _signupSuccessCallback.Invoke(cParam.param);
		}
	}

	private void SignupFailureCallback(object param)
	{
		if (_signupTask != null) {


            CallbackParam cParam = param as CallbackParam;

            if (cParam.task != _signupTask)
                return; 

			_signupTask = null;

            _signupFailedCallback.Invoke(cParam.param);
        }
	}


	/// <summary>
	/// The task test comes before the null test here, unlike the other timeouts. A stale or
	/// finished signup is still ignored, and SignupFailureCallback nulls the task.
	/// </summary>
	private void SignupTimeout(object param)
	{
        CallbackParam cParam = param as CallbackParam;

        if (cParam.task != _signupTask)
            return; 

		if (_signupTask != null) {
            cParam.param = "Signup Timeout";
			Debug.Log ("Signup Timeout");
            SignupFailureCallback(cParam);
			_signupTask = null;
		}
	}



    /// <summary>
    /// Target for CallbackInvoker, so the registry write runs from the invoker's callback rather
    /// than inside the task continuation.
    /// </summary>
    void PersisRegistry(object obj)
    {
        UpdateManager.UpdateLocalRegistry(obj as ConfigRegistry);
    }





    #endregion 


    #region TRANSACTION SYNCS


    /// <summary>
    /// Sends only the inbox diff to SyncInbox, with accessBox as the hash of that exact JSON. The
    /// string reply goes unparsed to the caller's success callback. Failures and timeouts go to the
    /// failure callback.
    /// </summary>
    public void SyncInBoxes(InboxSyncParam inboxParam, CallbackInvoker.EventCallback successCallback,CallbackInvoker.EventCallback failedCallback)
	{
		_syncInboxesSuccessCallback = successCallback;
		_syncInboxesFailedCallback = failedCallback;

		try
		{
			Dictionary<string, object> parameters = new Dictionary<string, object>();

			parameters.Add("baseID",Utils.GetParseLogin());
			string jsonString = Utils.ToJson(inboxParam);
			
			parameters.Add("syncInbox", jsonString);

			parameters.Add("clientTime", DateTime.UtcNow);

            parameters.Add("accessBox", Utils.HashData(jsonString));
            _syncInboxTask = ParseCloud.CallFunctionAsync<string>("SyncInbox", parameters);


			CallbackInvoker.Instance.InvokeCallback(SyncInboxesTimeout,new CallbackParam(null, _syncInboxTask),LOGIN_TIMEOUT); 

			Task taskToReport = _syncInboxTask;
			
			_syncInboxTask.ContinueWith(t =>
			                         {
				
				if (t.IsFaulted || t.IsCanceled)
				{
					CallbackInvoker.Instance.InvokeCallback(SyncInboxesFailureCallback,new CallbackParam(t.Exception.Message, taskToReport));
				}
				else
				{
					
					try
					{
						
						string rez = t.Result;

						Debug.Log ("SyncInboxResponse response : " + rez);

						
						
						
						
						CallbackInvoker.Instance.InvokeCallback(SyncInboxesSuccessCallback, new CallbackParam(rez, taskToReport));
					}
					catch(Exception e)
					{
                                            DisplayExceptionError(e);

						CallbackInvoker.Instance.InvokeCallback(SyncInboxesFailureCallback, new CallbackParam(e.Message, taskToReport));
					}
				}
			});
		}
		catch(Exception e)
		{
			CallbackInvoker.Instance.InvokeCallback(SyncInboxesFailureCallback, new CallbackParam("10:" + e.Message, _syncInboxTask));
		}
	}

    private void SyncInboxesSuccessCallback(object param)
    {

		if (_syncInboxTask != null) {
			Debug.Log ("Sync inbox done !");

            CallbackParam cParam = param as CallbackParam;

            if (cParam.task != _syncInboxTask)
                return; 

						_syncInboxTask = null;


            _syncInboxesSuccessCallback.Invoke(cParam.param);
		}
    }

    private void SyncInboxesFailureCallback(object param)
    {

		if (_syncInboxTask != null) {


            CallbackParam cParam = param as CallbackParam;

            if (cParam.task != _syncInboxTask)
                return; 

			_syncInboxTask = null;

            _syncInboxesFailedCallback.Invoke(cParam.param);
        }
    }

    /// <summary>
    /// A timeout reports SyncInbox Failed and stamps _lastTimeOut, which holds back
    /// IsAllowedToSync.
    /// </summary>
    private void SyncInboxesTimeout(object param)
    {

		if (_syncInboxTask != null) {
            CallbackParam cParam = param as CallbackParam;

            if (cParam.task != _syncInboxTask)
                return; 

            cParam.param = "SyncInbox Failed";
			Debug.Log ("SyncInbox Failed By Timemout");

            SyncInboxesFailureCallback(cParam);
			_syncInboxTask = null;
            _lastTimeOut = DateTime.UtcNow;
		}
    }



	/// <summary>
	/// Asks the server to link an ally by code. AskAllyByCodeSuccessCallback parses the reply as
	/// AskAllyResult. Error replies, null parses, failures and timeouts go to the failure callback.
	/// </summary>
	public void AskAllyByCode(string allyCode, CallbackInvoker.EventCallback successCallback,CallbackInvoker.EventCallback failedCallback)
	{
		_askAllyByCodeSuccessCallback = successCallback;
		_askAllyByCodeFailedCallback = failedCallback;

		try
		{
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			
			parameters.Add("baseID",Utils.GetParseLogin());

			parameters.Add("allyCode", allyCode);

			parameters.Add("clientTime", DateTime.UtcNow);

			
			_askAllyTask = ParseCloud.CallFunctionAsync<string>("AskAllyByCode", parameters);
			
			
			CallbackInvoker.Instance.InvokeCallback(AskAllyByCodeTimeout, new CallbackParam(null, _askAllyTask),LOGIN_TIMEOUT);
			
			Task taskToReport = _askAllyTask;
			
			_askAllyTask.ContinueWith(t =>
			                         {
				
				if (t.IsFaulted || t.IsCanceled)
				{
					CallbackInvoker.Instance.InvokeCallback(AskAllyByCodeFailureCallback,new CallbackParam(t.Exception.Message,taskToReport));
				}
				else
				{
					
					try
					{
						
						string rez = t.Result;
						
						Debug.Log ("AskAllyByCode response : " + rez);

						CallbackInvoker.Instance.InvokeCallback(AskAllyByCodeSuccessCallback, new CallbackParam(rez, taskToReport));
					}
					catch(Exception e)
					{
						
						CallbackInvoker.Instance.InvokeCallback(AskAllyByCodeFailureCallback, new CallbackParam(e.Message, taskToReport));
					}
				}
			});
		}
		catch(Exception e)
		{
			CallbackInvoker.Instance.InvokeCallback(AskAllyByCodeFailureCallback, new CallbackParam("20:" + e.Message, _askAllyTask));
		}
	}

	/// <summary>
	/// A null or error-marked reply fails with the raw answer. A parsed result with authFlag false
	/// drops both callbacks and shows the reset popup instead of reporting.
	/// </summary>
	private void AskAllyByCodeSuccessCallback(object param)
	{

		if (_askAllyTask != null) {
			
            CallbackParam cParam = param as CallbackParam;

			if (cParam.task != _askAllyTask)
				return; 
			
			_askAllyTask = null;

            string serverAnswer = cParam.param as string;

            if(serverAnswer == null || serverAnswer.StartsWith("(error)"))
            {
                _askAllyByCodeFailedCallback.Invoke(cParam.param);
            }
            else
            {
			AskAllyResult rez = Utils.FromServerJson<AskAllyResult>(cParam.param as string);
				if (rez != null)
				{
				
                    if(rez.authFlag)
                    {
					_askAllyByCodeSuccessCallback.Invoke(rez);
				}
                    else
                    {
                        _askAllyByCodeSuccessCallback = null;
                        _askAllyByCodeFailedCallback = null;

                        MessagePopUp popup = PopUpManager.Instance.ShowMessage("messagepopup_resetgame_title",
                                                                             "messagepopup_resetgame_body",
                                                                             "ok_button",
                                                                             -1,
                                                                             PopUpManager.EPopUpAnimation.ScaleUp);
                        popup.PopUpClosed += ExecGameResetAndReboot;
                        return ;
                    }
				}
				else
					{
					_askAllyByCodeFailedCallback.Invoke(cParam.param);
				}
			}
		}
	}
	
	private void AskAllyByCodeFailureCallback(object param)
	{
		
		if (_askAllyTask != null) {
			
			
            CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _askAllyTask)
				return; 
			
			_askAllyTask = null;
			
            _askAllyByCodeFailedCallback.Invoke(cParam.param);
		}
	}
	
	/// <summary>
	/// Marks the timeout and fails through AskAllyByCodeFailureCallback, which nulls the task, then
	/// stamps _lastTimeOut.
	/// </summary>
	private void AskAllyByCodeTimeout(object param)
	{
		
		if (_askAllyTask != null) {
            CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _askAllyTask)
				return; 
            cParam.param = "Timeout";
			Debug.Log ("AskAllyByCode Failed");
            AskAllyByCodeFailureCallback(cParam);
			_askAllyTask = null;
            _lastTimeOut = DateTime.UtcNow;
		}
	}




	/// <summary>
	/// Sends the purchase model as JSON, together with the platform, to InAppValidation. The reply
	/// is parsed as PurchaseValidationResult, and authFlag true passes the result to the success
	/// callback.
	/// </summary>
	public void ValidatePurchase(PurchaseModel purchaseParams, CallbackInvoker.EventCallback succesCallback,CallbackInvoker.EventCallback failedCallback)
	{
		_purchaseValidationSuccesCallback = succesCallback;
		_purchaseValidationFailureCallback = failedCallback;
		
		try
		{
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			
			parameters.Add("baseID",Utils.GetParseLogin());
			parameters.Add("iAPData",Utils.ToJson(purchaseParams));
			parameters.Add("platform",Utils.GetCurrentPlateform());
			
			
			
			
			
			_purchaseValidationTask = ParseCloud.CallFunctionAsync<string>("InAppValidation", parameters);
			
			
			// The timeout handler receives this task, so it can tell this purchase apart from a
			// later one.
			CallbackInvoker.Instance.InvokeCallback(PurchaseValidationTimeOut, new CallbackParam(null, _purchaseValidationTask),LOGIN_TIMEOUT);
			
			Task taskToReport = _purchaseValidationTask;
			
			_purchaseValidationTask.ContinueWith(t =>
			                        {
				
				if (t.IsFaulted || t.IsCanceled)
				{
					CallbackInvoker.Instance.InvokeCallback(PurchaseValidationFailureCallBack,new CallbackParam(t.Exception.Message, taskToReport));
				}
				else
				{
					
					try
					{
						
						string rez = t.Result;
						
						Debug.Log ("Purchase validation response : " + rez);

						
						
						CallbackInvoker.Instance.InvokeCallback(PurchaseValidationSuccesCallBack, new CallbackParam(rez, taskToReport));
					}
					catch(Exception e)
					{
						
						CallbackInvoker.Instance.InvokeCallback(PurchaseValidationFailureCallBack, new CallbackParam(e.Message, taskToReport));
					}
				}
			});
		}
		catch(Exception e)
		{
			CallbackInvoker.Instance.InvokeCallback(PurchaseValidationFailureCallBack, new CallbackParam("15:" + e.Message, _askAllyTask));
		}
	}
	
	
	/// <summary>
	/// The task check comes first. The error marker, the parse result and authFlag then decide
	/// between failure, success and the reset popup.
	/// </summary>
	private void PurchaseValidationSuccesCallBack(object param)
	{
		
		if (_purchaseValidationTask != null) {
			
			CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _purchaseValidationTask)
				return; 

			_purchaseValidationTask = null;


            string serverAnswer = cParam.param as string;

            if (serverAnswer == null || serverAnswer.StartsWith("(error)"))
            {
                _purchaseValidationFailureCallback.Invoke(cParam.param);
            }
            else
            {
                PurchaseValidationResult rez = Utils.FromServerJson<PurchaseValidationResult>(cParam.param as string);
                if (rez != null)
                {
                    if (rez.authFlag)
                    {
                        _purchaseValidationSuccesCallback.Invoke(rez);
                    }
                    else
                    {


                        _purchaseValidationSuccesCallback = null;
                        _purchaseValidationFailureCallback = null;

                        MessagePopUp popup = PopUpManager.Instance.ShowMessage("messagepopup_resetgame_title",
                                                                             "messagepopup_resetgame_body",
                                                                             "ok_button",
                                                                             -1,
                                                                             PopUpManager.EPopUpAnimation.ScaleUp);
                        popup.PopUpClosed += ExecGameResetAndReboot;
                        return;

                    }
                }
                else
                {
                    _purchaseValidationFailureCallback.Invoke(cParam.param);
                }
            }
		}
	}
	
	private void PurchaseValidationFailureCallBack(object param)
	{
		
		if (_purchaseValidationTask != null) {
			
			
			CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _purchaseValidationTask)
				return; 
			
			_purchaseValidationTask = null;
			
			_purchaseValidationFailureCallback.Invoke(cParam.param);
		}
	}
	
	/// <summary>
	/// Unlike the other timeouts, this one hands the CallbackParam itself, with param set to
	/// Timeout, straight to the caller's failure callback. It does not go through
	/// PurchaseValidationFailureCallBack.
	/// </summary>
	private void PurchaseValidationTimeOut(object param)
	{
		
		if (_purchaseValidationTask != null) {
			CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _purchaseValidationTask)
				return; 

			cParam.param = "Timeout";
			Debug.Log("PurchaseValidation TimedOut");
			_purchaseValidationFailureCallback.Invoke(cParam);
			_purchaseValidationTask = null;

			_lastTimeOut = DateTime.UtcNow;
		}
	}


	/// <summary>
	/// Sends a promotional code to RedeemPromotionalCode. On success the caller gets only the
	/// redeemedGift part of the parsed RedeemCodeResult.
	/// </summary>
	public void FetchRedeemCode(string code, CallbackInvoker.EventCallback successCallback,CallbackInvoker.EventCallback failedCallback)
	{
		_redeemCodeSuccessCallback = successCallback;
		_redeemCodeFailedCallback = failedCallback;
		
		try
		{
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			
			parameters.Add("baseID",Utils.GetParseLogin());
			parameters.Add("promotionalCode",code);

			parameters.Add("clientTime", DateTime.UtcNow);
			
			
			
			
			
			_redeemCodeTask = ParseCloud.CallFunctionAsync<string>("RedeemPromotionalCode", parameters);
			
			
			CallbackInvoker.Instance.InvokeCallback(RedeemCodeTimeout, new CallbackParam(null, _redeemCodeTask),LOGIN_TIMEOUT);
			
			Task taskToReport = _redeemCodeTask;
			
			_redeemCodeTask.ContinueWith(t =>
			                                 {
				
				if (t.IsFaulted || t.IsCanceled)
				{
					CallbackInvoker.Instance.InvokeCallback(RedeemCodeFailureCallback,new CallbackParam(t.Exception.Message, taskToReport));
				}
				else
				{
					
					try
					{
						
						string rez = t.Result;
						
						CallbackInvoker.Instance.InvokeCallback(RedeemCodeSuccessCallback, new CallbackParam(rez, taskToReport));
					}
					catch(Exception e)
					{
						
						CallbackInvoker.Instance.InvokeCallback(RedeemCodeFailureCallback, new CallbackParam(e.Message, taskToReport));
					}
				}
			});
		}
		catch(Exception e)
		{
			CallbackInvoker.Instance.InvokeCallback(RedeemCodeFailureCallback, new CallbackParam("20:" + e.Message, _askAllyTask));
		}
	}
	
	private void RedeemCodeSuccessCallback(object param)
	{
		
		if (_redeemCodeTask != null) {
			
			CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _redeemCodeTask)
				return; 
			
			_redeemCodeTask = null;

            string serverAnswer = cParam.param as string;

            if (serverAnswer == null || serverAnswer.StartsWith("(error)"))
            {
                _redeemCodeFailedCallback.Invoke(cParam.param);
            }
            else
			{
            RedeemCodeResult rez = Utils.FromServerJson<RedeemCodeResult>(cParam.param as string);
                if (rez != null)
                {
                    if (rez.authFlag)
                    {

                        // When the server flags the client clock, its server time is stored on
                        // UpdateManager and time-cheat handling starts. Neither caller callback is
                        // called on this path.
                        if (rez.invalidClientTime)
                        {
                            UpdateManager.serverTime = rez.serverTime;
                            UpdateManager.Instance.IdentifyTimeCheat(true);
                            return;
                        }
                        else
                            _redeemCodeSuccessCallback.Invoke(rez.redeemedGift);
                    }
                    else
                    {

                        _redeemCodeSuccessCallback = null;
                        _redeemCodeFailedCallback = null;

                        MessagePopUp popup = PopUpManager.Instance.ShowMessage("messagepopup_resetgame_title",
                                                                             "messagepopup_resetgame_body",
                                                                             "ok_button",
                                                                             -1,
                                                                             PopUpManager.EPopUpAnimation.ScaleUp);
                        popup.PopUpClosed += ExecGameResetAndReboot;
                        return;
                    }
                }
                else
                {
                    _redeemCodeFailedCallback.Invoke(cParam.param);
                }
            }
        }
	}
	
	private void RedeemCodeFailureCallback(object param)
	{
		
		if (_redeemCodeTask != null) {
			
			
			CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _redeemCodeTask)
				return; 
			
			_redeemCodeTask = null;
			
			_redeemCodeFailedCallback.Invoke(cParam.param);
		}
	}
	
	private void RedeemCodeTimeout(object param)
	{
		
		if (_redeemCodeTask != null) {
			CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _redeemCodeTask)
				return; 
			
			cParam.param = "Timeout";
			Debug.Log ("RedeemCode Failed");
			RedeemCodeFailureCallback (cParam);
			_redeemCodeTask = null;
			_lastTimeOut = DateTime.UtcNow;
		}
	}


	/// <summary>
	/// Refreshes ally data on the server. It skips the server while a report is pending or while
	/// the loaded progression has a nonzero VRef, and then reports success with null at once.
	/// Failures and timeouts also end in the success callback with null. Only error or malformed
	/// replies use the failure callback.
	/// </summary>
	public void SyncAllies(CallbackInvoker.EventCallback successCallback,CallbackInvoker.EventCallback failedCallback)
	{
		_syncAlliesSuccess = successCallback;
		_syncAlliesFailure = failedCallback;
		
		try
		{

            // Reads VRef only from the loaded progression, not from disk as Sync does.
            if (_isReportingCheat || (ProgressionManager.Instance.IsLoaded && (ProgressionManager.Instance.PlayerProgression.CompressedData.VRef != 0)))
            {
                _syncAlliesSuccess(null);
                return;
            }

			Dictionary<string, object> parameters = new Dictionary<string, object>();
			
			parameters.Add("baseID",Utils.GetParseLogin());

			PlayerProgressionModel model = ProgressionManager.Instance.PlayerProgression;

			AllyRegistration allyReg = GetMyAllyRegistration( model );

			
			List<string> friendList = new List<string>();
			
			// Only the object ids of friends are sent, as a JSON list.
			foreach(Ally ally in ProgressionManager.Instance.PlayerData.Friends)
			{
				friendList.Add(ally.objectId);
			}


			parameters.Add("friendsList", Utils.ToJson(friendList));
			parameters.Add("allyRegistration", Utils.ToJson(allyReg));

			parameters.Add("clientTime", DateTime.UtcNow);



			_syncAlliesTask = ParseCloud.CallFunctionAsync<string>("SyncAllyList", parameters);

			CallbackInvoker.Instance.InvokeCallback(SyncAlliesTimeout, new CallbackParam(null ,_syncAlliesTask),LOGIN_TIMEOUT);
			
			Task taskToReport = _syncAlliesTask;
			
			_syncAlliesTask.ContinueWith(t =>
			                                 {
				
				if (t.IsFaulted || t.IsCanceled)
				{
					CallbackInvoker.Instance.InvokeCallback(SyncAlliesFailureCallBack,new CallbackParam(t.Exception.Message,taskToReport));
				}
				else
				{
					
					try
					{
						
						string rezData = t.Result;

						CallbackInvoker.Instance.InvokeCallback(SyncAlliesSuccessCallBack,new CallbackParam(rezData,taskToReport));
					}
					catch(Exception e)
					{
						
						CallbackInvoker.Instance.InvokeCallback(SyncAlliesFailureCallBack,new CallbackParam(e.Message,taskToReport));
					}
				}
			});
			
		}
		catch(Exception e)
		{
			CallbackInvoker.Instance.InvokeCallback(SyncAlliesFailureCallBack,new CallbackParam("20:" + e.Message,_syncAlliesTask));
		}



	}

	/// <summary>
	/// Applies a matching reply. Friends returned in syncedFriends get their ally registration
	/// updated, and a non-empty allyList refreshes the allies cache. Success is then reported with
	/// null. Empty or missing lists leave local data unchanged.
	/// </summary>
	private void SyncAlliesSuccessCallBack(object param)
	{
		CallbackParam cParam = param as CallbackParam;

		if ((cParam.task == _syncAlliesTask) && (_syncAlliesTask != null))
		{


			_syncAlliesTask = null;
			string jsonServerAnswer = cParam.param as string;

			SyncResult syncRez = null;
			if(jsonServerAnswer == null || jsonServerAnswer.StartsWith("(error)"))
			{
				_syncAlliesFailure(jsonServerAnswer ?? "No response from server");
				
			}
			else
			{

			try
			{
				syncRez = Utils.FromServerJson<SyncResult>(jsonServerAnswer);
				
			}
			catch(Exception e)
			{
				_syncAlliesFailure("Deserialization error :" + e.Message);
			}
			if (syncRez != null)
			{
				if (syncRez.authFlag)
				{
					if (syncRez.syncedFriends != null && syncRez.syncedFriends.Count > 0)
					{
                        foreach (Ally ally in syncRez.syncedFriends)
                        {
                            FriendManager.Instance.UpdateFriendAllyReg(ally);
                        }
					}

					if (syncRez.allyList != null && syncRez.allyList.Count > 0)
					{
						AlliesCacheManager.Instance.Refresh(syncRez.allyList);
					}

					_syncAlliesSuccess(null);
				}
				else
				{
					_syncAlliesSuccess = null;
					_syncAlliesFailure = null;
					
					MessagePopUp popup = PopUpManager.Instance.ShowMessage("messagepopup_resetgame_title",
					                                                       "messagepopup_resetgame_body",
					                                                       "ok_button",
					                                                       -1,
					                                                       PopUpManager.EPopUpAnimation.ScaleUp);
					popup.PopUpClosed += ExecGameResetAndReboot;
					
					return;
				}
			}
			else
				_syncAlliesFailure("Corrupted or malformed server data answer");
			}



		}
	}
	
	/// <summary>
	/// Failures are not passed to the caller as failures. A matching task is cleared and the
	/// success callback gets null, as on timeout.
	/// </summary>
	private void SyncAlliesFailureCallBack(object param)
	{
		CallbackParam cParam = param as CallbackParam;

		if (cParam.task != _syncAlliesTask)
			return;

		_syncAlliesTask = null;

		_syncAlliesSuccess(null);
	}
	
	/// <summary>
	/// A timeout likewise completes with a null success and stamps _lastTimeOut.
	/// </summary>
	private void SyncAlliesTimeout(object param)
	{

		if (_syncAlliesTask != null) {
			
			CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _syncAlliesTask)
				return; 

			cParam.param = "Timeout";
			Debug.Log("SyncAllies Failed");
			_syncAlliesSuccess(null);
			_syncAlliesTask = null;

			_lastTimeOut = DateTime.UtcNow;
		}
	}

	/// <summary>
	/// Refreshes the current Parse user from the server, so ParseUser.CurrentUser must be set
	/// before the call. The success and failure handlers pass null to the caller and do not check
	/// which task they belong to. Only the timeout does.
	/// </summary>
	public void FetchUser(CallbackInvoker.EventCallback successCallback,CallbackInvoker.EventCallback failedCallback)
	{
		_FetchUserTask = ParseUser.CurrentUser.FetchAsync();
		Task taskToReport =  _FetchUserTask;
		_FetchUserSuccessCallback = successCallback;
		_FetchUserFailedCallback = failedCallback;

		
		CallbackInvoker.Instance.InvokeCallback(FetchUserTimeout,new CallbackParam(null, _FetchUserTask),LOGIN_TIMEOUT); 
		
		
		_FetchUserTask.ContinueWith(t =>
			{
				
				
			if (t.IsFaulted || t.IsCanceled)
			{
				CallbackInvoker.Instance.InvokeCallback(DisplayExceptionError,t.Exception);
				CallbackInvoker.Instance.InvokeCallback(FetchUserFailureCallback,new CallbackParam(t.Exception.Message, taskToReport));
			}
			else
			{
				
				
				try
				{
					
					ParseUser answer = t.Result;


					CallbackInvoker.Instance.InvokeCallback(FetchUserSuccessCallback,new CallbackParam(answer,taskToReport));
				}
				catch(Exception e)
				{

					CallbackInvoker.Instance.InvokeCallback(FetchUserFailureCallback,new CallbackParam(e.Message,taskToReport));
				}
			}
				
			});
		
	}

	/// <summary>
	/// The fetched user in param is not forwarded.
	/// </summary>
	private void FetchUserSuccessCallback(object param)
	{
		if (_FetchUserTask != null) {
			_FetchUserTask = null;
			_FetchUserSuccessCallback(null);
		}
	}
	
	private void FetchUserFailureCallback(object param)
	{
		if (_FetchUserTask != null) {
			_FetchUserTask = null;
			
			_FetchUserFailedCallback(null);
		}
	}
	
	private void FetchUserTimeout(object param)
	{
		
		if (_FetchUserTask != null) {
            CallbackParam cParam = param as CallbackParam;
            if (cParam.task != _FetchUserTask)
                return; 
			cParam.param = "Timeout";
            FetchUserFailureCallback(cParam);
			_FetchUserTask = null;
            _lastTimeOut = DateTime.UtcNow;
		}
	}



	
	/// <summary>
	/// Logs each inner exception of an AggregateException on its own line, with the Parse error
	/// code for a ParseException. Any other argument only logs a fixed notice.
	/// </summary>
	public void DisplayExceptionError(object obj)
	{

		if (obj is AggregateException) {
			AggregateException ae = (AggregateException)obj;
			string str = "Exception Aggregation :: ";
			foreach (Exception ex in ae.InnerExceptions) {
			
			if(ex is ParseException)
			{
				
				ParseException pe = (ParseException)ex;
					str += "Error [" + pe.Code + "] : " + pe.Message + "\n";
			}
			else if (ex != null) {
					
				Type type = ex.GetType ();
					str += "Error type:" + type.ToString () + " : " + ex.Message + "\n";
			}
			}		

            Debug.Log(str);
		} else
            Debug.Log("Error in displaying exception");
	}
	

	/// <summary>
	/// Gate for starting syncs. It returns false when the device reports no internet or the player
	/// is in isolated mode. Otherwise it returns true only once more than MaxMinsBeforeCheckTimeOut
	/// minutes have passed since the last request timeout. For example, with a limit of 5 and a
	/// timeout 3 minutes ago the result is false.
	/// </summary>
	public bool IsAllowedToSync()
	{


		if (Application.internetReachability == NetworkReachability.NotReachable)
			return false;

		// if user is on isolation mode
		if (ProgressionManager.Instance.PlayerProgression.Isolated)
			return false;

		return (DateTime.UtcNow - _lastTimeOut).TotalMinutes > UpdateManager.GetLocalRegistry().ServerBootData.config.MaxMinsBeforeCheckTimeOut;
	}

	#endregion

	#region VREF

	/// <summary>
	/// Sends a report at most once until CanReportVRef rearms it.
	/// </summary>
	public void Alert()
	{
        if (didReportVRef)
            return;
		Report ();
	}

	/// <summary>
	/// Calls the SyncUtils cloud function and marks a report as pending. It does not check
	/// didReportVRef itself, so calls from Sync go out each time. Its outcome handlers write VRef
	/// back to the progression and, if a Sync was held, fail it through ForceTimeOut.
	/// </summary>
	public void Report()
	{
        _isReportingCheat = true;
        try
        {
			didReportVRef = true;
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			parameters.Add("baseID",Utils.GetParseLogin());
			parameters.Add("clientTime", DateTime.UtcNow);
			_reportTask = ParseCloud.CallFunctionAsync<string>("SyncUtils", parameters);
			
			CallbackInvoker.Instance.InvokeCallback(ReportTimeOut,new CallbackParam(null, _reportTask),LOGIN_TIMEOUT); 
			
			Task taskToReport = _reportTask;
			
			_reportTask.ContinueWith(t =>
			                              {
				
				if (t.IsFaulted || t.IsCanceled)
				{
					// SrE marks a failed task and PrE an exception while starting.
					// RegisterVRefFail appends either string to its analytics message.
					CallbackInvoker.Instance.InvokeCallback(RegisterVRefFail,new CallbackParam("SrE", taskToReport));
				}
				else
				{
					
					CallbackInvoker.Instance.InvokeCallback(RegisterVRefSuccess, new CallbackParam(null, taskToReport));
				}
			});
        }
        catch (Exception)
        {
            CallbackInvoker.Instance.InvokeCallback(RegisterVRefFail, new CallbackParam("PrE", _reportTask));
        }



	}
	
    /// <summary>
    /// On a matching failure, it stores a random integer from -666 to 666 as VRef (the int form of
    /// Random.Range excludes the upper bound) and saves the progression. When nothing is loaded, it
    /// first loads the disk copy. It also logs a critical analytics error. _isReportingCheat is
    /// cleared even for a stale result.
    /// </summary>
    private void RegisterVRefFail(object param)
    {
        if (_reportTask != null)
        {
            CallbackParam cParam = param as CallbackParam;

            if (cParam.task != _reportTask)
                return;

            _reportTask = null;

            if (ProgressionManager.Instance.IsLoaded)
            {
                ProgressionManager.Instance.PlayerProgression.CompressedData.VRef = UnityEngine.Random.Range(-666, 667);
                ProgressionManager.Instance.SaveProgressionToDisk(true);
            }
            else
            {
                PlayerProgressionModel model = ProgressionManager.Instance.ReadProgressionFromDisk();
                model.CompressedData.VRef = UnityEngine.Random.Range(-666, 667);
                ProgressionManager.Instance.OverrideProgression(model);
                ProgressionManager.Instance.SaveProgressionToDisk(true);
            }

            AnalyticsManager.Instance.TrackErrorEvent(GAErrorSeverity.Critical, "0070", "vRef failed sync " + cParam.param);

            if (_syncIsRequestedAfterReport)
            {
                ForceTimeOut();
            }
        }

		_isReportingCheat = false;
    }

    /// <summary>
    /// Sets VRef to 0 and saves, loading the disk copy into ProgressionManager first when needed.
    /// It does not compare tasks, so any success reply resets VRef.
    /// </summary>
    private void RegisterVRefSuccess(object param)
    {
		if (_reportTask != null) {
			_reportTask = null;
		}
        if (ProgressionManager.Instance.IsLoaded)
        {
            ProgressionManager.Instance.PlayerProgression.CompressedData.VRef = 0;
			ProgressionManager.Instance.SaveProgressionToDisk(true);
        }
        else
        {
            PlayerProgressionModel model = ProgressionManager.Instance.ReadProgressionFromDisk();
            model.CompressedData.VRef = 0;
            ProgressionManager.Instance.OverrideProgression(model);
			ProgressionManager.Instance.SaveProgressionToDisk(true);
        }

        AnalyticsManager.Instance.TrackDesign("Succes_vRef");

		if (_syncIsRequestedAfterReport)
		{
			ForceTimeOut();
		}

		_isReportingCheat = false;
    }

	/// <summary>
	/// A timeout counts as a failure. It does the same random VRef and save as RegisterVRefFail,
	/// logs under its own analytics code, and fails a held Sync.
	/// </summary>
	private void ReportTimeOut(object param)
	{
        if (_reportTask != null)
        {
		    CallbackParam cParam = param as CallbackParam;
		
		    if (cParam.task != _reportTask)
			    return; 

			_reportTask = null;

            if (ProgressionManager.Instance.IsLoaded)
            {
                ProgressionManager.Instance.PlayerProgression.CompressedData.VRef = UnityEngine.Random.Range(-666, 667);
				ProgressionManager.Instance.SaveProgressionToDisk(true);
            }
            else
            {
                PlayerProgressionModel model = ProgressionManager.Instance.ReadProgressionFromDisk();
                model.CompressedData.VRef = UnityEngine.Random.Range(-666, 667);
                ProgressionManager.Instance.OverrideProgression(model);
				ProgressionManager.Instance.SaveProgressionToDisk(true);
            }

            AnalyticsManager.Instance.TrackErrorEvent(GAErrorSeverity.Critical, "0072", "vRef failed sync TO");

            if (_syncIsRequestedAfterReport)
            {
                ForceTimeOut();
            }
            
            
        }


		_isReportingCheat = false;
	}

	/// <summary>
	/// Rearms Alert after a report.
	/// </summary>
	public void CanReportVRef()
	{
		didReportVRef = false;
	}

    /// <summary>
    /// Calls any cloud function by name with a fixed fbToken parameter and only logs the outcome.
    /// It stores its task in _reportTask, the same field the report handlers compare against.
    /// </summary>
    public void CallParseFunction(string fncName)
    {
        
        try
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();

			parameters.Add("fbToken", "YOUR_FB_ACCESS_TOKEN");

			_reportTask = ParseCloud.CallFunctionAsync<string>(fncName, parameters);

			Task taskToReport = _reportTask;

			_reportTask.ContinueWith(t =>
			                         {

                if (t.IsFaulted || t.IsCanceled)
                {
                    Debug.Log("Failed call parse function :: " + t.ToString() + " and rez :: " + t.Exception);
                }
                else
                {
                    Debug.Log("Parse function call answer :: " + t.Result);
                }
            });
        }
        catch (Exception e)
        {
            Debug.Log("Error calling parse function :: " + e.Message);
        }
    }
	#endregion

	#region 2.1

	#region FACEBOOK


	/// <summary>
	/// Asks ValidateFBID to confirm a Facebook token and id. Its timeout argument is 10 rather than
	/// LOGIN_TIMEOUT. Results go through FBSuccessCallBack, FBFailCallBack or FacebookValidationTO,
	/// and the caller's failure callback always receives null, never a message.
	/// </summary>
	public void ValidateFbUser(string token, string uid, CallbackInvoker.EventCallback successCallback,CallbackInvoker.EventCallback failedCallback)
	{
		_FBSuccessCallback = successCallback;
		_FBFailedCallback = failedCallback;

		try
		{
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			
			parameters.Add("baseID",Utils.GetParseLogin());

			parameters.Add("fbToken", token);
			parameters.Add("fbID", uid);

			_FBTask = ParseCloud.CallFunctionAsync<string>("ValidateFBID", parameters);

			Task taskToReport = _FBTask;

			CallbackInvoker.Instance.InvokeCallback(FacebookValidationTO,new CallbackParam(null, _FBTask),10f);

			_FBTask.ContinueWith(t =>
				{
					if (t.IsFaulted || t.IsCanceled)
					{
						CallbackInvoker.Instance.InvokeCallback(FBFailCallBack,new CallbackParam(t.Exception.Message,taskToReport));
					}
					else
					{

						string rez = t.Result;
						CallbackInvoker.Instance.InvokeCallback(FBSuccessCallBack, new CallbackParam(rez, taskToReport));
					}
				});
		}
		catch(Exception)
		{
			// A start-up exception has no task, so it is reported through FBFailCallBack, which
			// does not check tasks.
			CallbackInvoker.Instance.InvokeCallback(FBFailCallBack, new CallbackParam(null, null));
		}
	}

	/// <summary>
	/// Empty, error-marked or unparseable answers fail. A parsed result with authFlag true
	/// succeeds, and authFlag false drops the callbacks and shows the reset popup.
	/// </summary>
	private void FBSuccessCallBack(object param)
	{
		CallbackParam cParam = param as CallbackParam;
		
		if (cParam.task != _FBTask || (_FBTask == null))
			return;

        _FBTask = null;

        string serverAnswer = cParam.param as string; 


        if (String.IsNullOrEmpty(serverAnswer) || serverAnswer.StartsWith("(error)"))
        {
            _FBFailedCallback.Invoke(null);
        }
        else
        {
            FBValidationResult rez = null;
            try{ 
            rez = Utils.FromServerJson<FBValidationResult>(serverAnswer);
            }
            catch(Exception)
            {
                _FBFailedCallback.Invoke(null);
            }

            if (rez != null)
            {
                if (rez.authFlag)
                {
                    _FBSuccessCallback.Invoke(rez);
                }
                else
                {
                    _FBSuccessCallback = null;
                    _FBFailedCallback = null;

                    MessagePopUp popup = PopUpManager.Instance.ShowMessage("messagepopup_resetgame_title",
                                                                        "messagepopup_resetgame_body",
                                                                        "ok_button",
                                                                        -1,
                                                                        PopUpManager.EPopUpAnimation.ScaleUp);
                    popup.PopUpClosed += ExecGameResetAndReboot;

                    return;
                }

            }
            else _FBFailedCallback.Invoke(null);
        }

        _FBFailedCallback = null;
        _FBSuccessCallback = null;

	}

	

	/// <summary>
	/// Clears any pending task and reports failure once. Both callbacks are nulled afterwards, so a
	/// second call does nothing.
	/// </summary>
	private void FBFailCallBack(object param)
	{
		if (_FBTask != null) {

            _FBTask = null;
		}

        if (_FBFailedCallback != null)
            _FBFailedCallback.Invoke(null);

        _FBFailedCallback = null;
        _FBSuccessCallback = null;

	}
	



	/// <summary>
	/// Acts only for the current task, then fails through FBFailCallBack and stamps _lastTimeOut.
	/// </summary>
	private void FacebookValidationTO(object param)
	{
		
		if (_FBTask != null) {
            CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _FBTask)
				return; 
            cParam.param = "Timeout";
			FBFailCallBack(cParam);
			_FBTask = null;
            _lastTimeOut = DateTime.UtcNow;
		}
	}

	#endregion



	#region DEVICE TRANSFER
	

	/// <summary>
	/// First step of a device transfer. It sends the Facebook token and id held by
	/// DeviceTransferManager to StartDeviceTransfer and expects DeviceTransferRQData back.
	/// ExecuteTransfer and FinalizeDeviceTransfer use the same shape, each with its own task, its
	/// own callbacks and a timeout argument of 30.
	/// </summary>
	public void StartDeviceTransfer(CallbackInvoker.EventCallback successCallback,CallbackInvoker.EventCallback failedCallback)
	{

		_startDTSuccessCallback = successCallback;
		_startDTFailedCallback = failedCallback;

		try
		{
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			
			parameters.Add("baseID",Utils.GetParseLogin());
			parameters.Add("fbToken", DeviceTransferManager.Instance.FbToken);
			parameters.Add("fbID", DeviceTransferManager.Instance.FbUID);

			_startDTTask = ParseCloud.CallFunctionAsync<string>("StartDeviceTransfer", parameters);
			
			Task taskToReport = _startDTTask;
			
			CallbackInvoker.Instance.InvokeCallback(DeviceTransferTO,new CallbackParam(null, _startDTTask),30f);
			
			_startDTTask.ContinueWith(t =>
			                           {
				
				if (t.IsFaulted || t.IsCanceled)
				{
					CallbackInvoker.Instance.InvokeCallback(DTFailCallBack,new CallbackParam(t.Exception.Message,taskToReport));
				}
				else
				{
					
					string rez = t.Result;
					CallbackInvoker.Instance.InvokeCallback(DTSuccessCallBack, new CallbackParam(rez, taskToReport));
				}
			});
		}
		catch(Exception)
		{
			CallbackInvoker.Instance.InvokeCallback(DTFailCallBack, new CallbackParam(null, null));
		}
	
	}
	
	/// <summary>
	/// Handles the start reply like the Facebook one. Failures pass null, and a valid result with
	/// authFlag true goes to the success callback.
	/// </summary>
	private void DTSuccessCallBack(object param)
	{
		CallbackParam cParam = param as CallbackParam;
		
		if (cParam.task != _startDTTask || (_startDTTask == null))
			return;
		
		_startDTTask = null;
		
		string serverAnswer = cParam.param as string;
		
		Debug.Log ("received :: " + serverAnswer);
		if (String.IsNullOrEmpty (serverAnswer) || serverAnswer.StartsWith ("(error)")) {
			_startDTFailedCallback.Invoke(null);
		}
		else
		{
            DeviceTransferRQData rez = null;
            try
            {
                rez = Utils.FromServerJson<DeviceTransferRQData>(serverAnswer);
            }
            catch(Exception)
            {
                _startDTFailedCallback.Invoke(null);
            }


            if (rez != null)
            {
                if (rez.authFlag)
                {
                    _startDTSuccessCallback.Invoke(rez);
                }
                else
                {
                    _startDTSuccessCallback = null;
                    _startDTFailedCallback = null;

                    MessagePopUp popup = PopUpManager.Instance.ShowMessage("messagepopup_resetgame_title",
                                                                        "messagepopup_resetgame_body",
                                                                        "ok_button",
                                                                        -1,
                                                                        PopUpManager.EPopUpAnimation.ScaleUp);
                    popup.PopUpClosed += ExecGameResetAndReboot;

                    return;
                }
            }
            else
                _startDTFailedCallback.Invoke(null);
        }

        _startDTFailedCallback = null;
        _startDTSuccessCallback = null;
		
	}
	
	
	
	/// <summary>
	/// No task match is needed here, so start-up exceptions with a null task still reach the
	/// caller.
	/// </summary>
	private void DTFailCallBack(object param)
	{
		if (_startDTTask != null) {
			
			_startDTTask = null;
		}

        if (_startDTFailedCallback != null)
            _startDTFailedCallback.Invoke(null);

        _startDTFailedCallback = null;
        _startDTSuccessCallback = null;
	}
	

	
	
	/// <summary>
	/// Fails a still-pending start after the timeout and stamps _lastTimeOut.
	/// </summary>
	private void DeviceTransferTO(object param)
	{
		
		if (_startDTTask != null) {
			CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _startDTTask)
				return; 
			cParam.param = "Timeout";
			DTFailCallBack(cParam);
			_startDTTask = null;
			_lastTimeOut = DateTime.UtcNow;
		}
	}

	/// <summary>
	/// Names the target game by its playerID, together with the Facebook id and the current base
	/// id. The reply is parsed as DTSyncResult.
	/// </summary>
	public void ExecuteTransfer(DungeonMonstersGame game, CallbackInvoker.EventCallback successCallback,CallbackInvoker.EventCallback failedCallback)
	{

		_executeDTSuccessCallback = successCallback;
		_executeDTFailedCallback = failedCallback;
		
		try
		{

			Dictionary<string, object> parameters = new Dictionary<string, object>();

			parameters.Add ("targetID", game.playerID);
			parameters.Add("fbID", DeviceTransferManager.Instance.FbUID);
			parameters.Add("baseID",Utils.GetParseLogin());
			
			_executeDTTask = ParseCloud.CallFunctionAsync<string>("ExecuteDeviceTransfer", parameters);
			
			Task taskToReport = _executeDTTask;
			
			CallbackInvoker.Instance.InvokeCallback(TransferExecutionTO,new CallbackParam(null, _executeDTTask),30f);
			
			_executeDTTask.ContinueWith(t =>
			                          {
				
				if (t.IsFaulted || t.IsCanceled)
				{
					CallbackInvoker.Instance.InvokeCallback(DeviceTransferFailed,new CallbackParam(t.Exception.Message,taskToReport));
				}
				else
				{
					
					string rez = t.Result;
					
					CallbackInvoker.Instance.InvokeCallback(DeviceTransferSucceeded, new CallbackParam(rez, taskToReport));
				}
			});
		}
		catch(Exception)
		{
			CallbackInvoker.Instance.InvokeCallback(DeviceTransferFailed, new CallbackParam(null, null));
		}
	}
	
	
	
	/// <summary>
	/// Fails a still-pending execution after the timeout and stamps _lastTimeOut.
	/// </summary>
	private void TransferExecutionTO(object param)
	{
		
		if (_executeDTTask != null) {
			
			CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _executeDTTask)
				return; 
			
			cParam.param = "Timeout";
			DeviceTransferFailed(cParam);
			_executeDTTask = null;
			_lastTimeOut = DateTime.UtcNow;
		}
	}

	/// <summary>
	/// Empty or error replies fail with null, while parse errors and null parses fail with a
	/// message. authFlag false shows the reset popup, and otherwise the parsed result goes to the
	/// success callback.
	/// </summary>
	private void DeviceTransferSucceeded(object param)
	{
		CallbackParam cParam = param as CallbackParam;
		
		if (cParam.task != _executeDTTask || (_executeDTTask == null))
			return;

		_executeDTTask = null;

		string serverAnswer = cParam.param as string;


		Debug.Log ("Received : " + serverAnswer);
		
		
		if (String.IsNullOrEmpty (serverAnswer) || serverAnswer.StartsWith ("(error)")) {
			_executeDTFailedCallback.Invoke(null);
		}
		else
		{
			DTSyncResult rez = null;
			try{ 
				rez = Utils.FromServerJson<DTSyncResult>(serverAnswer);
			}
			catch(Exception e)
			{
				_executeDTFailedCallback.Invoke("Deserialization error :" + e.Message);
			}
			if (rez != null)
			{
				if (rez.authFlag)
				{
					_executeDTSuccessCallback.Invoke(rez);
				}
				else
				{
					_executeDTFailedCallback = null;
					_executeDTSuccessCallback = null;
					
					MessagePopUp popup = PopUpManager.Instance.ShowMessage("messagepopup_resetgame_title",
					                                                       
					                                                       "messagepopup_resetgame_body",
					                                                       "ok_button",
					                                                       -1,
					                                                       PopUpManager.EPopUpAnimation.ScaleUp);
					popup.PopUpClosed += ExecGameResetAndReboot;
					
					return;
				}
			}
			else
				_executeDTFailedCallback.Invoke("Corrupted or malformed server data answer");
		}
		
		_executeDTFailedCallback = null;
		_executeDTSuccessCallback = null;
	}

	/// <summary>
	/// Reports failure with null whatever the cause, including timeouts, then clears both
	/// callbacks.
	/// </summary>
	private void DeviceTransferFailed(object param)
	{
		
		if (_executeDTTask != null) {
			
			_executeDTTask = null;
		}
		if (_executeDTFailedCallback != null) {
			
			_executeDTFailedCallback.Invoke(null);
		}

		_executeDTFailedCallback = null;
		_executeDTSuccessCallback = null;
	}

	/// <summary>
	/// Sends the raw progression data, the target user id and the transfer id to
	/// FinalizeDeviceTransfer.
	/// </summary>
	public void FinalizeDeviceTransfer(string progData, string userID, string dtID , CallbackInvoker.EventCallback successCallback, CallbackInvoker.EventCallback failedCallback)
	{
		_finalizeDTSuccessCallback = successCallback;
		_finalizeDTFailedCallback = failedCallback;
		
		try
		{

			string uid = SystemInfo.deviceUniqueIdentifier;
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			
			parameters.Add("baseID",Utils.GetParseLogin());
			parameters.Add ("rawData", progData);
			parameters.Add ("targetID", userID);
			parameters.Add ("dtId", dtID);

			
			_finalizeDTTask = ParseCloud.CallFunctionAsync<string>("FinalizeDeviceTransfer", parameters);
			
			Task taskToReport = _finalizeDTTask;
			
			CallbackInvoker.Instance.InvokeCallback(TransferFinalizationTO,new CallbackParam(null, _finalizeDTTask),30f);
			
			_finalizeDTTask.ContinueWith(t =>
			                              {
				if (t.IsFaulted || t.IsCanceled)
				{
					CallbackInvoker.Instance.InvokeCallback(DeviceTransferFinalizationFailed,new CallbackParam(t.Exception.Message,taskToReport));
				}
				else
				{
					string rez = t.Result;
					CallbackInvoker.Instance.InvokeCallback(DeviceTransferFinalizationSucceeded, new CallbackParam(rez, taskToReport));
				}
			});
			
		}
		catch(Exception)
		{
			CallbackInvoker.Instance.InvokeCallback(DeviceTransferFinalizationFailed, new CallbackParam(null, null));
		}
	}

	/// <summary>
	/// Fails a still-pending finalization after the timeout and stamps _lastTimeOut.
	/// </summary>
	private void TransferFinalizationTO(object param)
	{
		
		if (_finalizeDTTask != null) {
			CallbackParam cParam = param as CallbackParam;
			
			if (cParam.task != _finalizeDTTask)
				return; 
			cParam.param = "Timeout";
			
			DeviceTransferFinalizationFailed(cParam);
			_finalizeDTTask = null;
			_lastTimeOut = DateTime.UtcNow;
		}
	}

	/// <summary>
	/// The reply is not parsed. Any non-empty answer without the error marker counts as success,
	/// and both callbacks receive null.
	/// </summary>
	private void DeviceTransferFinalizationSucceeded(object param)
	{
		
		CallbackParam cParam = param as CallbackParam;
		string serverAnswer = cParam.param as string;
		
		if (cParam.task != _finalizeDTTask || (_finalizeDTTask == null))
			return;
		
		_finalizeDTTask = null;

		if (String.IsNullOrEmpty (serverAnswer) || serverAnswer.StartsWith("(error)"))
		{
			
			_finalizeDTFailedCallback.Invoke(null);
		}
		else
		{
			
			_finalizeDTSuccessCallback.Invoke(null);
		}

		_finalizeDTFailedCallback = null;
		_finalizeDTSuccessCallback = null;
	}
	
	/// <summary>
	/// Reports failure with null once and clears both callbacks.
	/// </summary>
	private void DeviceTransferFinalizationFailed(object param)
	{
		
		Debug.Log("Failed final DT");
		if (_finalizeDTTask != null) {
			
			_finalizeDTTask = null;
		}
		if (_finalizeDTFailedCallback != null) {
			
			_finalizeDTFailedCallback.Invoke(null);
		}
		_finalizeDTFailedCallback = null;
		_finalizeDTSuccessCallback = null;
	}

	#endregion

	#endregion

    #region POPUP
	/// <summary>
	/// Subscribed to the reset popup's PopUpClosed event by every handler that meets authFlag
	/// false, so closing the popup reboots the game.
	/// </summary>
	private void ExecGameResetAndReboot(System.Object sender = null)
    {
        Debug.Log("Resettting game from popup close");
        Utils.ProceedToGameReboot(true, true);
    }


	#endregion
    
}
