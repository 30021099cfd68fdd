// One world for all tests: the plugin loads once per process, as in the game, with a config file
// written beforehand; each test then plays the example's commands in a fresh run.
using System;
using System.IO;
using BepInEx;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class World
    {
        public static readonly StringWriter Log = new StringWriter();
        static bool loaded;

        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "asuma-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "garvedex.AsumaSarutobi.cfg"),
                "[Straight Line]\nCooldown = 4\n\n[Visuals]\nBlade edge intensity = 7\n");
            Host.Out = Log;
            Host.Start();
        }

        // A stand-in Lemurian that survives several hits: its max health raised to 1000 (the raise heals it).
        public static RoR2.CharacterBody Sturdy(RoR2.CharacterBody e)
        {
            e.baseMaxHealth = 1000f;
            e.RecalculateStats();
            return e;
        }

        // A fresh run with the given commands; returns what they printed.
        public static string Play(params string[] commands)
        {
            Load();
            Host.Reset();
            int from = Log.GetStringBuilder().Length;
            Host.Run(commands);
            return Log.ToString().Substring(from);
        }
    }
}
