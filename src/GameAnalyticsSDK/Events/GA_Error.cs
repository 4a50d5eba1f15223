#define GA_ENABLED

using UnityEngine;
using GameAnalyticsSDK.Wrapper;

namespace GameAnalyticsSDK.Events
{
    /// <summary>
    /// Error event methods container.
    /// </summary>
    public static class GA_Error
    {
        /// <summary>
        /// Creating a new error event.
        /// </summary>
        /// <param name="severity">Severity.</param>
        /// <param name="message">Message.</param>
        public static void NewEvent(GAErrorSeverity severity, string message)
        {
            CreateNewEvent(severity, message);
        }

        /// <summary>
        /// Severity and message are passed to the wrapper unchanged.
        /// </summary>
        static void CreateNewEvent(GAErrorSeverity severity, string message)
        {
            GA_Wrapper.AddErrorEvent(severity, message);
        }
    }
}
