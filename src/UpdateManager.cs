/*
 * Runs the update check against the game server and the fallbacks for when that check fails.
 * CheckUpdates stores a success and a failure callback, stamps the cached registry and starts a
 * progression sync. Its result either goes to GameServerManager or falls back to cached boot data
 * when the sync fails. CheckUpdateInGame wraps this with a loading popup and handlers that show
 * update, connection or time-cheat popups, and it calls an optional finished callback once. The
 * registry behind all of this is read lazily from Registry.json into a static cache, which several
 * methods replace, save or clear.
 */
using UnityEngine;
using DG.Tweening;

using System.IO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

public class UpdateManager {
	public static bool AllowShowDebugConsole = false;
	public static DateTime serverTime;
	public string PersistentCDNUrl;
	public List<KeyValuePair<int, string>> PersistentPackToInstall;

	public delegate void UpdatesRecievedDelegate(bool success, List<KeyValuePair<int, string>> packsToInstall, string CDNUrl);
	public delegate void UpdatesFailedDelegate(string reason, bool needClientUpdate);

	public static string CLIENT_VERSION = string.Empty;

	/// <summary>
	/// The private constructor runs once, through the static field initializer, and reads the
	/// client version from the version text resource.
	/// </summary>
	UpdateManager() {
		AllowShowDebugConsole = false;
		TextAsset resource = (TextAsset)Resources.Load("version", typeof(TextAsset));
		CLIENT_VERSION = resource.text;
	}

	private static UpdateManager 				_instance = new UpdateManager();
	private UpdatesRecievedDelegate 			_successCallback;
	private UpdatesFailedDelegate 				_failedCallback;
	private static ConfigRegistry 				_registryData = null;

	private string								_appstoreUrl;
	private string								_gotUserName;

	private Utils.CallbackHandler				_finishedInGameCallback;

	/// <summary>
	/// Clears the cached registry, so the next read comes from disk. It leaves GotUserName and the
	/// in-game finished callback unchanged.
	/// </summary>
	public void ResetForReboot(){
		PersistentCDNUrl = null;
		PersistentPackToInstall = null;
		_registryData = null;
		_successCallback = null;
		_failedCallback = null;
		_appstoreUrl = null;
	}

	public static UpdateManager Instance
	{
		get { return _instance; }
	}

	public string GotUserName
	{
		get { return _gotUserName; }
		set { _gotUserName = value; }
	}
	
	public string PlatformString {
		get {
			// Every platform other than Android and iPhone, including the editor, reports Desktop.
			switch (Application.platform) {
				case RuntimePlatform.Android:
					return "Android";
				case RuntimePlatform.IPhonePlayer:
					return "iOs";
				default:
					return "Desktop";
			}
		}
	}

	#region InGame check
	/// <summary>
	/// Storing the finished callback first means a later call replaces any callback still pending.
	/// </summary>
	public void CheckUpdateInGame(bool checkInterval = false, bool forceSave = false, Utils.CallbackHandler finishedCallback = null) {
		_finishedInGameCallback = finishedCallback;

		if (checkInterval) {
			ConfigRegistry reg = GetLocalRegistry();
			// Example: a LastCheck 30 minutes old with AsyncUpdateFrequencyMinutes at 90 skips the
			// server and only runs the finished callback. This branch needs ServerBootData and its
			// config to be set.
			TimeSpan span = new TimeSpan(DateTime.UtcNow.Ticks - reg.LastCheck.Ticks);
			if (span.TotalMinutes < reg.ServerBootData.config.AsyncUpdateFrequencyMinutes) {
				CallThenDeleteFinishedInGameCallback();
				return;
			}
		}
		
		LoadingPopUp loadPopUp = (LoadingPopUp) PopUpManager.Instance.PushPopup("LoadingPopUp");
		loadPopUp.Configure("check_update_connection_info");

		CheckUpdates(SuccessInGameCallBack, FailedInGameCallBack, forceSave);
	}

	/// <summary>
	/// Clearing the callback after the call makes sure it runs at most once per check.
	/// </summary>
	void CallThenDeleteFinishedInGameCallback() {
		if (_finishedInGameCallback != null) {
			_finishedInGameCallback(this);
			_finishedInGameCallback = null;
		}
	}

