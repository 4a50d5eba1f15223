/*
 * Keeps a single Google Play services connection for the game. Init attaches handlers to the
 * connection events and then starts the connection. The handlers log the connection state and pass
 * the signed-in player's name to UpdateManager. They also start menu music in the "Update" scene.
 * Achievement unlocks go to the store only while the connection is up.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using UnityEngine;

public class GSSManager 
{
	HashSet<string> achievements;

	GSSManager()
	{
	}

	/// <summary>
	/// Built eagerly when the type is first used; with the private constructor, Instance always
	/// hands back this one object.
	/// </summary>
	static GSSManager _instance = new GSSManager();
	public static GSSManager Instance
	{	
		get
		{	
			return _instance;
		}
	}
	
	/// <summary>
	/// Each call attaches the handlers again, so after two calls every event runs each handler
	/// twice.
	/// </summary>
	public void Init()
	{
		SA_Singleton<GoogleCloudMessageService>.Instance.Init ();

		// Setting up GooglePlay events
		GooglePlayConnection.ActionConnectionResultReceived += OnGooglePlayInitializationFinished;
		GooglePlayConnection.ActionConnectionStateChanged += OnGooglePlayStatusChanged;
		GooglePlayConnection.ActionPlayerConnected += OnGooglePlayUserConnected;
		GooglePlayConnection.Instance.Connect();
	}

	void OnGooglePlayUserConnected()
	{ 
		Debug.Log("Gooogle Play User Connected");
		GooglePlayerTemplate player = GooglePlayManager.Instance.player;
		UpdateManager.Instance.GotUserName = player.name;
	}

	void OnGooglePlayStatusChanged(GPConnectionState obj) {
		if(obj == GPConnectionState.STATE_CONNECTED) {
			Debug.Log("GPGS is connected");
		}
		if(obj == GPConnectionState.STATE_DISCONNECTED) {
			Debug.Log("GPGS is disconnected");
		}
	}

	void OnGooglePlayInitializationFinished(GooglePlayConnectionResult result)
	{
		// Music starts whether the connection succeeded or failed, but only in the "Update" scene.
		if(Application.loadedLevelName == "Update") {
			MenuManager.Instance.PlayMenuMusic(true);
		}

		if(result.IsSuccess) {
			Debug.Log("Connected!");
		} else {
			Debug.Log("Cnnection failed with code: " + result.code.ToString());
		}
	}



	void OnGCConnection(ISN_Result obj) {
		if(obj.IsSucceeded)	{
			Debug.Log("succes init GC");

			if(Application.loadedLevelName == "Update") {
				MenuManager.Instance.PlayMenuMusic(true);
			}

		} else {
			if(Application.loadedLevelName == "Update") {
				MenuManager.Instance.PlayMenuMusic(true);
			}
		}
	}

	void OnGameCenterUserInfoLoaded(GK_UserInfoLoadResult obj) {
		if(obj.IsSucceeded) {
			Debug.Log("Receiving GC user info :: DispN:" + obj.playerTemplate.DisplayName + " alias:" + obj.playerTemplate.Alias +  " id:" + obj.playerTemplate.Id);
			UpdateManager.Instance.GotUserName = obj.playerTemplate.Alias;
		} else {
			Debug.Log("Failed loading user info in GC");
		}
	}
	
	void OnGCAchievementsLoaded(ISN_Result obj) {
		if(obj.IsFailed) {
			Debug.Log("Failed getting GC achievements :: " + obj.Error.Description);
		} else {
			Debug.Log("Got GC achievements");
		}
	}
	
	void OnGCAchivementReported(GK_AchievementProgressResult obj) {
		if(obj.IsSucceeded) {
			Debug.Log("Got achievement progress report :: " + obj.Achievement.Id + " progress :: " + obj.Achievement.Progress);
		} else {
			Debug.Log("Failed getting achievement progress :: " + obj.Error.Description);
		}
	}

	public void UnlockAchievement(string storeId) {
		GooglePlayManager.Instance.UnlockAchievementById(storeId);
	}
	
	/// <summary>
	/// For example, with the state connected and GoogleID set, the unlock goes to Google Play. With
	/// GoogleID empty, only a warning is logged. With any other state, only an in-game notification
	/// is pushed.
	/// </summary>
	internal void UnlockAchievement(Achievement achievement)
	{
		if(GooglePlayConnection.State == GPConnectionState.STATE_CONNECTED)
		{
			if(!String.IsNullOrEmpty(achievement.GoogleID)) {
				UnlockAchievement(achievement.GoogleID);
			} else {
				Debug.LogWarning("Achievement :: " + achievement.Id + " doesn't have a store ID");
			}
		}
		else
		{
			InGameNotificationsManager.Instance.PushInGameNotification(achievement);
		}
	}
}
