using UnityEngine;
using System;

// hard coded sever responses
public class UserSession
{
	/// <summary>
	/// Maps the server's camelCase keys onto these fields.
	/// </summary>
	[Newtonsoft.Json.JsonProperty("isNewUser")]
	public bool IsNewUser;

	[Newtonsoft.Json.JsonProperty("sessionToken")]
	public string SessionToken = string.Empty;

	[Newtonsoft.Json.JsonProperty("playerId")]
	public long DataBaseId = -1;
}

public class ConfigRegistry {
	/// <summary>
	/// -1 means no content installed. UninstallAllContent writes it, and IsBootDataRecentEnough
	/// requires 0 or more.
	/// </summary>
	public int InstalledContentVersion = -1;
	public string BackendEndpointURL = string.Empty;
public UserSession Session;

	public string UserId;
	public string Pass;
	public string UserName;

	public string FBAccessToken;
	public string FBUserId;

	public bool IsFTUVersion = false;
	
	// timestamp the last update was performed 
	public DateTime LastUpdate;

	// last time the client checked with the boot ping
	// Only used for apps that get back to the app a lot to limit checks.
	public DateTime LastCheck;

	public DateTime LastTimeSync;

	public string ParseStatus = "normal";
	
	public BootData ServerBootData;
}

public class ErrorServerData{
	public int code;
	public string message;
}

public class ServerErrorResponse{
	public ErrorServerData error;
}

// Wrapper to easily check for error
public class DTSyncResult: SyncResult {
	public int left;
	public string entryId;
}

public class BootData {
	public DateTime time;
	public ConfigData config;
	public VersionData version;
}

public class ConfigData {
	public string ServiceMessage;
	// Client side connection timeout
	public float LoginTimeOut = 10f;
	public float SyncTimeOut = 10f;
	public float InAppValidationTimeOut = 10f;
	public float RequestsValidationTimeOut = 10f;

	/// <summary>
	/// Json.NET fills an already constructed object, so keys missing from the server response keep
	/// these defaults.
	/// </summary>
	public int MaxMinsBeforeCheckTimeOut = 10; // 10 minutes before asking a check
	public int MaxUpdateIntervalHours = 24; // 24 hours before version deprecated
	public int AsyncUpdateFrequencyMinutes = 90; // By default every 90 min we check if enough time has passed since last server update, if so we ping the server to update our data
}
