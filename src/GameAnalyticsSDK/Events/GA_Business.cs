#define GA_ENABLED

using UnityEngine;
using GameAnalyticsSDK.Wrapper;

namespace GameAnalyticsSDK.Events
{
    /// <summary>
    /// Business event methods container.
    /// </summary>
    public static class GA_Business
    {
        /// <summary>
        /// Creating a new business event on Android / Google Play.
        /// </summary>
        /// <param name="currency">Currency.</param>
        /// <param name="amount">Amount.</param>
        /// <param name="itemType">Item type.</param>
        /// <param name="itemId">Item ID.</param>
        /// <param name="cartType">Cart type.</param>
        /// <param name="receipt">Receipt JSON.</param>
        /// <param name="signature">Signature JSON.</param>
        public static void NewEventGooglePlay(string currency, int amount, string itemType, string itemId, string cartType, string receipt, string signature)
        {
            // The store name is always "google_play". The receipt and signature go to the wrapper
            // unchanged.
            Wrapper.GA_Wrapper.AddBusinessEventWithReceipt(currency, amount, itemType, itemId, cartType, receipt, "google_play", signature);
        }

        /// <summary>
        /// Creating a new business event.
        /// </summary>
        /// <param name="currency">Currency.</param>
        /// <param name="amount">Amount.</param>
        /// <param name="itemType">Item type.</param>
        /// <param name="itemId">Item ID.</param>
        /// <param name="cartType">Cart type.</param>
        public static void NewEvent(string currency, int amount, string itemType, string itemId, string cartType)
        {
            // This is the same event without receipt data; all arguments pass through unchanged.
            Wrapper.GA_Wrapper.AddBusinessEvent(currency, amount, itemType, itemId, cartType);
        }
    }
}