	public void SuccessInGameCallBack(bool success, List<KeyValuePair<int, string>> packToInstall, string CDNUrl) {
		PopUpManager.Instance.CloseTopPopup();

		bool earlyAvailableTutorialPass = TutorialManager.Instance.StateIsHigherThan(TutorialStep.WaitForEnoughMonsters);
		// The update prompt may appear past the WaitForEnoughMonsters step, or at that step when
		// the FTUE popup substate is not active.
		bool earlyAvailableSubtutorialPass = TutorialManager.Instance.StateIs(TutorialStep.WaitForEnoughMonsters) && !TutorialManager.Instance.SubStateIs(TutorialSubState.FTUEPopUp);

		if (earlyAvailableTutorialPass || earlyAvailableSubtutorialPass) {
			if(packToInstall != null && packToInstall.Count > 0) {
				UpdateScript.CheckUpdateOnLoad = false;
				PersistentPackToInstall = packToInstall;
				MessagePopUp validate = PopUpManager.Instance.ShowMessage(
					"update_found_popup_title",
					"update_found_popup_body",
					"update_button");
				// Without recent boot data the popup has no closing cross, so accepting the update
				// is the only way out.
				if (IsBootDataRecentEnough()) {
					validate.AddClosingCross();
				}
				validate.PopUpValidated += (x) => { GotoUpdateScene(); };
				// This return leaves the finished callback set and not called.
				return;
			}
		}

		// no updates
		CallThenDeleteFinishedInGameCallback();
	}

	public void GotoUpdateScene(object sender) {
		GotoUpdateScene();
	}

	public void GotoUpdateScene() {
		if (ProgressionManager.Instance.IsLoaded) {
			// Save current progression before going to update scene
			ProgressionManager.Instance.SaveProgressionToDisk();
		}
		// Clean up the maze to prevent cross references when loading update scene
		MazeScript maze = UIComponentManager.Instance.MazeScript;
		if (maze != null) {
			maze.CleanUpMaze();
		}
		// take us there!
		Application.LoadLevel("Update");
	}

	public void FailedInGameCallBack(string reason, bool needClientUpdate) {
		PopUpManager.Instance.CloseTopPopup();
		
		if (needClientUpdate) {
			// we need a new client
			ShowClientUpdatePopUp();
		} else {
			if (IsClientTimeTrusted()) {
				var short_message = PopUpManager.Instance.ShowMessage("need_connection_title", "need_connection_body", "retry_button");
				short_message.PopUpClosed += HandlePopUpClosed;
			} else {
				TimeCheatPopUp cheatPopUp = (TimeCheatPopUp)PopUpManager.Instance.PushPopup("TimeCheatErrorPopUp");
				cheatPopUp.SetRefTime(serverTime);
				cheatPopUp.PopUpClosed += HandlePopUpClosed;
			}
		}

		// The finished callback runs right after the popup is shown, not when it is closed.
		CallThenDeleteFinishedInGameCallback();
	}

	void HandlePopUpClosed (object sender) {
		// Closing either popup restarts a full check with no interval test and no finished
		// callback.
		CheckUpdateInGame();
	}
	#endregion
	
	#region Local registry management
	static public bool HasLocalRegistry() {
		// Reads the file on every call and does not fill the cache.
		ConfigRegistry data = FileManager.Instance.GetJSONObject<ConfigRegistry>("Registry.json", false, true);
		return data != null;
	}

#region Get/Save/Update/Reset Registry
	/// <summary>
	/// Never returns null: when the file is missing or unreadable, a default registry is cached,
	/// with InstalledContentVersion -1.
	/// </summary>
	static public ConfigRegistry GetLocalRegistry() {
		if (_registryData == null) {
			_registryData = FileManager.Instance.GetJSONObject<ConfigRegistry>("Registry.json", false, true);
		}
		
		if (_registryData == null) {
			Debug.Log("Creating new registry");
			_registryData = new ConfigRegistry();
		}
		
		return _registryData;
	}

	static public void ResetRegistry() {
		_registryData = new ConfigRegistry();
		SaveLocalRegistry();
	}
	
	static public void SaveLocalRegistry() {
		if (_registryData != null) {
			// ConfigRegistry file is always saved in cleartext
			FileManager.Instance.SaveJSONObject("Registry.json", _registryData, false);
		}
	}

	/// <summary>
	/// The given object becomes the cache, so later changes to it are seen by every reader until it
	/// is saved again.
	/// </summary>
	static public void UpdateLocalRegistry(ConfigRegistry newData) {
		// directly update the memory object without reloading it from disk
		_registryData = newData;
		FileManager.Instance.SaveJSONObject("Registry.json", _registryData, false);
	}
#endregion

	public void ResetVariables() {
		_registryData = null;
	}

	/** Returns the version of the local content data
	 */
	public int CurrentContentVersion {
		get{
			ConfigRegistry reg = GetLocalRegistry();
			return reg.InstalledContentVersion; 
		}
	}

#endregion

