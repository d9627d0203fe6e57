// Stand-in for UnityEngine.PlayerPrefs: int and string values by key, kept in the file
// PlayerPrefs.json of Application.persistentDataPath (read on first use, written on every change).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Keeps values in a dictionary that is loaded from the JSON file on first use, and rewrites
    /// the whole file on each Set and on each DeleteKey that removes a key, unlike Unity, which
    /// writes PlayerPrefs to disk on Save and when the application quits.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                string path = FilePath;
                if (!File.Exists(path)) return values;
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    foreach (var p in doc.RootElement.EnumerateObject())
                        foreach (var v in p.Value.EnumerateObject())
                        {
                            if (v.Name == "int") values[p.Name] = v.Value.GetInt32();
                            else if (v.Name == "float") values[p.Name] = v.Value.GetSingle();
                            else if (v.Name == "string") values[p.Name] = v.Value.GetString();
                        }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + e.Message); }
                return values;
            }
        }

        static void Write()
        {
            using var stream = File.Create(FilePath);
            using var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            w.WriteStartObject();
            foreach (var pair in Values)
            {
                w.WriteStartObject(pair.Key);
                switch (pair.Value)
                {
                    case int i: w.WriteNumber("int", i); break;
                    case float f: w.WriteNumber("float", f); break;
                    default: w.WriteString("string", (string)pair.Value); break;
                }
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }

        static void Set(string key, object value) { Values[key] = value; Write(); }
        static T Get<T>(string key, T defaultValue) => Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

        public static void SetInt(string key, int value) => Set(key, value);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static int GetInt(string key) => Get(key, 0);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static string GetString(string key) => Get(key, "");
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { if (Values.Remove(key)) Write(); }
        public static void Save() => Write();

        /// <summary>Forgets the values in memory; the next use reads the file again (a restart).</summary>
        internal static void ResetState() => values = null;
    }
}
