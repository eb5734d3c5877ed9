// Stand-in for the ShipWindows mod: its window registry and voice-line settings, the window
// manager and skybox it creates, the start-up that throws while its asset bundle is missing, and
// the "Wesley" shutter voice lines, which log what they would say.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ShipWindows
{
    public class WindowInfo
    {
        public string name;
        public bool alwaysUnlocked;
    }

    public class WindowRegistry
    {
        public List<WindowInfo> Windows { get; } = new List<WindowInfo>();
    }

    public static class ShipWindows
    {
        public static AssetBundle mainAssetBundle;
        public static WindowRegistry windowRegistry = new WindowRegistry();
    }

    public static class ShipWindowApplication
    {
        public static void Initialization()
        {
            if (ShipWindows.mainAssetBundle == null) throw new InvalidOperationException("ShipWindows: terminal application failed to initialize");
        }
    }
}

namespace ShipWindows.Config
{
    public static class WindowConfig
    {
        private static readonly ConfigFile file = new ConfigFile(Path.Combine(Paths.ConfigPath, "TestAccount666.ShipWindows.cfg"), false);
        public static ConfigEntry<bool> playShutterVoiceLinesOnShutterToggle = file.Bind("Voice", "PlayOnShutterToggle", true, "");
        public static ConfigEntry<bool> playShutterVoiceLinesOnTransitions = file.Bind("Voice", "PlayOnTransitions", true, "");
        public static ConfigEntry<bool> playShutterVoiceLinesOnLanding = file.Bind("Voice", "PlayOnLanding", true, "");
    }
}

namespace ShipWindows.Patches.WindowManager
{
    public static class WindowManagerCreatePatch
    {
        public static void CreateWindowManager() => new GameObject("ShipWindows_WindowManager");
    }
}

namespace ShipWindows.Patches.Skybox
{
    public static class SkyboxCreatePatch
    {
        public static void CreateSkybox() => new GameObject("ShipWindows_Skybox");
    }
}

namespace ShipWindows.Networking
{
    public static class NetworkManager
    {
        public static void PlayWesleyVoice(int clipIndex) => Debug.Log($"[ShipWindows] Voice line {clipIndex}: opening ship shutters.");
        public static void PlayWesleyVoiceClientRpc(int clipIndex) => PlayWesleyVoice(clipIndex);
        public static IEnumerator PlayWesleyVoiceCoroutine(int clipIndex)
        {
            PlayWesleyVoice(clipIndex);
            yield break;
        }
    }

    public static class DummyNetworkManager
    {
        public static void PlayWesleyVoice(int clipIndex) => Debug.Log($"[ShipWindows] Voice line {clipIndex}: closing ship shutters.");
        public static IEnumerator PlayWesleyVoiceCoroutine(int clipIndex)
        {
            PlayWesleyVoice(clipIndex);
            yield break;
        }
    }
}
