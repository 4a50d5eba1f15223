// The start: does the engine's part and no more. Reads its command line, builds the scene "Update" (UpdateScript boots
// the game from there), registers the scene "Game" and the prefabs, runs the player loop and prints the game's log.
using System;
using System.IO;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        const string Usage = "usage: dotnet run --project host -- --data DIR --backend URL [--seconds N]";

        public static int Main(string[] args)
        {
            float seconds = 0f;
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (value == null) { Console.Error.WriteLine("missing value after " + args[i] + "\n" + Usage); return 2; }
                switch (args[i])
                {
                    case "--data": Environment.SetEnvironmentVariable(Application.DataPathVariable, Path.GetFullPath(value)); break;
                    case "--backend": Environment.SetEnvironmentVariable(ServerCommandManager.BACKEND_URL_VARIABLE, value); break;
                    case "--seconds": seconds = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                    default: Console.Error.WriteLine("unknown argument " + args[i] + "\n" + Usage); return 2;
                }
            }

            bool stop = false;
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop = true; };

            Engine.SceneLoaded += name => UnityEngine.Debug.Log("[Host] scene " + name + " loaded");
            GameScenes.Register();
            Engine.LoadScene("Update");
            var runner = new PlayerLoop();
            float endAt = seconds > 0 ? seconds : float.MaxValue;
            string shown = null;
            while (!stop && !Engine.QuitRequested && Time.time < endAt)
            {
                runner.Frame();
                // What the boot screen tells the player (connecting, downloading, installing, checking, loading).
                string text = UpdateScript.Instance != null ? UpdateScript.Instance.UpdateInfo.text : null;
                if (!string.IsNullOrEmpty(text) && text != shown) UnityEngine.Debug.Log("[Host] boot screen: " + (shown = text));
                if (seconds <= 0 && endAt == float.MaxValue && GameScenes.ReachedEndState())
                {
                    UnityEngine.Debug.Log("[Host] the scene Game reached its end state: " + GameScenes.EndStateName());
                    endAt = Time.time + 3f;
                }
            }
            return 0;
        }
    }
}
