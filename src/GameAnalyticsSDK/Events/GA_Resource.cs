#define GA_ENABLED

using UnityEngine;
using GameAnalyticsSDK.Wrapper;

namespace GameAnalyticsSDK.Events
{
    /// <summary>
    /// Resource event methods container.
    /// </summary>
    public static class GA_Resource
    {
        /// <summary>
        /// Creating a new resource event.
        /// </summary>
        /// <param name="flowType">Flow type.</param>
        /// <param name="currency">Currency.</param>
        /// <param name="amount">Amount.</param>
        /// <param name="itemType">Item type.</param>
        /// <param name="itemId">Item ID.</param>
        public static void NewEvent(GAResourceFlowType flowType, string currency, float amount, string itemType, string itemId)
        {
            // Forwarded as is. Here the amount is a float, unlike the int amount of business
            // events.
            Wrapper.GA_Wrapper.AddResourceEvent(flowType, currency, amount, itemType, itemId);
        }
    }
}
