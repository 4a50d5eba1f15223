// Stand-in for the GameAnalytics SDK (GameAnalyticsSDK.Wrapper): the native wrapper; each event is logged through Debug.
namespace GameAnalyticsSDK.Wrapper
{
    public static class GA_Wrapper
    {
        static void Log(string text)
        {
            // Every event ends up only as a Debug log line; unlike the real wrapper, nothing goes
            // to the native SDK or the servers.
            UnityEngine.Debug.Log("[GameAnalytics stand-in] " + text);
        }

        public static void AddBusinessEvent(string currency, int amount, string itemType, string itemId, string cartType)
        {
            Log("business " + currency + " " + amount + " " + itemType + " " + itemId + " " + cartType);
        }

        public static void AddBusinessEventWithReceipt(string currency, int amount, string itemType, string itemId, string cartType, string receipt, string store, string signature)
        {
            // The signature argument is ignored in this stub.
            Log("business " + currency + " " + amount + " " + itemType + " " + itemId + " " + cartType + " store=" + store + " receipt=" + receipt);
        }

        public static void AddResourceEvent(GAResourceFlowType flowType, string currency, float amount, string itemType, string itemId)
        {
            Log("resource " + flowType + " " + currency + " " + amount + " " + itemType + " " + itemId);
        }

        public static void AddProgressionEvent(GAProgressionStatus progressionStatus, string progression01, string progression02, string progression03)
        {
            Log("progression " + progressionStatus + " " + progression01 + " " + progression02 + " " + progression03);
        }

        public static void AddProgressionEventWithScore(GAProgressionStatus progressionStatus, string progression01, string progression02, string progression03, int score)
        {
            Log("progression " + progressionStatus + " " + progression01 + " " + progression02 + " " + progression03 + " score=" + score);
        }

        public static void AddDesignEvent(string eventName)
        {
            Log("design " + eventName);
        }

        public static void AddDesignEvent(string eventName, float value)
        {
            Log("design " + eventName + " " + value);
        }

        public static void AddErrorEvent(GAErrorSeverity severity, string message)
        {
            Log("error " + severity + " " + message);
        }
    }
}
