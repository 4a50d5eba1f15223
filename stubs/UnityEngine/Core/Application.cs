// Stand-in for Unity (UnityEngine): Application, Screen, SystemInfo and their enums, as a desktop player.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13
    }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        // Environment variable naming the data folder (persistentDataPath); else ~/.game-data.
        public const string DataPathVariable = "GAME_DATA_PATH";

        public static string persistentDataPath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable(DataPathVariable);
                if (string.IsNullOrEmpty(p)) p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".game-data");
                p = Path.GetFullPath(p).Replace('\\', '/').TrimEnd('/');
                Directory.CreateDirectory(p);
                return p;
            }
        }
        public static string temporaryCachePath
        {
            get { string p = persistentDataPath + "/Cache"; Directory.CreateDirectory(p); return p; }
        }
        /// <summary>
        /// Fixed to LinuxPlayer in this stub, while Unity reports the platform the player actually
        /// runs on.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        public static int targetFrameRate { get; set; } = -1;
        public static NetworkReachability internetReachability { get { return Engine.Reachability; } }
        public static string loadedLevelName { get { return SceneState.Name; } }

        public static void LoadLevel(string name) { Engine.RequestScene(name); }
        /// <summary>
        /// Only logs the URL and stores it in Engine.LastOpenedURL, while Unity hands the URL to
        /// the system to open.
        /// </summary>
        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
            Engine.LastOpenedURL = url;
        }
        /// <summary>
        /// Only logs and sets Engine.QuitRequested, while a Unity player shuts down.
        /// </summary>
        public static void Quit()
        {
            Debug.Log("Application.Quit");
            Engine.QuitRequested = true;
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int width { get { return Engine.ScreenWidth; } }
        public static int height { get { return Engine.ScreenHeight; } }
        public static float dpi { get { return Engine.ScreenDpi; } }
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier
        {
            get
            {
                string file = Application.persistentDataPath + "/device-id";
                try
                {
                    if (File.Exists(file))
                    {
                        string id = File.ReadAllText(file).Trim();
                        if (id.Length > 0) return id;
                    }
                    string n = Guid.NewGuid().ToString("N");
                    File.WriteAllText(file, n);
                    return n;
                }
                catch (IOException) { return "headless-device"; }
            }
        }
        public static string deviceModel { get { return "Headless PC"; } }
        public static string deviceName { get { return Environment.MachineName; } }
        public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
        public static int systemMemorySize { get { return 4096; } }
    }

    public static class LayerMask
    {
        static readonly string[] builtin = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        static readonly System.Collections.Generic.Dictionary<string, int> custom = new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// A name that is not a built-in layer gets the next number from 8 up (or -1 past 31) in
        /// this stub, unlike Unity, which returns -1 for any layer the project does not define.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            int i = Array.IndexOf(builtin, layerName);
            if (i >= 0 && layerName.Length > 0) return i;
            lock (custom)
            {
                if (!custom.TryGetValue(layerName, out i)) { i = 8 + custom.Count; if (i > 31) return -1; custom[layerName] = i; }
                return i;
            }
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        internal TextAsset(byte[] bytes, string name) { data = bytes; this.name = name; }
        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return System.Text.Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }
        public override string ToString() { return text; }
    }

    public class WWW
    {
        public static string EscapeURL(string s) { return System.Net.WebUtility.UrlEncode(s ?? ""); }
    }
}

namespace UnityEngine.SceneManagement { internal static class SceneManagementNamespace { } }
namespace UnityEngine.Assertions { internal static class AssertionsNamespace { } }
namespace UnityEngine.SocialPlatforms { internal static class SocialPlatformsNamespace { } }
namespace UnityEngine.Analytics { internal static class AnalyticsNamespace { } }

namespace UnityEngine
{
    public class UnityException : System.Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
