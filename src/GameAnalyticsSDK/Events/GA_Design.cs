#define GA_ENABLED

using UnityEngine;
using GameAnalyticsSDK.Wrapper;

namespace GameAnalyticsSDK.Events
{
    /// <summary>
    /// Design event methods container.
    /// </summary>
    public static class GA_Design
    {
        /// <summary>
        /// Creating a new design event with a float value.
        /// </summary>
        /// <param name="eventName">Event name.</param>
        /// <param name="eventValue">Event value.</param>
        public static void NewEvent(string eventName, float eventValue)
        {
            CreateNewEvent(eventName, eventValue);
        }

        /// <summary>
        /// Creating a new design event with a string value.
        /// </summary>
        /// <param name="eventName">Event name.</param>
        public static void NewEvent(string eventName)
        {
            CreateNewEvent(eventName);
        }

        /// <summary>
        /// Both public overloads end here. A null value selects the call without a value, so an
        /// explicit 0 is still sent as a value.
        /// </summary>
        static void CreateNewEvent(string eventName, float? eventValue = null)
        {
            if (eventValue.HasValue)
            {
                GA_Wrapper.AddDesignEvent(eventName, eventValue.Value);
            }
            else
            {
                GA_Wrapper.AddDesignEvent(eventName);
            }
        }
    }
}
