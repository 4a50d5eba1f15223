/*
 * Sends game analytics to GameAnalytics, Facebook and Adjust through one shared instance. The
 * reporting methods check the static AllowAnalytics switch and call GameAnalytics, and several
 * then pass key/value pairs to the private TrackEvent, which forwards them to Facebook. Metadata
 * is a flat string array read in pairs, name then value. Timed events wait in a list by name
 * between BeginTimedEvent and EndTimedEvent, and the end step reports the elapsed seconds as a
 * design event. Each SDK call sits in a try/catch, so a failure only logs a warning.
 */
using System;
using System.Collections.Generic;
using GameAnalyticsSDK;

public class AnalyticsManager
{
    /// <summary>
    /// Holds one pending timed event: its name, a copy of its metadata pairs and its UTC start
    /// time.
    /// </summary>
    private class TimeTrackedEvent
    {
        public string _name;
        public List<string> _data;
        public DateTime _start;

        /// <summary>
        /// Seconds since _start, measured against the current UTC time.
        /// </summary>
        public float Elapsed
        {
            get
            {
                var span = DateTime.UtcNow.ToUniversalTime() - _start;
                return (float)span.TotalSeconds;
            }
        }

        public TimeTrackedEvent(string name, string[] data, DateTime start)
        {
            _name = name;
            _data = new List<string>();
            for (int i = 0; i < data.Length; i++)
                _data.Add(data[i]);
            _start = start;
        }

        public string[] GetData()
        {
            return _data.ToArray();
        }
    }

    /// <summary>
    /// Created eagerly when the class is first used and reached through Instance.
    /// </summary>
    static AnalyticsManager _instance = new AnalyticsManager();

    private bool                _isInit;
    /// <summary>
    /// Holds at most one entry per name, because BeginTimedEvent ignores a name that is already
    /// listed.
    /// </summary>
    private List<TimeTrackedEvent> _TrackedEvents = new List<TimeTrackedEvent>();
    /// <summary>
    /// Static and public, so it can be switched off from anywhere. The reporting methods return
    /// early while it is false.
    /// </summary>
    public static bool AllowAnalytics = true;

    public static AnalyticsManager Instance
    { get { return _instance; } }

    public void TrackErrorEvent(GAErrorSeverity severity, string errCode, string reason)
    {
        if (!AllowAnalytics)
            return;
        try
        {
            // The code and the reason are joined into one message, so code "42" with reason
            // "timeout" gives "ERROR # 42 : timeout".
            string msg = "ERROR # "+errCode+" : "+reason;
            var meta = new Dictionary<string, string>
            {
                { "severity", severity.ToString() },
                { "errorCode", errCode },
                { "reason", reason }
            };

            // The inner catch covers the SDK call and the outer catch covers building the message.
            try { GameAnalytics.NewErrorEvent(severity, msg);} catch (Exception e) { UnityEngine.Debug.LogWarning("GameAnalytics tracking failed : " + e.Message); }
        }
        catch(Exception e)
        {
            UnityEngine.Debug.LogWarning("Failed Tracking Error : " + e.Message);
        }
    }

