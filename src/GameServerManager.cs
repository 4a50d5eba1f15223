/*
 * Builds the request payloads for specific server commands and processes their replies, all
 * through GameCommandManager.RunGameCommand. SyncProgression is the central flow. It makes sure
 * progression is in memory and on disk, and first runs a ConvertIds round trip when old ids
 * remain, which restarts the sync afterwards. It then packs progression, ally and inbox data into
 * the Sync parameters. HandleSyncCallback applies the reply to the local registry and progression,
 * and HandleUpdatesIfRequired later reads the boot data stored there to choose content packages.
 * The remaining methods are thin PvP command wrappers.
 */
using UnityEngine;
using System;
using System.Linq;

/// <summary>
/// Game server manager.
/// This class is responsible for issuing specific COMMANDS against the SERVER. 
/// </summary>
public class GameServerManager {
	/// <summary>
	/// The private constructor and the eagerly created _instance make Instance the only object of
	/// this class.
	/// </summary>
	private GameServerManager () { 	}
	private static GameServerManager _instance = new GameServerManager();
	public static GameServerManager Instance { get { return _instance; } }

	/// <summary>
	/// The result reaches SyncProgressCallback through HandleSyncCallback. When old ids must be
	/// converted first, the conversion path restarts the sync with all three flags true and
	/// forceSave false.
	/// </summary>
	public void SyncProgression(bool checkInbox, bool queryAllies, bool syncFriends, CommandResultDelegate SyncProgressCallback, bool forceSave = false) {
		//whether or not we are saving the inbox is handled within the request
		ProgressionSyncParams syncParams = new ProgressionSyncParams ();
		syncParams.platform = Utils.GetCurrentPlateform();
		// The offset is in hours and can be fractional, for example 5.5 for UTC+5:30.
		syncParams.timeZone = (float)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalHours;
		syncParams.syncFriends = syncFriends;
        syncParams.forceSave = forceSave;
		syncParams.loc = LocalizationManager.Instance.LanguageCodeSuffix;
		syncParams.clientVersion = UpdateManager.CLIENT_VERSION;
		if(!string.IsNullOrEmpty(NotificationsHandler.DeviceGCMToken))
			syncParams.notifId = NotificationsHandler.DeviceGCMToken;

        PlayerProgressionModel model;

        // When progression is loaded it is written to disk first, so the copy sent matches the
        // saved one. Otherwise the disk copy, if any, becomes the in-memory progression.
        if (ProgressionManager.Instance.IsLoaded) {
            ProgressionManager.Instance.SaveProgressionToDisk(); // make sure in memory data is saved to disk
            model = ProgressionManager.Instance.PlayerProgression; // stays the same as in memory data got saved to disk
        }
        else
        {
            model = ProgressionManager.Instance.ReadProgressionFromDisk();
            if (model != null)
            {

                ProgressionManager.Instance.OverrideProgression(model);
            }
        }

        if (model != null) {
            // The sync is postponed until ids are converted: this call returns here, and the
            // conversion path calls SyncProgression again.
            if (!model.CompressedData.HasNewIds) {
                InitiateNewIdsConversion(model, SyncProgressCallback);
                return;
            }

            // Current user settings travel inside the compressed data; HandleSyncCallback moves
            // them back out of any progression the server returns.
            model.CompressedData.Settings = UserSettings.Instance.CurrentSettings;

            ServerProgression serverModel = new ServerProgression();

            GlobalGameConfigManager.Instance.LoadContentForSync();
            model.AddFightToken(0);
            serverModel.FromClientData(model);
			syncParams.progress = serverModel;

			AllyRegistration allyReg = GetAllyRegistration(model);
			// Allies are registered only when requested and when the player has both a leader
			// monster and a nickname. The excluded-allies list is sent only together with the
			// registration.
			if (queryAllies && allyReg.leaderMonster != null && !string.IsNullOrEmpty(allyReg.nickname)) {
				syncParams.allyRegistration = allyReg;
				syncParams.excludeAllies = AlliesCacheManager.Instance.GenerateExcludedAlliesList();
			}


			if(checkInbox) {
				syncParams.syncInbox = InboxManager.Instance.GetSyncInboxParam(model.CompressedData.ReceivedInbox, model.CompressedData.Outbox);
			}
		} else {
			// With no local progression at all, the server is asked to send one back, which
			// HandleSyncCallback then installs.
			syncParams.retrieveProgress = true;
		}
        ConfigRegistry registry = UpdateManager.GetLocalRegistry();

		// Falls back to 10 seconds when the boot config is missing.
		float SyncTimeOut = 10f;

        if (registry.ServerBootData != null && registry.ServerBootData.config != null)
			SyncTimeOut = registry.ServerBootData.config.SyncTimeOut;

		GameCommandManager.RunGameCommand<SyncResult>("Sync", syncParams, (object result, RequestResultType status, string error) => {
			HandleSyncCallback(result, status, error, SyncProgressCallback);
		}, false, SyncTimeOut);
	}

