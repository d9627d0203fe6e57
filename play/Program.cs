// The start: `dotnet run --project play [script] [--seconds N]` boots the game on the stand-in
// engine as the Unity player would and plays the input script (default: play/demo.script),
// printing what a player would see at each "show" step and at the end.
using System;
using System.IO;
using UnityEngine;

namespace Play
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scriptPath = Path.Combine(AppContext.BaseDirectory, "demo.script");
            float seconds = -1f;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--seconds") seconds = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
                else scriptPath = args[i];
            }
            var script = Script.Load(scriptPath);
            if (seconds < 0) seconds = (script.steps.Count > 0 ? script.steps[script.steps.Count - 1].time : 0f) + 1f;

            // The player's Documents folder, where the game keeps its save, as on a desktop machine
            // (a missing one would make the game's save path relative to the working folder).
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify));
            Host.Boot();
            script.Run(seconds, title => Console.Write(Report.Screen(title)));
            Console.Write(Report.Screen("end"));
            if (EngineLoop.Exceptions.Count > 0)
                Console.WriteLine($"({EngineLoop.Exceptions.Count} exceptions in game code; first: {EngineLoop.Exceptions[0]})");
            return 0;
        }
    }
}
