// Stand-in for UnityEngine.Application: the player's folders (StreamingAssets beside the program, a
// stand-in persistent data folder), play state, frame-rate setting, Quit (a flag for the host,
// the quit messages) and OpenURL (recorded and printed, nothing opened).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Application
    {
        static string streamingAssets;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Raised for each message that passes Debug's logger.</summary>
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string condition, LogType type) => logMessageReceived?.Invoke(condition, "", type);

        /// <summary>The folder "StreamingAssets" beside the running program (or beside the entry
        /// assembly); the host may set another folder (null goes back to the default).</summary>
        public static string streamingAssetsPath
        {
            get => streamingAssets ??= FindStreamingAssets();
            set => streamingAssets = value;
        }

        static string FindStreamingAssets()
        {
            string first = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            if (Directory.Exists(first)) return first;
            string entry = Assembly.GetEntryAssembly()?.Location;
            if (!string.IsNullOrEmpty(entry))
            {
                string beside = Path.Combine(Path.GetDirectoryName(entry), "StreamingAssets");
                if (Directory.Exists(beside)) return beside;
            }
            return first;
        }

        /// <summary>Names the default persistent data folder.</summary>
        public static string productName { get; set; } = "Game";

        /// <summary>$UNITY_STANDIN_DATA when set, else ~/.local/share/unity-standin/&lt;productName&gt;;
        /// created on first use, as the player does.</summary>
        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("UNITY_STANDIN_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "unity-standin", productName);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static bool isPlaying => true;
        /// <summary>Whether the player window has focus; the host may change it.</summary>
        public static bool isFocused { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Set by Quit; the host reads it and stops its loop.</summary>
        public static bool quitRequested { get; private set; }
        public static event Action quitting;

        /// <summary>Sends OnApplicationQuit to the scripts and raises quitting; the process goes on.</summary>
        public static void Quit()
        {
            if (quitRequested) return;
            quitRequested = true;
            foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>(false)) Messages.Call(mb, "OnApplicationQuit");
            quitting?.Invoke();
        }

        /// <summary>Every URL the game asked to open, in order.</summary>
        public static readonly List<string> OpenedURLs = new List<string>();

        public static void OpenURL(string url)
        {
            OpenedURLs.Add(url);
            Console.WriteLine("OpenURL: " + url);
        }

        internal static void ResetState()
        {
            quitRequested = false;
            OpenedURLs.Clear();
            isFocused = true;
            targetFrameRate = -1;
        }
    }
}
