#define GA_ENABLED

using UnityEngine;
using GameAnalyticsSDK.Wrapper;

namespace GameAnalyticsSDK.Events
{
    /// <summary>
    /// Progression event methods container.
    /// </summary>
    public static class GA_Progression
    {
        /// <summary>
        /// Creating a new progression event.
        /// </summary>
        /// <param name="progressionStatus">Progression status.</param>
        /// <param name="progression01">Progression 01.</param>
        public static void NewEvent(GAProgressionStatus progressionStatus, string progression01)
        {
            CreateEvent(progressionStatus, progression01);
        }

        /// <summary>
        /// Creating a new progression event.
        /// </summary>
        /// <param name="progressionStatus">Progression status.</param>
        /// <param name="progression01">Progression 01.</param>
        /// <param name="progression02">Progression 02.</param>
        public static void NewEvent(GAProgressionStatus progressionStatus, string progression01, string progression02)
        {
            CreateEvent(progressionStatus, progression01, progression02);
        }

        /// <summary>
        /// Creating a new progression event.
        /// </summary>
        /// <param name="progressionStatus">Progression status.</param>
        /// <param name="progression01">Progression 01.</param>
        /// <param name="progression02">Progression 02.</param>
        /// <param name="progression03">Progression 03.</param>
        public static void NewEvent(GAProgressionStatus progressionStatus, string progression01, string progression02, string progression03)
        {
            CreateEvent(progressionStatus, progression01, progression02, progression03);
        }

        /// <summary>
        /// Creating a new progression event.
        /// </summary>
        /// <param name="progressionStatus">Progression status.</param>
        /// <param name="progression01">Progression 01.</param>
        /// <param name="score">Score.</param>
        public static void NewEvent(GAProgressionStatus progressionStatus, string progression01, int score)
        {
            // The named argument skips levels 02 and 03, leaving them null.
            CreateEvent(progressionStatus, progression01, score: score);
        }

        /// <summary>
        /// Creating a new progression event.
        /// </summary>
        /// <param name="progressionStatus">Progression status.</param>
        /// <param name="progression01">Progression 01.</param>
        /// <param name="progression02">Progression 02.</param>
        /// <param name="score">Score.</param>
        public static void NewEvent(GAProgressionStatus progressionStatus, string progression01, string progression02, int score)
        {
            // Level 03 is passed as null so the score lands in its own parameter.
            CreateEvent(progressionStatus, progression01, progression02, null, score);
        }

        /// <summary>
        /// Creating a new progression event.
        /// </summary>
        /// <param name="progressionStatus">Progression status.</param>
        /// <param name="progression01">Progression 01.</param>
        /// <param name="progression02">Progression 02.</param>
        /// <param name="progression03">Progression 03.</param>
        /// <param name="score">Score.</param>
        public static void NewEvent(GAProgressionStatus progressionStatus, string progression01, string progression02, string progression03, int score)
        {
            CreateEvent(progressionStatus, progression01, progression02, progression03, score);
        }

        /// <summary>
        /// Every overload ends here. Missing levels are sent as null, and any score, including 0,
        /// selects the call with a score.
        /// </summary>
        static void CreateEvent(GAProgressionStatus progressionStatus, string progression01, string progression02 = null, string progression03 = null, int? score = null)
        {
            if (score.HasValue)
            {
                GA_Wrapper.AddProgressionEventWithScore(progressionStatus, progression01, progression02, progression03, score.Value);
            }
            else
            {
                GA_Wrapper.AddProgressionEvent(progressionStatus, progression01, progression02, progression03);
            }
        }

    }
}