    public void TrackMonetization(string currency, double amount, string itemType, string itemId, string shop)
    {
        if (!AllowAnalytics)
        {
            UnityEngine.Debug.Log("Tracking disabled");
            return;
        }
        UnityEngine.Debug.Log("Tracking purchase");
        var facebookParam = new Dictionary<string, object>();
        facebookParam["type"] = itemType;
        facebookParam["id"] = itemId;
        facebookParam["shop"] = shop.ToString();
        UnityEngine.Debug.Log ("params ready");

        // GameAnalytics takes the amount as an integer in hundredths, so it is multiplied by 100
        // and floored: 2.5 becomes 250.
        try { UnityEngine.Debug.Log ("Logging monetization event on GA");GameAnalytics.NewBusinessEvent(currency, (int)Math.Floor(amount * 100), itemType, itemId, shop.ToString()); } catch (Exception e) { UnityEngine.Debug.LogWarning("GameAnalytics Monetization tracking failed : "+e.Message); }
        UnityEngine.Debug.Log ("try catch GA done");

        // Here the price string is rounded to two decimals, unlike the floored GameAnalytics
        // amount.
        TrackEvent("InApp", 0f, "currency", currency, "price", ((float)amount).ToString("0.00"), "type", itemType, "id", itemId, "shop", shop.ToString());

        // Facebook gets the purchase here through LogPurchase. TrackEvent skips "InApp" events, so
        // the purchase is not also sent as an app event.
        if (Facebook.Unity.FB.IsInitialized)
        {
            try
            {
                UnityEngine.Debug.Log("Logging monetization event on FB");
                Facebook.Unity.FB.LogPurchase((float)amount, currency, facebookParam);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("FB Monetization tracking failed : " + e.Message);
            }
        }
    }

    public void TrackProgression(ProgressionEventState status, int val, string progNode1, string progNode2 = null, string progNode3 = null)
    {
        if (!AllowAnalytics)
            return;
        GAProgressionStatus progressionStatus;
        // Completed and Failed map directly; every other state is reported as Start.
        if (status == ProgressionEventState.Completed)
        {
            progressionStatus = GAProgressionStatus.Complete;
        }
        else if (status == ProgressionEventState.Failed)
        {
            progressionStatus = GAProgressionStatus.Fail;
        }
        else
        {
            progressionStatus = GAProgressionStatus.Start;
        }
        try
        {
            GameAnalytics.NewProgressionEvent(progressionStatus, progNode1, progNode2, progNode3, val);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("GameAnalytics progression tracking failed : " + e.Message);
        }
        TrackEvent("Progress", 0f, "status", status.ToString(), "value", val.ToString(), "Chapter", progNode1, "Campaign", progNode2, "Dungeon", progNode3);
    }

    public void TrackResource(TransactionType mode, string currency, float amount, string itemType, string itemId)
    {
        // An empty itemId falls back to the item type before anything is sent.
        if (string.IsNullOrEmpty(itemId)) 
        {
            itemId = itemType;
        }
        if (!AllowAnalytics)
            return;
        try
        {
            // A credit counts as a source. Every other mode counts as a sink.
            GAResourceFlowType type = mode == TransactionType.Credit ? GAResourceFlowType.Source : GAResourceFlowType.Sink;
            GameAnalytics.NewResourceEvent(type, currency, amount, itemType, itemId);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("GameAnalytics ressource tracking failed : " + e.Message);
        }
    }

    public void TrackDesign(string eventName, params string[] metaData)
    {
        // "Cheat" and "BannedPlayerSync" are still reported when analytics are disallowed.
        if (!AllowAnalytics && eventName != "Cheat" && eventName != "BannedPlayerSync")
            return;
        try{TrackDesign(eventName, 0f, metaData);}catch(Exception e){UnityEngine.Debug.LogWarning("GameAnalytics design tracking failed : " + e.Message);}
    }

    public void TrackDesign(string eventName, float val, params string[] metaData)
    {
        if (!AllowAnalytics && eventName != "Cheat" && eventName != "BannedPlayerSync")
            return;
        // Accepts at most eight entries, which is four name/value pairs. More than that drops the
        // whole event, including its Facebook part.
        if (metaData.Length > 8)
        {
            UnityEngine.Debug.LogWarning("Event tracking failed, tracking "+eventName+" with more than allowed number of params");
            return;
        }
        var designEvent = eventName+":";
        // Each pair is appended as a name_value segment, and an odd trailing entry is ignored. For
        // example, "Shop" with "item" and "sword" builds "Shop:item_sword:".
        for (int i = 0; i < metaData.Length / 2; i++)
        {
            designEvent += metaData[i * 2] + "_" + metaData[i * 2 + 1] + ":";
        }
        try
        {
            // Removes the trailing colon, which gives "Shop:item_sword", or just the bare event
            // name when there is no metadata.
            designEvent = designEvent.Remove(designEvent.Length - 1);
            GameAnalytics.NewDesignEvent(designEvent, val);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("GameAnalytics design tracking failed : " + e.Message);
        }
        TrackEvent(eventName, val, metaData);
    }

