// Stand-in for Unity (UnityEngine): PlayerPrefs, kept in a JSON file inside persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, string[]> values; // key -> [type (i|s), value]
        static string loadedFrom;

        static string FilePath { get { return Application.persistentDataPath + "/PlayerPrefs.json"; } }

        static Dictionary<string, string[]> Values
        {
            get
            {
                string path = FilePath;
                if (values == null || loadedFrom != path)
                {
                    values = new Dictionary<string, string[]>();
                    loadedFrom = path;
                    try
                    {
                        if (File.Exists(path))
                            values = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(path)) ?? values;
                    }
                    catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + e.Message); }
                }
                return values;
            }
        }

        internal static void Forget() { lock (gate) { values = null; loadedFrom = null; } }

        static void Set(string key, string type, string value)
        {
            // Each set writes the whole file at once, while Unity keeps changes in memory until
            // Save is called or the application quits.
            lock (gate) { Values[key] = new[] { type, value }; Save(); }
        }
        static string Get(string key, string type)
        {
            lock (gate) { return Values.TryGetValue(key, out var v) && v.Length == 2 && v[0] == type ? v[1] : null; }
        }

        public static void SetInt(string key, int value) { Set(key, "i", value.ToString(CultureInfo.InvariantCulture)); }
        public static void SetString(string key, string value) { Set(key, "s", value ?? ""); }
        public static int GetInt(string key, int defaultValue)
        {
            string v = Get(key, "i");
            return v != null && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : defaultValue;
        }
        public static string GetString(string key, string defaultValue) { return Get(key, "s") ?? defaultValue; }
        public static void Save()
        {
            lock (gate)
            {
                try { File.WriteAllText(FilePath, JsonSerializer.Serialize(Values)); }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not write: " + e.Message); }
            }
        }
    }
}
