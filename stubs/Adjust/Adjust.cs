// Stand-in for the Adjust SDK (com.adjust.sdk): attribution analytics that log each event through Debug.
namespace com.adjust.sdk
{
    public enum AdjustEnvironment { Production }

    public class AdjustConfig
    {
        public string AppToken { get; private set; }
        public AdjustEnvironment Environment { get; private set; }

        public AdjustConfig(string appToken, AdjustEnvironment environment)
        {
            AppToken = appToken;
            Environment = environment;
        }
    }

    public class AdjustEvent
    {
        public string EventToken { get; private set; }
        public double? Revenue { get; private set; }
        public string Currency { get; private set; }

        public AdjustEvent(string eventToken)
        {
            EventToken = eventToken;
        }

        public void setRevenue(double amount, string currency)
        {
            Revenue = amount;
            Currency = currency;
        }
    }

    /// <summary>
    /// Unlike the real SDK, which sends sessions and events to Adjust's servers, start and
    /// trackEvent here only write a Debug log line.
    /// </summary>
    public static class Adjust
    {
        public static void start(AdjustConfig adjustConfig)
        {
            UnityEngine.Debug.Log("[Adjust stand-in] start " + adjustConfig.AppToken + " (" + adjustConfig.Environment + ")");
        }

        public static void trackEvent(AdjustEvent adjustEvent)
        {
            UnityEngine.Debug.Log("[Adjust stand-in] event " + adjustEvent.EventToken
                + (adjustEvent.Revenue.HasValue ? " revenue " + adjustEvent.Revenue + " " + adjustEvent.Currency : string.Empty));
        }
    }
}
