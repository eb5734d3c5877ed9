/*
 * Tests plugin startup. The fixture's start log must show every patch module applied and the
 * banner printed. The example program runs twice as a separate dotnet process against a temporary
 * root, to check that the settings file is written with defaults, edited values are read on the
 * next start, and an out-of-range value is clamped and saved. A log filter must drop one
 * BoxCollider warning both in the plugin's own Unity log hook and in BepInEx's UnityLogSource.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    [Collection("Plugin")]
    public class StartTests
    {
        private readonly PluginFixture f;
        public StartTests(PluginFixture fixture) { f = fixture; }

        [Fact]
        public void Start_AppliesEveryPatchClassAndLogsTheBanner()
        {
            // The count is exact, so adding or removing a patch class changes the expected 19/19.
            Assert.Contains(f.StartLog, l => l.Contains("[Core] Finished patching 19/19 core patch modules."));
            Assert.DoesNotContain(f.StartLog, l => l.Contains("Failed to patch") || l.Contains("[Error"));
            Assert.Contains(f.StartLog, l => l.Contains("[Core] Successfully patched GhostPatches."));
            Assert.Contains(f.StartLog, l => l.Contains("ALL-IN-ONE CORE LOADED SUCCESSFULLY!"));
            Assert.Contains(f.StartLog, l => l.Contains("[+] PEAK Ghost System"));
        }

        /// <summary>
        /// Runs DungeonSizeLimiter.Example.dll with the root folder as its only argument and
        /// returns what it writes to standard output. Output is read to the end before WaitForExit,
        /// so the child cannot block on a full pipe. A non-zero exit code fails the test.
        /// </summary>
        private static string RunExample(string root)
        {
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "DungeonSizeLimiter.Example.dll")}\" \"{root}\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using Process p = Process.Start(psi);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }

        [Fact]
        public void Settings_AreWrittenWithDefaults_ReadOnTheNextStart_AndClamped()
        {
            // A new GUID folder makes sure no settings file exists yet, so the first run has to
            // write the defaults.
            string root = Path.Combine(Path.GetTempPath(), "dsl-settings-" + Guid.NewGuid().ToString("N"));
            string cfg = Path.Combine(root, "BepInEx", "config", "com.veltabex.dungeonsizelimiter.cfg");

            // No other mod in plugins/: the start still patches everything and logs no error.
            string first = RunExample(root);
            Assert.Contains("[Core] Finished patching 19/19 core patch modules.", first);
            Assert.DoesNotContain("[Error", first);
            Assert.Contains("Dungeon Size Clamped to 1.35x", first);
            string text = File.ReadAllText(cfg);
            Assert.Contains("MaxDungeonSizeMultiplier = 1.35", text);
            Assert.Contains("EnablePeakGhostSystem = true", text);
            // Only the key is checked here, because the regex below replaces whatever value was
            // written.
            Assert.Contains("RandomInteriorChancePercentage = ", text);

            // Sets a 2.5 size multiplier and turns off the ghost, entrance radar and unarmed
            // combat modules for the second start.
            text = text.Replace("MaxDungeonSizeMultiplier = 1.35", "MaxDungeonSizeMultiplier = 2.5")
                       .Replace("EnablePeakGhostSystem = true", "EnablePeakGhostSystem = false")
                       .Replace("EnableEntranceRadar = true", "EnableEntranceRadar = false")
                       .Replace("EnableUnarmedCombat = true", "EnableUnarmedCombat = false");
            // 250 is past the percentage range. The second run is expected to clamp it to 100 and
            // write that back to the file.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"RandomInteriorChancePercentage = \S+", "RandomInteriorChancePercentage = 250");
            File.WriteAllText(cfg, text);

            string second = RunExample(root);
            // 2.5 is accepted as is. Each disabled module skips its "initialized" log line.
            Assert.Contains("Dungeon Size Clamped to 2.50x", second);
            Assert.Contains("PEAK Ghost System (6DOF Flight, Badges & 3D Proximity Voice): DISABLED", second);
            Assert.DoesNotContain("PEAK Ghost System module initialized.", second);
            Assert.DoesNotContain("Entrance Radar module initialized.", second);
            Assert.DoesNotContain("Unarmed Combat module initialized.", second);
            Assert.Contains("RandomInteriorChancePercentage = 100", File.ReadAllText(cfg));
        }

        [Fact]
        public void LogFilter_DropsBoxColliderNegativeScaleWarnings_AndPassesTheRest()
        {
            // The log is cleared so the checks see only lines from this test.
            f.ClearLog();
            Debug.LogWarning("BoxColliders does not support negative scale or size.");
            Debug.LogError("A genuine error about a BoxCollider");
            Debug.LogWarning("An unrelated warning");

            Assert.DoesNotContain(f.Lines, l => l.Contains("negative scale"));
            Assert.Contains(f.Lines, l => l.Contains("Unity Log] A genuine error about a BoxCollider"));
            Assert.Contains(f.Lines, l => l.Contains("Unity Log] An unrelated warning"));

            // BepInEx's own forwarding of the engine log applies the same rule.
            var source = new UnityLogSource();
            // The handler is private, so it is reached by reflection and called with a message, an
            // empty stack trace and the LogType.
            MethodInfo receive = typeof(UnityLogSource).GetMethod("OnUnityLogMessageReceived", BindingFlags.Instance | BindingFlags.NonPublic);
            f.ClearLog();
            receive.Invoke(source, new object[] { "BoxColliders does not support negative scale or size.", "", LogType.Warning });
            receive.Invoke(source, new object[] { "Another warning", "", LogType.Warning });
            Assert.DoesNotContain(f.Lines, l => l.Contains("negative scale"));
            Assert.Contains(f.Lines, l => l.Contains("Another warning"));
        }
    }
}