	#region Server Sync
	public void CheckUpdates(UpdatesRecievedDelegate callback, UpdatesFailedDelegate failedCallback, bool forceSave = false) {
		_successCallback = callback;
		_failedCallback = failedCallback;

		_registryData = GetLocalRegistry();

		// Only the cached object is stamped here; it reaches disk on the next SaveLocalRegistry or
		// UpdateLocalRegistry.
		_registryData.LastCheck = DateTime.UtcNow;

		GameServerManager.Instance.SyncProgression(true, true, true, SyncProgressCallback_NewBackend, forceSave);
	}

	void SyncProgressCallback_NewBackend(object response, RequestResultType status, string error)
	{
		if(status == RequestResultType.Success)
		{
			GameServerManager.Instance.HandleUpdatesIfRequired(_successCallback, _failedCallback);
		}
		else
		{
			// there is no internet connection, but if the client has a recent enough bootdata, notify that there is no new updates!
			if(IsBootDataRecentEnough(GetLocalRegistry()) && IsClientTimeTrusted())
			{
				// no new updates
				if (IsClientTimeTrusted()) {
					// A false success with no packs tells the caller there is nothing to install.
					_successCallback(false, null, null);
				} else {
					_failedCallback("14: Client time is compromised.", false);
				}
			}
			else
			{
				_failedCallback("1:No internet connection.", false);
			}

		}
	}

	public static bool IsClientTimeTrusted() {
		PlayerProgressionModel data = null;

		if (ProgressionManager.Instance.IsLoaded) {
			data = ProgressionManager.Instance.PlayerProgression;
		} else {
			// When progression is not loaded, this reads it from disk and installs it as the
			// current progression, as a side effect.
			data = ProgressionManager.Instance.ReadProgressionFromDisk();
			if (data != null) {
				ProgressionManager.Instance.OverrideProgression(data);
			}
		}

		// With no progression at all, client time counts as trusted.
		return data == null || !ProgressionManager.Instance.PlayerProgression.InvalidClientTime;
	}
	#endregion

	#region Update/Install packs
	private static bool IsBootDataRecentEnough(ConfigRegistry reg) {
		// The FTU flag is read from the static cache, not from the registry passed in.
		if (_registryData == null || _registryData.IsFTUVersion) {
			return false;
		}

		if (reg == null) {
			return false;
		}
		
		// Example: a LastUpdate 30 hours old with MaxUpdateIntervalHours at 24 gives false.
		TimeSpan span = new TimeSpan(DateTime.UtcNow.Ticks - reg.LastUpdate.Ticks);
			
		return reg.ServerBootData != null
			&& reg.ServerBootData.config != null
			&& reg.ServerBootData.version != null
			&& reg.InstalledContentVersion >= 0
			&& span.TotalHours < reg.ServerBootData.config.MaxUpdateIntervalHours;
	}

	public bool needFullInstall()
	{
		// With no save file, no full install is needed. Otherwise a tutorial at Bonus or beyond,
		// or a save that can't be read, requires one.
		string savePath = Application.persistentDataPath + "/GameSave.wtf";
		if (!File.Exists(savePath)) {
			return false;
		}
		else
		{
			if(ProgressionManager.Instance.IsLoaded) {
				return ProgressionManager.Instance.PlayerData.CurrentTutorialStep >= TutorialStep.Bonus;
			} else {
				PlayerProgressionModel data = ProgressionManager.Instance.ReadProgressionFromDisk();
				return data == null || data.CompressedData.CurrentTutorialStep >= TutorialStep.Bonus;
			}
		}
	}

	public static bool IsBootDataRecentEnough() {
		return IsBootDataRecentEnough(GetLocalRegistry());
	}

	void BootDataFailedCallback(object param) {
		string reason = param as string ?? "unkown error";
		ConfigRegistry reg = GetLocalRegistry();
		if (reg.ServerBootData != null) {
			// The order matters: an obsolete client fails with needClientUpdate true before recent
			// boot data could report success.
			if (reg != null && Utils.IsClientVersionDeprecated(CLIENT_VERSION, reg.ServerBootData.version.MinClientVersion)) {
				// Client version is too old
				_appstoreUrl = reg.ServerBootData.version.UpdatePath;
				_failedCallback("4:Client is obsolete.", true);
				return;
			} else if (IsBootDataRecentEnough(reg) && IsClientTimeTrusted()) {
				// Client is still OK
				_successCallback(false, null, null);
				return;
			}
		}

		// error given to the user
		_failedCallback("2: Server Error : " + reason, false);
	}
	#endregion