    /// <summary>
    /// Collects the old ids. With none to convert, it just marks the model converted and reruns the
    /// sync; otherwise it waits for the server's id map.
    /// </summary>
    private void InitiateNewIdsConversion(PlayerProgressionModel model,CommandResultDelegate syncProgressCallback)
    {
        var oldIds = model.CompressedData.GetOldIdsFromProgression();

        if (oldIds.Count > 0) {
            // Uses RunGameCommand's default 10-second timeout.
            GameCommandManager.RunGameCommand<System.Collections.Generic.List<IdMap>>("ConvertIds", oldIds, (object result, RequestResultType status, string error) => {
                HandleConvertIdsCallBack(model, result, status, error, syncProgressCallback);
            });
        } else {
            model.CompressedData.HasNewIds = true;
            ProgressionManager.Instance.OverrideProgression(model);
            SyncProgression(true, true, true, syncProgressCallback);
        }
        return;
    }

    /// <summary>
    /// On success the returned id map is applied and the model is marked converted before
    /// re-syncing. On failure the original callback receives a null result with the error, and no
    /// sync is attempted.
    /// </summary>
    private void HandleConvertIdsCallBack(PlayerProgressionModel model, object result, RequestResultType status, string error, CommandResultDelegate callback) {
		if (status == RequestResultType.Success) {
			System.Collections.Generic.List<IdMap> ids = result as System.Collections.Generic.List<IdMap>;
			model.CompressedData.UpdateIds(ids);
			model.CompressedData.HasNewIds = true;
            ProgressionManager.Instance.OverrideProgression(model);
            SyncProgression(true, true, true, callback);
		} else {
			callback (null, status, error);
		}
	}

