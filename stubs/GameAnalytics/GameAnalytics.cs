// Stand-in for the GameAnalytics SDK (GameAnalyticsSDK): analytics that log each event through Debug.
using GameAnalyticsSDK.Wrapper;

namespace GameAnalyticsSDK
{
    public enum GAErrorSeverity { Info, Warning, Error, Critical }
    public enum GAProgressionStatus { Start, Complete, Fail }
    public enum GAResourceFlowType { Source, Sink }

    public static class GameAnalytics
    {
        /// <summary>
        /// Each event method only forwards to the logging wrapper, so no analytics data is sent.
        /// </summary>
        public static void NewErrorEvent(GAErrorSeverity severity, string message)
        {
            GA_Wrapper.AddErrorEvent(severity, message);
        }

        public static void NewBusinessEvent(string currency, int amount, string itemType, string itemId, string cartType)
        {
            GA_Wrapper.AddBusinessEvent(currency, amount, itemType, itemId, cartType);
        }

        public static void NewBusinessEventGooglePlay(string currency, int amount, string itemType, string itemId, string cartType, string receipt, string signature)
        {
            GA_Wrapper.AddBusinessEventWithReceipt(currency, amount, itemType, itemId, cartType, receipt, "google_play", signature);
        }

        public static void NewProgressionEvent(GAProgressionStatus progressionStatus, string progression01, string progression02, string progression03, int score)
        {
            GA_Wrapper.AddProgressionEventWithScore(progressionStatus, progression01, progression02, progression03, score);
        }

        public static void NewResourceEvent(GAResourceFlowType flowType, string currency, float amount, string itemType, string itemId)
        {
            GA_Wrapper.AddResourceEvent(flowType, currency, amount, itemType, itemId);
        }

        public static void NewDesignEvent(string eventName, float eventValue)
        {
            GA_Wrapper.AddDesignEvent(eventName, eventValue);
        }

        static void SetCustomDimension(int slot, string customDimension)
        {
            // The dimension is only logged; the real SDK attaches custom dimensions to the events
            // that follow.
            UnityEngine.Debug.Log("[GameAnalytics stand-in] custom dimension " + slot + " = " + customDimension);
        }

        public static void SetCustomDimension01(string customDimension) { SetCustomDimension(1, customDimension); }
        public static void SetCustomDimension02(string customDimension) { SetCustomDimension(2, customDimension); }
        public static void SetCustomDimension03(string customDimension) { SetCustomDimension(3, customDimension); }
    }
}
