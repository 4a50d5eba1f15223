// Stand-in for Stan's Assets Android Native (Google Play services): a device without them, where connecting fails.
using System;
using UnityEngine;

/// <summary>
/// Only log lines stand in for Google Play here: achievements are not unlocked or shown and push is
/// not registered, as the plugin would do, and Connect always ends in STATE_DISCONNECTED.
/// </summary>
public class GooglePlayerTemplate
{
    public string name { get; private set; }
}

public class GooglePlayConnectionResult
{
    public enum CommonStatusCodes { SUCCESS = 0, SERVICE_MISSING = 1 }

    public CommonStatusCodes code { get; private set; }

    public bool IsSuccess { get { return code == CommonStatusCodes.SUCCESS; } }

    public GooglePlayConnectionResult(CommonStatusCodes code)
    {
        this.code = code;
    }
}

public class GooglePlayConnection : SA_Singleton<GooglePlayConnection>
{
    public static event Action<GooglePlayConnectionResult> ActionConnectionResultReceived = delegate { };
    public static event Action<GPConnectionState> ActionConnectionStateChanged = delegate { };
    public static event Action ActionPlayerConnected = delegate { };

    public static GPConnectionState State { get; private set; } = GPConnectionState.STATE_UNCONFIGURED;

    // The attempt fails on the next frame: there are no Google Play services here. Nobody ever connects.
    public void Connect()
    {
        SetState(GPConnectionState.STATE_CONNECTING);
        Engine.Post(() =>
        {
            SetState(GPConnectionState.STATE_DISCONNECTED);
            ActionConnectionResultReceived(new GooglePlayConnectionResult(GooglePlayConnectionResult.CommonStatusCodes.SERVICE_MISSING));
        });
    }

    static void SetState(GPConnectionState state)
    {
        State = state;
        ActionConnectionStateChanged(state);
    }
}

public class GooglePlayManager : SA_Singleton<GooglePlayManager>
{
    // Nobody is connected, so there is no player.
    public GooglePlayerTemplate player { get { return null; } }

    public void UnlockAchievementById(string achievementId)
    {
        UnityEngine.Debug.Log("[Google Play stand-in] not connected: achievement " + achievementId + " not unlocked");
    }

    public void ShowAchievementsUI()
    {
        UnityEngine.Debug.Log("[Google Play stand-in] not connected: no achievements UI");
    }
}

public class GoogleCloudMessageService : SA_Singleton<GoogleCloudMessageService>
{
    public void Init()
    {
        UnityEngine.Debug.Log("[Google Cloud Messaging stand-in] no push service on this device");
    }
}