	public void IdentifyTimeCheat(bool callCallBack = true) {
		if (ProgressionManager.Instance.IsLoaded) {
			// The flag is saved to disk, so IsClientTimeTrusted returns false from now on.
			ProgressionManager.Instance.PlayerProgression.InvalidClientTime = true;
			ProgressionManager.Instance.SaveProgressionToDisk(false);
		}
		
		AnalyticsManager.Instance.TrackDesign("TimeCheatDetected");

		if (callCallBack && _failedCallback != null) {
			_failedCallback("14: Client time is compromised", false);
		}
	}

	#region Cleanup utilities
	static public void UninstallAllContent(bool deleteSave = false)
	{
		string contentPath = Application.persistentDataPath + "/Content";
		if (Directory.Exists(contentPath))
		{
			// Deletes the folder and everything under it.
			Directory.Delete(contentPath, true);
		}

		if (deleteSave)
		{
			File.Delete(Application.persistentDataPath + "/GameSave.wtf");
			File.Delete(Application.persistentDataPath + "/GameSave_old.wtf");
		}

		string updatePath = Application.persistentDataPath + "/Update";
		if (Directory.Exists(updatePath))
		{
			Directory.Delete(updatePath, true);
		}

		string tmpPath = Application.persistentDataPath + "/tmp";
		if (Directory.Exists(tmpPath))
		{
			Directory.Delete(tmpPath, true);
		}

		ConfigRegistry reg = GetLocalRegistry();
		// Resetting the version and saving makes IsBootDataRecentEnough false until new content is
		// recorded.
		reg.InstalledContentVersion = -1;

		UpdateLocalRegistry(reg);
	}
	#endregion

	#region Client update popup
	public void OpenAppStore() {
		if(_appstoreUrl == null){
			// This fallback needs boot data with version information in the registry.
			_appstoreUrl = GetLocalRegistry().ServerBootData.version.UpdatePath;
		}
		Application.OpenURL(_appstoreUrl);
	}
	
	public void ShowClientUpdatePopUp() {
		ConfigRegistry reg = GetLocalRegistry();
		AnalyticsManager.Instance.TrackDesign("AskForUpdateBinary", "UpdateFrom", CLIENT_VERSION.ToString(), "UpdateToMin", reg.ServerBootData.version.MinClientVersion.ToString());
		MessagePopUp updateV = PopUpManager.Instance.ShowMessage("need_client_update_title", "need_client_update_body", "need_client_update_button");
		// Each press of the validate button runs HandleOpenAppStore and reports the acceptance.
		updateV.ValidateButtonCloses = false;
		updateV.PopUpValidated += HandleOpenAppStore;
	}

	void HandleOpenAppStore (object sender) {
		ConfigRegistry reg = GetLocalRegistry();
		AnalyticsManager.Instance.TrackDesign("AcceptUpdateBinary", "UpdateFrom", CLIENT_VERSION.ToString(), "UpdateToMin", reg.ServerBootData.version.MinClientVersion.ToString());
		Instance.OpenAppStore();
	}
	#endregion

	#region Dungeon Outputs
	public void EndDungeonReturnEvents(float delay, Utils.CallbackHandler syncCompleteEvent, bool forceSync = false, bool forceSave = false) {
		bool forceSync_tmp = forceSync;
		bool forceSave_tmp = forceSave;
		Utils.CallbackHandler syncCompleteEvent_tmp = syncCompleteEvent;

		// After the delay, DOTween runs the check. forceSync is inverted into checkInterval, so a
		// forced sync skips the interval test.
		DOVirtual.DelayedCall(delay, () => {
			DungeonsReturnEventsDelayed(!forceSync_tmp, forceSave_tmp, syncCompleteEvent_tmp);
		});
	}

	private void DungeonsReturnEventsDelayed(bool doCheck, bool forceSave, Utils.CallbackHandler callBack) {
		CheckUpdateInGame(doCheck, forceSave, callBack);
		ProgressionManager.Instance.SyncCommunications();
	}
	#endregion

	public void ClearRootPathFiles() {

		// Directory.GetFiles lists only top-level files, so folders such as Content and Update are
		// kept.
		string[] filesInRootPath = Directory.GetFiles(Application.persistentDataPath);
		
		foreach (string file in filesInRootPath) {
			File.Delete(file);
		}
	}
    /// <summary>
    /// Matches the sender signature used by popup events and goes straight to the update scene.
    /// </summary>
    public void CallUpdateAfterTimeCheat(object sender) {
		GotoUpdateScene();
	}
}
