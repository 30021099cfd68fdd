using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    // The QA harness is armed only when the plugin loads (Playtest.Init in Plugin.Awake reads the marker),
    // so each test starts the example program as a child process with its marker in the plugin's Assets
    // folder, as a player would, and reads the results the harness wrote before it quit.
    public class QaTests
    {
        // A copy of the program four folders down a temp root: the QA mode writes its evidence five folders
        // above the Assets folder, which is then the temp root, and the markers stay out of the tests' folder.
        static string Copy(string root)
        {
            string from = Path.GetDirectoryName(typeof(Example.Host).Assembly.Location);
            string to = Path.Combine(root, "a", "b", "c", "d");
            Directory.CreateDirectory(to);
            foreach (var f in new[] { "Example.dll", "Example.deps.json", "Example.runtimeconfig.json", "DordaLio.dll", "Stubs.dll" })
                File.Copy(Path.Combine(from, f), Path.Combine(to, f));
            foreach (var f in Directory.GetFiles(Path.Combine(from, "Assets"), "*", SearchOption.AllDirectories))
            {
                string dest = Path.Combine(to, Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(f, dest);
            }
            return to;
        }

        // Runs the program until the harness quits it; returns its exit code.
        static int RunProgram(string dir)
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "Example.dll")
            { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(start);
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            if (!p.WaitForExit(900_000)) { p.Kill(true); throw new TimeoutException("the harness did not quit"); }
            return p.ExitCode;
        }

        static void Armed(Action<string, string> test)
        {
            World.Load();  // this process's plugin is loaded before any marker exists
            string root = Path.Combine(Path.GetTempPath(), "asuma-qa-" + Guid.NewGuid().ToString("N"));
            try { test(root, Copy(root)); }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void QaScenarioRunsToItsEndAndWritesChecks()
        {
            Armed((root, program) =>
            {
                File.WriteAllText(Path.Combine(program, "Assets", "RUN_ASUMA_QA"), "closure\n");
                Assert.Equal(0, RunProgram(program));
                string evidence = Directory.GetDirectories(Path.Combine(root, "Evidence"), "Runtime-*").Single();
                var rows = File.ReadAllLines(Path.Combine(evidence, "results.txt"));
                Assert.StartsWith("BUILD 0.7.2", rows[0]);
                Assert.Contains("IDENTITY GarvedexAsumaBody(Clone)", string.Join("\n", rows));
                Assert.Contains(rows, r => r.StartsWith("AUDIO_CAPTURE AK_Success"));
                foreach (var check in new[] { "boss-health-dedup", "wall-release-detach", "wall-ceiling-stop", "natural-expiry-measured" })
                    Assert.Contains(rows, r => r.StartsWith("PASS " + check + " ") || r.StartsWith("FAIL " + check + " "));
                Assert.Equal("CLOSURE_COMPLETE", rows.Last());
                Assert.True(new FileInfo(Path.Combine(evidence, "GameAudio.wav")).Length > 44);
                var frames = File.ReadAllLines(Path.Combine(evidence, "frames.csv")).Skip(1).ToList();
                Assert.NotEmpty(frames);
                Assert.All(frames, f => Assert.True(File.Exists(f.Split(',')[0].Trim('"')), f));
            });
        }

        // The harness's wave checks rest on each wave keeping its own victims (a copy of a script gets its own
        // unserialized HashSet, as in Unity), so a later wave hits an enemy an earlier wave hit.
        [Fact]
        public void EveryWaveHitsAnEnemyThatAnEarlierWaveHit()
        {
            World.Play("press", "special", "wait", "1.5", "enemy", "8");
            var enemy = Host.Enemies[0];
            enemy.baseMaxHealth = 5000f;
            enemy.RecalculateStats();
            Host.Run("press", "secondary", "wait", "4");
            float afterFirst = enemy.healthComponent.health;
            Assert.True(afterFirst < 5000f);
            Host.Run("press", "secondary", "wait", "1");
            Assert.True(enemy.healthComponent.health < afterFirst);
        }

        [Fact]
        public void Pass01aRunsItsSectionsAndWritesShotsAndDone()
        {
            Armed((root, program) =>
            {
                string results = Path.Combine(root, "pass01a");
                File.WriteAllText(Path.Combine(program, "Assets", "RUN_ASUMA_PASS01A"), results + "\n");
                File.WriteAllText(Path.Combine(program, "Assets", "RUN_ASUMA_SECTIONS"), "WALL");
                Assert.Equal(0, RunProgram(program));
                var rows = File.ReadAllLines(Path.Combine(results, "results.txt"));
                Assert.Contains(rows, r => r.StartsWith("START sections=WALL ") && r.Contains(" scene=golemplains "));
                Assert.Contains(rows, r => r.StartsWith("SHOT WR1_WallHold frames="));
                Assert.Equal("DONE", rows.Last());
                Assert.True(File.Exists(Path.Combine(results, "DONE")));
                // The scripted input reached the body: the times.csv rows show the wall run it started.
                var csv = File.ReadAllLines(Path.Combine(results, "WR1_WallHold", "times.csv"));
                int wall = Array.IndexOf(csv[0].Split(','), "wall");
                Assert.Contains(csv.Skip(1), r => r.Split(',')[wall] == "1");
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(results, "WR1_WallHold"), "SideFar_*.jpg"));
            });
        }
    }
}