    /// <summary>
    /// Sends the event to Facebook as an app event only. It does not check AllowAnalytics; its
    /// callers do that.
    /// </summary>
    private void TrackEvent(string eventName, float eventValue, params string[] metaData)
    {
        var facebookParams = new Dictionary<string, object>();
        var designEvent = new Dictionary<string, string>();
        for (int i = 0; i < metaData.Length / 2; i++)
        {
            designEvent[metaData[i * 2]] = metaData[i * 2 + 1];
            // Facebook gets "none" in place of a null or empty value.
            facebookParams[metaData[i * 2]] = !string.IsNullOrEmpty(metaData[i * 2 + 1]) ? metaData[i * 2 + 1] : "none";
        }

        try
        {
            if (eventName != "InApp" && Facebook.Unity.FB.IsInitialized)
            {
                Facebook.Unity.FB.LogAppEvent(eventName, eventValue, facebookParams);
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("FB event tracking failed : " + e.Message);
        }
    }

    public void BeginTimedEvent(string eventName, params string[] metaData)
    {
        if (!AllowAnalytics)
            return;
        var designEvent = new Dictionary<string, string>();

        for (int i = 0; i < metaData.Length / 2; i++)
        {
            designEvent[metaData[i * 2]] = metaData[i * 2 + 1];
        }

        TimeTrackedEvent track = new TimeTrackedEvent(eventName, metaData, DateTime.UtcNow.ToUniversalTime());
        // When the name is already being timed, that entry keeps its original start and this
        // request is dropped.
        TimeTrackedEvent inList = _TrackedEvents.Find(O => O._name == eventName);
        if (inList != null)
            return;
        _TrackedEvents.Add(track);
    }

    public void EndTimedEvent(string eventName)
    {
        if (!AllowAnalytics)
            return;
        TimeTrackedEvent track = _TrackedEvents.Find(O => O._name == eventName);
        if (track != null)
        {
            // Reported through TrackDesign as the name plus "_time", with the elapsed seconds as
            // the value. The eight-entry metadata limit therefore applies to the stored data as
            // well.
            TrackDesign(track._name+"_time", track.Elapsed, track.GetData());
            // Removing the entry lets the same name be timed again.
            _TrackedEvents.Remove(track);
        }
    }

    public void TrackUser(string userId)
    {
    }

    public void InitAnalytics()
    {
        // The only effect is setting the flag; repeat calls return at once.
        if (_isInit)
            return;
        _isInit = true;
    }

    public void LogAdjust(string eventName, string currency = null, double amount = -1)
    {
        string eventToken = string.Empty;
        // The event name must map to an Adjust token in BuildConfig. An unknown name logs a
        // warning even when analytics are disallowed.
        if (BuildConfig.AdjustEvents.TryGetValue(eventName, out eventToken))
        {
            if (!AllowAnalytics)
                return;
            UnityEngine.Debug.Log("Announcing signal for adjust of event :: " + eventToken);
            com.adjust.sdk.AdjustEvent adjustEvent = new com.adjust.sdk.AdjustEvent(eventToken);
            try
            {
                // Revenue is attached only when a currency is given; when there is none, amount
                // keeps its default of -1.
                if (!string.IsNullOrEmpty(currency))
                {
                    adjustEvent.setRevenue(amount, currency);
                }
                com.adjust.sdk.Adjust.trackEvent(adjustEvent);
            }
            catch(Exception e)
            {
                UnityEngine.Debug.LogWarning("Adjust tracking failed : " + e.Message);
            }
        }
        else
        {
            UnityEngine.Debug.LogWarning("Adjust Event name not referenced in build config");
        }
    }
}
