using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using DungeonSizeLimiter.Example;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    /// <summary>Starts Plugin once, the way the example does, and records every log line.</summary>
    public sealed class PluginFixture : ILogListener
    {
        private readonly List<string> lines = new List<string>();

        public PluginFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "dsl-tests-" + Guid.NewGuid().ToString("N"));
            Logger.Listeners.Add(this);
            Loader.LayOut(Root);
            // The whole modpack: every other mod's stand-in goes in plugins/, as a player would have it.
            foreach (string mod in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "mods"), "*.dll"))
                File.Copy(mod, Path.Combine(BepInEx.Paths.PluginPath, Path.GetFileName(mod)), true);
            // The game folder, whose Cache/AssetBundles holds one pre-decompressed bundle, and two
            // copies of two bundles that share a name.
            UnityEngine.Application.dataPath = Path.Combine(Root, "Game_Data");
            CacheDir = Path.Combine(Root, "Cache", "AssetBundles");
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(Path.Combine(CacheDir, "moonbundle_0a1b2c3d"), "decompressed");
            File.WriteAllText(Path.Combine(CacheDir, "sharedbundle_aaaa1111"), "first");
            File.WriteAllText(Path.Combine(CacheDir, "sharedbundle_bbbb2222"), "second");
            Plugin = Loader.Start();
            StartLog = Lines.ToList();
            StartEngineLimits = (UnityEngine.QualitySettings.asyncUploadBufferSize, UnityEngine.QualitySettings.asyncUploadTimeSlice, UnityEngine.Application.backgroundLoadingPriority);
        }

        public (int BufferSize, int TimeSlice, UnityEngine.ThreadPriority Priority) StartEngineLimits { get; }

        public string Root { get; }
        public string CacheDir { get; }
        public Plugin Plugin { get; }
        public List<string> StartLog { get; }

        public List<string> Lines { get { lock (lines) return lines.ToList(); } }
        public void ClearLog() { lock (lines) lines.Clear(); }
        public bool Logged(string part) => Lines.Any(l => l.Contains(part));

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (lines) lines.Add(eventArgs.ToString());
        }
    }

    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture> { }
}
