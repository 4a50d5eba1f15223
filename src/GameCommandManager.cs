/*
 * Sends typed commands to the server through ServerCommandManager and hands each outcome to a
 * CommandResultDelegate. RunGameCommand gates each request: it refuses non-Sync commands while the
 * player's VRef is nonzero, refuses non-forced requests shortly after a recorded timeout, and logs
 * in first when no session token exists before retrying itself. OnGameCommandAnswerRecieved
 * unwraps the GameCommandResult<T>, logs in again on an "Invalid Session" error and retries, and
 * records timeouts in the shared _lastTimeOut. On success it shows a reboot popup when the server
 * rejects the client time, and updates the progression channel and analytics flags.
 */
using UnityEngine;


using System;
using Newtonsoft.Json;

using System.Linq;



/// <summary>
/// Game command manager.
/// This class is responsible for issuing commands against the SERVER. 
/// </summary>
public static class GameCommandManager
{
	//wait before checking for timeouts
	private static DateTime _lastTimeOut = DateTime.MinValue;

	/// <summary>
	/// The outcome reaches callback either at once, from the three refusal branches, or later from
	/// the login or the server response. T is the payload type inside GameCommandResult&lt;T&gt;.
	/// Throws if another server command is still running.
	/// </summary>
	public static void RunGameCommand<T>(string command, object param, CommandResultDelegate callback, bool forceCallCommand = false,float timeOut = 10.0f)
	{
		ConfigRegistry registry = UpdateManager.GetLocalRegistry();

		// Window of 10 minutes used when the boot config is absent.
		float MaxMinsBeforeCheckTimeOut = 10f;

        if (registry.ServerBootData != null && registry.ServerBootData.config != null)
			MaxMinsBeforeCheckTimeOut = registry.ServerBootData.config.MaxMinsBeforeCheckTimeOut;

		// _lastTimeOut starts at DateTime.MinValue, so before any timeout the elapsed time is huge
		// and the gate stays open. Example: a timeout 3 minutes ago with a 10-minute window gives
		// 3 < 10, so the request fails at once unless forced.
		TimeSpan lastTimeOutAgo = DateTime.Now - _lastTimeOut;


        // This check runs before forceCallCommand is looked at, so even forced non-Sync commands
        // are refused while VRef is nonzero; only Sync gets through.
        if (command != "Sync" && ProgressionManager.Instance.PlayerData.VRef != 0)
        {
            callback(default(T), RequestResultType.TimeOut, "Client state unreliable");
        }
        else if (!forceCallCommand && lastTimeOutAgo.TotalMinutes < MaxMinsBeforeCheckTimeOut) {
			//Checking for timeouts will be stopped for MaxMinsBeforeCheckTimeOut
			callback(default(T), RequestResultType.TimeOut, "Network unreliable");
		} else if (registry.Session == null || string.IsNullOrEmpty(registry.Session.SessionToken)) {
			Debug.LogWarning ("Missing Session in command " + command);
			// After a successful login the same call is repeated with identical arguments,
			// including forceCallCommand and the timeout.
			ServerCommandManager.Instance.Login ((RequestResultType loginStatus, string loginError) => {
				if (loginStatus == RequestResultType.Success) {
					Debug.Log ("Session refreshed");
					RunGameCommand<T>(command, param, callback,forceCallCommand,timeOut);
				} else {
					Debug.LogError(loginError != null ? loginError : "Login Failed");
					callback (default(T), loginStatus, loginError);
				}
			});
		} else {
			if (ServerCommandManager.Instance.IsCommandRunning) {
				throw new Exception ("Command already running");
			}

			ServerCommandManager.Instance.RunCommand (command, param, typeof(GameCommandResult<T>), (object response, RequestResultType status, string error) => {
				OnGameCommandAnswerRecieved<T>(response,status,error,callback,command, param,timeOut);
			},timeOut);
		}
	}


	/// <summary>
	/// timeout is used only when the command is retried after a session refresh.
	/// </summary>
	private static void OnGameCommandAnswerRecieved<T>(object response, RequestResultType status, string error, CommandResultDelegate callback, string command, object param, float timeout = 10.0f) {
		if (status == RequestResultType.Error) {
			Debug.LogError ("The command : " + command + " failed with error : " + error);
		}

		// The stored session is cleared and persisted before logging in again. The retry passes
		// forceCallCommand false, so a timeout recorded in the meantime blocks it.
		if (status == RequestResultType.Error && error != null && error.Contains ("Invalid Session")) {
			Debug.LogWarning ("Invalid Session in command " + command);
			ConfigRegistry registry = UpdateManager.GetLocalRegistry ();
			registry.Session = null;
			UpdateManager.SaveLocalRegistry ();
			ServerCommandManager.Instance.Login ((RequestResultType loginStatus, string loginError) => {
				if (loginStatus == RequestResultType.Success) {
					Debug.Log ("Session refreshed");
					RunGameCommand<T>(command, param, callback, false,timeout);
				} else {
					Debug.LogError(loginError != null ? loginError : "Login Failed");
					callback (default(T), loginStatus, loginError);
				}
			});
		} else if (status == RequestResultType.TimeOut) {
			//recording the fact that we timeout out on the last request
			_lastTimeOut = DateTime.Now;
			// _lastTimeOut is set before the callback runs, so any command the callback issues is
			// already refused for the whole window.
			callback (default(T), status, error);
		} else if (status != RequestResultType.Success) {
			callback (default(T), status, error);
		} else {
			GameCommandResult<T> commandResult = (GameCommandResult<T>)response;
			if (commandResult == null) {
				callback (default(T), RequestResultType.Error, "Missing Response");
			} else {
				// When the server reports an invalid client time, the caller's callback is never
				// invoked and the popup's close handler reboots the game instead. The progression
				// flag is persisted only if progression is loaded.
				if(!commandResult.validTime) {
					if(ProgressionManager.Instance.IsLoaded)
					{
						ProgressionManager.Instance.PlayerProgression.InvalidClientTime = true;
						ProgressionManager.Instance.SaveProgressionToDisk ();
					}
					AnalyticsManager.Instance.TrackDesign("TimeCheatDetected");
					TimeCheatPopUp cheatPopUp = PopUpManager.Instance.PushPopup("TimeCheatErrorPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as TimeCheatPopUp;
					cheatPopUp.SetRefTime(commandResult.serverTime);
					cheatPopUp.PopUpClosed += HandleTimeCheatPopUpClosed;
				}
				else {
					callback (commandResult.response, status, error);
				}

				//update model
				PlayerProgressionModel ProgModel = ProgressionManager.Instance.PlayerProgression;
				// This runs for every non-null success, whether or not the time was valid.
				// Progression is saved only when the channel actually changed.
				if(ProgModel != null)
				{
					if(ProgModel.Channel != commandResult.channel)
					{
						ProgModel.Channel = commandResult.channel;
						ProgressionManager.Instance.SaveProgressionToDisk();
					}

					GameAnalyticsSDK.GameAnalytics.SetCustomDimension02(ProgModel.Isolated ? "Banned" : "Not_Banned");
					if(ProgModel.Isolated && command == "Sync")
						AnalyticsManager.Instance.TrackDesign("BannedPlayerSync");
					// Analytics are switched off for isolated players, and the custom dimension
					// records the same flag.
					AnalyticsManager.AllowAnalytics = !ProgModel.Isolated;
				}
			}
		}
	}

	private static void HandleTimeCheatPopUpClosed(object sender)
	{
		Utils.ProceedToGameReboot(true, false);
	}
}
