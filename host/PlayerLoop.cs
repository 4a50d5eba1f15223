// The engine's part: the player loop, paced to real time so that real HTTP keeps pace with game time.
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Host
{
    public class PlayerLoop
    {
        public const float FrameSeconds = 1f / 30f;
        readonly Stopwatch _clock = Stopwatch.StartNew();
        double _gameSeconds;

        /// <summary>
        /// One frame; waits first until real time has caught up with game time.
        /// </summary>
        public void Frame()
        {
            double ahead = _gameSeconds - _clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            Engine.Tick(FrameSeconds);
            _gameSeconds += FrameSeconds;
        }

        /// <summary>
        /// Runs frames until the condition holds (true) or the game-time limit passes (false).
        /// </summary>
        public bool RunUntil(Func<bool> condition, float limitSeconds)
        {
            float end = Time.time + limitSeconds;
            while (Time.time < end)
            {
                Frame();
                if (condition()) return true;
            }
            return false;
        }
    }
}
