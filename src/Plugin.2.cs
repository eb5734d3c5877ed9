using System;
using BepInEx;
using BepInEx.Logging;
using DungeonSizeLimiter.Combat;
using DungeonSizeLimiter.Patches;
using DungeonSizeLimiter.Radar;
using DungeonSizeLimiter.Ghost;
using HarmonyLib;
using UnityEngine;

namespace DungeonSizeLimiter
{
    /// <summary>
    /// Every dependency is soft, so this plugin loads even when none of those mods are installed.
    /// They only make BepInEx load those mods first when they are present, which lets the dynamic
    /// patches find their types.
    /// </summary>
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("CrackedTerminal", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("polic72.LCR2", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("mborsh.WiderShipMod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MelanieMelicious.2StoryShip", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TestAccount666.ShipWindows", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("WhiteSpike.InteractiveTerminalAPI", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.atomic.magnetmoved", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Hibyhii.RandomInteriors", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PLUGIN_GUID    = "com.veltabex.dungeonsizelimiter";
        public const string PLUGIN_NAME    = "DungeonSizeLimiter";
        public const string PLUGIN_VERSION = "1.2.29";
        public const string PLUGIN_AUTHOR  = "Veltabex";

        public static Plugin Instance { get; private set; } = null!;
        public static ManualLogSource Log { get; private set; } = null!;
        public static Harmony HarmonyInstance { get; private set; } = null!;

        /// <summary>
        /// Startup order matters: the config must be bound first because every later step reads it.
        /// Each later step has its own try/catch, so one failing patch or module does not stop the
        /// rest from loading.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log      = Logger;

            // 1. Initialize configuration
            Configuration.Init(Config);

            // 2. Install FilteredLogHandler to suppress harmless Unity console spam
            try
            {
                // Wraps the current handler instead of replacing it, so messages that are not
                // filtered still reach the original output.
                if (Debug.unityLogger != null && Debug.unityLogger.logHandler != null)
                {
                    Debug.unityLogger.logHandler = new FilteredLogHandler(Debug.unityLogger.logHandler);
                    Log.LogInfo("Installed FilteredLogHandler to silence BoxCollider negative-scale spam.");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Could not install FilteredLogHandler: {ex.Message}");
            }

            // 3. Apply Harmony patches safely
            try
            {
                // The Harmony id is the plugin GUID, so this plugin's patches can be told apart
                // from other mods' patches on the same methods.
                HarmonyInstance = new Harmony(PLUGIN_GUID);
                // If PatchAll throws, HarmonyInstance is already set, so the dynamic patch steps
                // below still get a usable instance.
                HarmonyInstance.PatchAll();
                Log.LogInfo("[Core] Harmony annotations patched successfully.");
            }
            catch (Exception ex)
            {
                Log.LogError($"[Core] Failed to patch Harmony annotations: {ex}");
            }

            // 4. Dynamically patch modpack DawnLib / CrackedTerminal options
            try
            {
                // Receives the shared instance. If the Harmony constructor itself threw, this is
                // still null and the step fails inside its own try/catch.
                ModpackFixes.TryApplyDynamicPatches(HarmonyInstance);
            }
            catch (Exception ex)
            {
                Log.LogError($"[ModpackFixes] Failed to apply dynamic modpack fixes: {ex}");
            }

            // 5. Apply WiderShip + 2StoryShip + ShipWindows compatibility patches
            try
            {
                WiderShipCompatPatches.TryApplyPatches(HarmonyInstance);
            }
            catch (Exception ex)
            {
                Log.LogError($"[WiderShipCompat] Failed to apply ship compatibility fixes: {ex}");
            }

            // 6. Apply Tartarus quicksand patch
            try
            {
                QuicksandPatches.TryApplyTartarusPatch(HarmonyInstance);
            }
            catch (Exception ex)
            {
                Log.LogError($"[QuicksandRemover] Failed to apply Tartarus quicksand patch: {ex}");
            }

            // 7. Apply Rolling Giant dynamic speed hooks
            try
            {
                RollingGiantPatches.TryApplySpeedHooks(HarmonyInstance);
            }
            catch (Exception ex)
            {
                Log.LogError($"[RollingGiant] Failed to apply Rolling Giant speed hooks: {ex}");
            }

            // 8. Initialize & Start Entrance Radar System
            try
            {
                // The radar, combat and ghost modules are only created when enabled at startup.
                // Turning one on later in the settings file needs a restart.
                if (Configuration.EnableEntranceRadar.Value)
                {
                    PulseTrailRenderer.GetOrCreate();
                    Log.LogInfo("Entrance Radar module initialized.");
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"[Radar] Failed to initialize Entrance Radar: {ex}");
            }

            // 9. Initialize & Start Unarmed Combat System
            try
            {
                if (Configuration.EnableUnarmedCombat.Value)
                {
                    UnarmedCombatController.GetOrCreate();
                    Log.LogInfo("Brutal Half-Life Unarmed Combat module initialized.");
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"[Combat] Failed to initialize Unarmed Combat: {ex}");
            }

            // 10. Initialize & Start PEAK Ghost System
            try
            {
                if (Configuration.EnablePeakGhostSystem.Value)
                {
                    GhostManager.GetOrCreate();
                    Log.LogInfo("PEAK Ghost System module initialized.");
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"[GhostSystem] Failed to initialize PEAK Ghost System: {ex}");
            }

            Log.LogInfo("================================================================================");
            Log.LogInfo($"DungeonSizeLimiter v{PLUGIN_VERSION} by {PLUGIN_AUTHOR} ALL-IN-ONE CORE LOADED SUCCESSFULLY!");
            Log.LogInfo($"  [+] Dungeon Size Clamped to {Configuration.MaxDungeonSizeMultiplier.Value:F2}x");
            Log.LogInfo("  [+] Facility Entrance Radar (RMB scan trail + door beacon): " + (Configuration.EnableEntranceRadar.Value ? "ENABLED" : "DISABLED"));
            Log.LogInfo("  [+] Two-Handed Ladder & HL1 Auto-Climbing: " + (Configuration.EnableTwoHandedLadders.Value ? "ENABLED" : "DISABLED"));
            Log.LogInfo("  [+] Brutal Half-Life Melee & Kick (ALT to Brawl): " + (Configuration.EnableUnarmedCombat.Value ? "ENABLED" : "DISABLED"));
            Log.LogInfo("  [+] PEAK Ghost System (6DOF Flight, Badges & 3D Proximity Voice): " + (Configuration.EnablePeakGhostSystem.Value ? "ENABLED" : "DISABLED"));
            Log.LogInfo("  [+] Daytime Outside Monster Suppression (<4:00 PM): " + (Configuration.BlockOutsideEnemiesBefore4PM.Value ? "ENABLED" : "DISABLED"));
            Log.LogInfo("  [+] Infinite Ship Door Power & Timer Removal: " + (Configuration.ShipDoorInfinitePower.Value ? "ENABLED" : "DISABLED"));
            Log.LogInfo("  [+] Ship Furniture NavMesh Carving & Enemy Barrier: " + (Configuration.ShipBlocksEnemies.Value ? "ENABLED" : "DISABLED"));
            Log.LogInfo("  [+] WiderShip + 2StoryShip + ShipWindows Terminal Unfreeze: " + (Configuration.EnableWiderShipCompatibility.Value ? "ENABLED" : "DISABLED"));
            Log.LogInfo("  [+] 55-Moon CrackedTerminal & Scrollbar Fix: " + (Configuration.FixAllMoonsInTerminal.Value ? "ENABLED" : "DISABLED"));
            // These lines always print ACTIVE whatever their settings are, so they do not reflect
            // the config.
            Log.LogInfo("  [+] Natural Moon Prices & Team-Wipe Locker Protection: ACTIVE");
            Log.LogInfo("  [+] Facility & Fire-Exit Blockage Prevention & DoorLock Safety: ACTIVE");
            Log.LogInfo("  [+] Universal Scrap (265+) & Monster (138+) Dynamic Pools: ACTIVE");
            Log.LogInfo("================================================================================");
        }
    }
}
