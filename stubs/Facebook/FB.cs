// Stand-in for the Facebook SDK (Facebook.Unity): a sign-in service where nobody is ever logged in.
using System;
using System.Collections.Generic;

namespace Facebook.Unity
{
    public delegate void InitDelegate();
    public delegate void HideUnityDelegate(bool isUnityShown);
    public delegate void FacebookDelegate<T>(T result) where T : IResult;

    public enum HttpMethod { GET }

    public static class FB
    {
        public static bool IsInitialized { get; private set; }
        /// <summary>
        /// No one is ever logged in with this stub, so this is fixed at false, whereas the real SDK
        /// reports the login state.
        /// </summary>
        public static bool IsLoggedIn { get { return false; } }

        // Initialisation always succeeds, at once.
        public static void Init(InitDelegate onInitComplete = null, HideUnityDelegate onHideUnity = null)
        {
            IsInitialized = true;
            if (onInitComplete != null) onInitComplete();
        }

        public static void ActivateApp()
        {
            UnityEngine.Debug.Log("[Facebook stand-in] ActivateApp");
        }

        public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            // Login answers at once as cancelled, with no dialog, whereas the real SDK shows
            // Facebook's login flow first.
            if (callback != null) callback(FacebookResult.MakeCancelled());
        }

        public static void LogOut()
        {
        }

        public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null)
        {
            // Graph requests always fail with this error instead of querying the Graph API.
            if (callback != null) callback(FacebookResult.MakeFailed("Not logged in"));
        }

        public static void ShareLink(Uri contentURL = null, string contentTitle = "", string contentDescription = "", Uri photoURL = null, FacebookDelegate<IShareResult> callback = null)
        {
            if (callback != null) callback(FacebookResult.MakeCancelled());
        }

        public static void LogPurchase(float logPurchase, string currency = null, Dictionary<string, object> parameters = null)
        {
            UnityEngine.Debug.Log("[Facebook stand-in] LogPurchase " + logPurchase + " " + currency + Describe(parameters));
        }

        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
        {
            UnityEngine.Debug.Log("[Facebook stand-in] LogAppEvent " + logEvent + " " + valueToSum + Describe(parameters));
        }

        static string Describe(Dictionary<string, object> parameters)
        {
            if (parameters == null) return string.Empty;
            var text = string.Empty;
            foreach (var pair in parameters) text += " " + pair.Key + "=" + pair.Value;
            return text;
        }
    }
}