	/// <summary>
	/// The order of steps matters. Boot data is stored first so HandleUpdatesIfRequired can see it.
	/// Progression is replaced before the ally code, friends and inbox are applied to it.
	/// Everything is saved to disk once, before either notifying the caller or showing the rollback
	/// popup.
	/// </summary>
	private void HandleSyncCallback(object response, RequestResultType status, string error, CommandResultDelegate callback) {
		SyncResult syncResult = response as SyncResult;

		if (status != RequestResultType.Success)
			callback (null, status, error);
		else if (syncResult == null) {
			callback (null, RequestResultType.Error, "Missing sync result");
		} else {
			bool forcedrollback = false;
			//sync the update
			ConfigRegistry registry = UpdateManager.GetLocalRegistry ();
			// Overwritten with whatever update the reply carries, even null; with null,
			// HandleUpdatesIfRequired later reports an invalid server response.
			registry.ServerBootData = syncResult.update;
			UpdateManager.SaveLocalRegistry ();


			// process sync local
			if(syncResult.progress != null) {
				// A returned progress replaces the local progression. If it carries no compressed
				// data, a default progression named "Anonymous" is created instead.
				AnalyticsManager.Instance.TrackErrorEvent(GameAnalyticsSDK.GAErrorSeverity.Warning, "66",registry.Session.DataBaseId + " : is retreiving progression");
				PlayerProgressionModel model = syncResult.progress.ToClientData ();
				if (model.CompressedData == null) {
					AnalyticsManager.Instance.TrackErrorEvent(GameAnalyticsSDK.GAErrorSeverity.Warning, "701",registry.Session.DataBaseId + " : created new fresh progress");
					model = ProgressionManager.Instance.CreateDefaultProgression("Anonymous");
				}
				//sync the settings
				if (model.CompressedData.Settings != null) {
					UserSettings.Instance.OverrideSettings (model.CompressedData.Settings);
					// Settings are applied to UserSettings and then cleared from the model;
					// SyncProgression fills them in again on the next sync.
					model.CompressedData.Settings = null;
				}

					
				ProgressionManager.Instance.OverrideProgression (model);
				// Marks that local data was replaced, which later shows the rollback popup instead
				// of calling back.
				forcedrollback = true;
            }

			// sync AllyCode
			if(ProgressionManager.Instance.IsLoaded && !string.IsNullOrEmpty(syncResult.userAllyCode) && syncResult.userAllyCode != ProgressionManager.Instance.PlayerProgression.AllyCode)
			{
				ProgressionManager.Instance.PlayerProgression.AllyCode = syncResult.userAllyCode;
			}
			// sync friends
			if(ProgressionManager.Instance.IsLoaded && syncResult.syncedFriends != null)
			{
				ProgressionManager.Instance.PlayerData.SyncFriends(syncResult.syncedFriends);
			}

			//whenever there is an active syncResult, we know that the server has been hit and version
			//is fresher on the server than client
			ProgressionManager.Instance.IncrementVersion();


			if (syncResult.syncInboxResult != null) {
				InboxManager.Instance.UpdateSyncInbox(syncResult.syncInboxResult);
			}
			// The ally cache is refreshed only with a non-empty list and once the tutorial is
			// complete.
			if(syncResult.allyList != null && syncResult.allyList.Count > 0 && TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
			{
				AlliesCacheManager.Instance.Refresh(syncResult.allyList);
			}
			ProgressionManager.Instance.SaveProgressionToDisk ();
			// When progression was replaced outside the Update scene, the caller's callback is not
			// invoked, and closing the popup sends the player to the update scene. Inside the
			// Update scene the callback runs as usual.
			if (forcedrollback && Application.loadedLevelName != "Update") {
				var popup = PopUpManager.Instance.ShowMessage ("error_nonvalid_vref_title",
					"error_nonvalid_vref_body",
					"ok_button"
				);
				popup.PopUpClosed += OnRollBackPopUpClosed;
			} else {
				callback (response, status, error);
			}
		}
	}

	private void OnRollBackPopUpClosed(object sender)
	{
		UpdateManager.Instance.GotoUpdateScene();
	}



	/// <summary>
	/// The first monster of team -1 becomes the leader; nickname and level come straight from the
	/// model.
	/// </summary>
	public static AllyRegistration GetAllyRegistration(PlayerProgressionModel model) {
		AllyRegistration allyReg = new AllyRegistration ();
		allyReg.nickname = model.nickName;
		allyReg.level = model.XpLevel;
        allyReg.leaderMonster = model.CompressedData.GetMonsterById(model.CompressedData.GetTeam(-1).Monsters[0]);
		return allyReg;
	}

	/// <summary>
	/// Determines if there are updates, and if so downloads those updates from the server.
	/// </summary>
	public void HandleUpdatesIfRequired(UpdateManager.UpdatesRecievedDelegate successCallback, UpdateManager.UpdatesFailedDelegate failedCallback) {
		// Exactly one callback runs. Missing boot data, version or config sends "3:Invalid server
		// response." with false, and a deprecated client sends "4:Client is obsolete." with true.
		// Otherwise successCallback receives true, a possibly empty list of package paths relative
		// to the CDN root, and that root.
		ConfigRegistry registry = UpdateManager.GetLocalRegistry ();
        BootData data = registry.ServerBootData;

        if (data != null && data.version != null && data.config != null) {
			// Sync and check times are stamped on the registry object; this method does not save
			// the registry itself.
			registry.LastTimeSync = DateTime.UtcNow;
			UpdateManager.Instance.PersistentCDNUrl = data.version.ContentCDNRoot;
			registry.LastCheck = DateTime.UtcNow;

			if(!Utils.IsClientVersionDeprecated(UpdateManager.CLIENT_VERSION, data.version.MinClientVersion))
            {
                var resourceNamesToDownload = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>>();
                
				string platform = UpdateManager.Instance.PlatformString;
				bool need_full_install = UpdateManager.Instance.needFullInstall();


                // Incremental example: installed 5, server 8, ForceFullInstallUnderVersion 3 and
                // no FTU install queues Update6, Update7 and Update8 in order. With installed 2 or
                // -1 instead, a single package for version 8 is queued: Snapshot when a full
                // install is needed, otherwise FTU, which also sets IsFTUVersion.
                if (registry.InstalledContentVersion != data.version.ContentVersion)
                {

					//the version installed is older than the minimum build for which the actual version
					//is an incremental update.
                    if (registry.InstalledContentVersion == -1 || registry.InstalledContentVersion < data.version.ForceFullInstallUnderVersion)
                    {
						resourceNamesToDownload.Add(new System.Collections.Generic.KeyValuePair<int, string>(data.version.ContentVersion, string.Format(need_full_install ? "/Snapshot{0}_{1}.jnk" : "/FTU{0}_{1}.jnk", data.version.ContentVersion, platform)));
						if(!need_full_install)
							registry.IsFTUVersion = true;

                    }
					else if (registry.InstalledContentVersion < data.version.ContentVersion)
                    {

						// An FTU install first gets the Secondary package of its installed
						// version, queued ahead of the incremental updates.
						if(registry.IsFTUVersion)
							resourceNamesToDownload.Add(new System.Collections.Generic.KeyValuePair<int, string>(registry.InstalledContentVersion, string.Format("/Secondary{0}_{1}.jnk", registry.InstalledContentVersion, platform)));
							
						for (int computedVer = registry.InstalledContentVersion + 1; computedVer <= data.version.ContentVersion; computedVer++)
                        {
                            resourceNamesToDownload.Add(new System.Collections.Generic.KeyValuePair<int, string>(computedVer , string.Format("/Update{0}_{1}.jnk", computedVer, platform)));
                        }
                    }
					//going backwards
					else if (ProgressionManager.Instance.IsLoaded && ProgressionManager.Instance.PlayerData.LogsEnabled && registry.InstalledContentVersion > data.version.ContentVersion) {
						// A downgrade happens only when progression is loaded and logs are enabled
						// for the player: all content is uninstalled and a snapshot of the server
						// version is queued. In any other case a newer local version yields an
						// empty list.
						UpdateManager.UninstallAllContent(false);
						resourceNamesToDownload.Add (new System.Collections.Generic.KeyValuePair<int, string>(data.version.ContentVersion, string.Format ("/Snapshot{0}_{1}.jnk", data.version.ContentVersion, platform)));
					}
                }
				else if(need_full_install && registry.IsFTUVersion)
				{
					// Versions already match, but an FTU install that now needs a full install
					// still gets its Secondary package.
					resourceNamesToDownload.Add(new System.Collections.Generic.KeyValuePair<int, string>(registry.InstalledContentVersion, string.Format("/Secondary{0}_{1}.jnk", registry.InstalledContentVersion, platform)));

				}

				// The key of each pair is the content version its package belongs to.
				successCallback (true, resourceNamesToDownload, data.version.ContentCDNRoot);
			} else {
				 failedCallback ("4:Client is obsolete.",true);
			}
		}
		else {
			failedCallback ("3:Invalid server response.",false);
		}
	}


	/// <summary>
	/// The team data stays null when the player has no PvP team; otherwise it is built from
	/// GetPvPTeam and its strength is computed before sending.
	/// </summary>
	public void SyncPvp(CommandResultDelegate callback) {
        TeamData data = null;
        if (ProgressionManager.Instance.PlayerData.PvPTeam != null)
        {
            data = new TeamData();
            data.Composition = ProgressionManager.Instance.GetPvPTeam();
            data.ComputeTeamStrength();
        }

		PvpSyncParams param = new PvpSyncParams () {
			Data = data,
			Level = ProgressionManager.Instance.PlayerProgression.XpLevel,
			Nickname = ProgressionManager.Instance.PlayerProgression.nickName
		};
		GameCommandManager.RunGameCommand<PvpBoard>("SyncPvp", param, callback, false,10.0f);
	}

	private void PvpSyncCallback(object response, RequestResultType status, string error) {
		Debug.Log ("SyncPvp response :: " + status);
	}

	/// <summary>
	/// Sends the command with a 10-second timeout and passes the caller's callback straight
	/// through; the payload type is fixed by the generic argument.
	/// </summary>
	public void GetPvpHistoric (CommandResultDelegate callback)	{
		GameCommandManager.RunGameCommand<System.Collections.Generic.List<PvpHistoric>> ("PvpHistoric", null, callback, false,10.0f);
	}

	/// <summary>
	/// The fight id is the whole command parameter.
	/// </summary>
	public void GetFightData (long fightID, CommandResultDelegate callback)	{
		GameCommandManager.RunGameCommand<FightEntity> ("GetFightData", fightID, callback, false,10.0f);
	}

	public void Matchmake(CommandResultDelegate callback) {
		GameCommandManager.RunGameCommand<System.Collections.Generic.List<PvpFighter>>("Matchmake",null, callback, false,10.0f);
	}

	private void MatchmakeDataCallback(object response, RequestResultType status, string error) {
		Debug.Log ("Matchmake response :: " + status);
	}

	public void RegisterAttack(AttackData data, CommandResultDelegate callback) {
		GameCommandManager.RunGameCommand<System.Collections.Generic.List<FightToValidate>> ("RegisterAttack", data, callback, false,10.0f);
	}

	/// <summary>
	/// The validation results list is the parameter, and the reply is typed as the resulting
	/// FightEntity.
	/// </summary>
	public void ResolveFight(System.Collections.Generic.List<FightValidationResult> fightResults,CommandResultDelegate callback)	{
		GameCommandManager.RunGameCommand<FightEntity> ("ResolveFight", fightResults, callback, false,10.0f);
	}
}
