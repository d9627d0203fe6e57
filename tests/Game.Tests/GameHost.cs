// Test helper: boots the game through the start's own host and scene (play/), on a clean machine
// (a temporary home and stand-in data folder), and runs the frame loop.
using System;
using System.IO;
using Play;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    public static class GameHost
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);

        static GameHost()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", Path.Combine(Home, "standin"));
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", SaveFolder);
        }

        public static string SaveFolder => Path.Combine(Home, "Documents");

        /// <summary>A fresh player: every object and static cleared, optionally the saves wiped, then the start's boot.</summary>
        public static void Boot(bool wipeSaves = true)
        {
            Host.Shutdown();
            if (wipeSaves && Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(SaveFolder);
            Host.Boot();
        }

        public static void Run(float seconds) => EngineLoop.Seconds(seconds);

        public static void RunUntil(Func<bool> condition, float maxSeconds, string what)
            => Assert.True(EngineLoop.RunUntil(condition, maxSeconds), "timed out waiting for " + what);
    }
}
