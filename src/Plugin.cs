/*
 * Serves as the BepInEx entry point: Awake runs once when the plugin loads and sets up every
 * module in a fixed order. It sets Instance and Log, applies engine limits, creates a single
 * Harmony instance, and installs the early bundle and assembly patches. It then loads settings,
 * wraps Unity's log handler, applies each attribute-based patch class, and applies the
 * hand-written patches that take HarmonyInstance as an argument. Last, it starts the singletons
 * whose settings are enabled. Most stages sit in their own try/catch, so a failure is logged and
 * the next stage still runs.
 */
using System;
using System.IO;
using Unity.Netcode;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using DungeonSizeLimiter.Patches;
using DungeonSizeLimiter.Combat;
using DungeonSizeLimiter.Radar;
using DungeonSizeLimiter.Events;
using DungeonSizeLimiter.Ghost;

namespace DungeonSizeLimiter
{
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also passed to new Harmony as its ID, so every patch this plugin applies is registered
        /// under this string.
        /// </summary>
        public const string PLUGIN_GUID = "0_com.veltabex.dungeonsizelimiter";
        public const string PLUGIN_NAME = "DungeonSizeLimiter";
        public const string PLUGIN_VERSION = "1.2.58";
        public const string PLUGIN_AUTHOR = "Veltabex";

        /// <summary>
        /// Assigned at the start of Awake and null before then.
        /// </summary>
        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Created once in Awake and handed to each module that applies patches by hand.
        /// </summary>
        public static Harmony HarmonyInstance { get; private set; }

        private void Awake()
        {
            // Set first, because every catch below logs through Log, including the first one.
            Instance = this;
            Log = this.Logger;

            // Apply engine limits before any patching
            LoadingBoosterPatches.InitializeEngineLimits();

            HarmonyInstance = new Harmony(PLUGIN_GUID);

            // Install Early-Loading UnityEngine.AssetBundle & Assembly Caches
            try
            {
                // Both calls share one try block: if the bundle cache throws, the assembly watcher
                // is not registered.
                FastBundleCache.TryApplyPatch(HarmonyInstance);
                LoadingBoosterPatches.RegisterAssemblyWatcher(HarmonyInstance);
            }
            catch (Exception ex)
            {
                Log.LogError($"[FastBundleCache] Failed to apply early bundle/engine patches: {ex}");
            }

            // Load Configuration settings
            try
            {
                // The mod's own file in BepInEx's config directory, separate from the plugin's
                // default this.Config. The true argument has BepInEx save the file when the
                // ConfigFile is constructed.
                string configPath = Path.Combine(Paths.ConfigPath, "com.veltabex.dungeonsizelimiter.cfg");
                ConfigFile customCfg = new ConfigFile(configPath, true);
                Configuration.Init(customCfg);
            }
            catch
            {
                // Fallback to the plugin's default config. If the first Init threw partway, the
                // entries it already bound are rebound here against this.Config. This call is not
                // guarded, so an exception from it ends Awake.
                Configuration.Init(this.Config);
            }

            // Install Console Spammer Filter Handler (silences BoxCollider negative scale spam without hiding errors)
            try
            {
                // The wrapper is installed regardless of SuppressHarmlessConsoleSpam; that setting
                // is not checked here. The handler already in place is passed to the wrapper's
                // constructor before being replaced.
                if (Debug.unityLogger != null && Debug.unityLogger.logHandler != null)
                {
                    Debug.unityLogger.logHandler = new FilteredLogHandler(Debug.unityLogger.logHandler);
                    Log.LogInfo("Installed FilteredLogHandler to silence BoxCollider negative-scale spam.");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not install FilteredLogHandler: " + ex.Message);
            }

            // Patch all core class processors (with try/catch so one failing module never blocks the rest)
            Type[] patchTypes = new Type[]
            {
                typeof(ShipAndEnemyPatches),
                typeof(InventoryPatches),
                typeof(DungeonSizePatches),
                typeof(EntranceFixPatches),
                typeof(KillableMonstersPatches),
                typeof(LadderPatches),
                typeof(RoundLifecyclePatch),
                typeof(HUDScanPatch),
                typeof(GhostPatches),
                typeof(CombatPatches),
                typeof(NetcodeQueueGuard),
                typeof(ShipLayoutPatches),
                typeof(QuicksandPatches),
                typeof(RollingGiantPatches),
                typeof(WiderShipCompatPatches),
                typeof(ModpackFixes),
                typeof(RevivePatches),
                typeof(LoadingBoosterPatches),
                typeof(QuotaAndScrapPatches)
            };

            // Counts only classes whose Patch call returned without throwing. The summary log
            // compares it with the 19 entries in the array, so one failing class prints 18/19.
            int patchedCount = 0;
            foreach (Type t in patchTypes)
            {
                try
                {
                    // CreateClassProcessor reads the Harmony patch attributes declared on this one
                    // type and applies them.
                    HarmonyInstance.CreateClassProcessor(t).Patch();
                    patchedCount++;
                    Log.LogInfo($"[Core] Successfully patched {t.Name}.");
                }
                catch (Exception ex)
                {
                    Log.LogError($"[Core] Failed to patch {t.Name}: {ex}");
                }
            }
            Log.LogInfo($"[Core] Finished patching {patchedCount}/{patchTypes.Length} core patch modules.");

            // Remove the broken SnowyLib postfix
            try
            {
                // The hand-applied steps from here run in this order, after every class processor
                // above, and each receives the shared HarmonyInstance.
                RoundLifecyclePatch.TryUnpatchBrokenSnowyLib(HarmonyInstance);
            }
            catch (Exception ex)
            {
                Log.LogError($"[RoundLifecycle] Failed to unpatch broken SnowyLib postfix: {ex}");
            }

            // Execute dynamic modpack patches
            try
            {
                ModpackFixes.TryApplyDynamicPatches(HarmonyInstance);
            }
            catch (Exception ex)
            {
                Log.LogError($"[ModpackFixes] Failed to apply dynamic modpack fixes: {ex}");
            }

            // Execute WiderShip + 2StoryShip + ShipWindows compatibility fixes
            try
            {
                WiderShipCompatPatches.TryApplyPatches(HarmonyInstance);
            }
            catch (Exception ex)
            {
                Log.LogError($"[WiderShipCompat] Failed to apply ship compatibility fixes: {ex}");
            }

            // Execute Tartarus teleporter patch
            try
            {
                EntranceFixPatches.TryApplyTartarusTeleporterPatch(HarmonyInstance);
            }
            catch (Exception ex)
            {
                Log.LogError($"[EntranceFix] Failed to apply Tartarus teleporter patch: {ex}");
            }

            // Execute Tartarus quicksand patch
            try
            {
                QuicksandPatches.TryApplyTartarusPatch(HarmonyInstance);
            }
            catch (Exception ex)
            {
                Log.LogError($"[QuicksandRemover] Failed to apply Tartarus quicksand patch: {ex}");
            }

            // Execute Rolling Giant Speed Hooks
            try
            {
                RollingGiantPatches.TryApplySpeedHooks(HarmonyInstance);
            }
            catch (Exception ex)
            {
                Log.LogError($"[RollingGiant] Failed to apply Rolling Giant speed hooks: {ex}");
            }

            // Initialize Entrance Radar
            try
            {
                // This setting and the three below are checked only here in Awake. Changing them
                // later takes effect on the next game start.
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

            // Initialize Unarmed Combat Controller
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

            // Initialize PEAK Ghost System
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

            // Initialize Moon Event Manager heartbeat
            try
            {
                // With the setting off, no moon-event code is started from Awake at all.
                if (Configuration.EnableDynamicMoonEvents.Value)
                {
                    MoonEventManager.EnsureHeartbeat();
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"[MoonEvents] Failed to initialize Dynamic Moon Events: {ex}");
            }

            // The banner runs outside any try/catch and reads several ConfigEntry values, so it
            // depends on Configuration.Init having completed. Lines without a Value lookup print
            // fixed text whatever the settings are.
            Log.LogInfo("================================================================================");
            Log.LogInfo($"DungeonSizeLimiter v{PLUGIN_VERSION} by Veltabex ALL-IN-ONE CORE LOADED SUCCESSFULLY!");
            Log.LogInfo($"  [+] Dungeon Size Clamped to {Configuration.MaxDungeonSizeMultiplier.Value:F2}x");
            Log.LogInfo($"  [+] Facility Entrance Radar (RMB scan trail + door beacon): {(Configuration.EnableEntranceRadar.Value ? "ENABLED" : "DISABLED")}");
            Log.LogInfo("  [+] CPR Field Revive (10s Hold [E], Monster Attraction, 20 HP, 1 Attempt/Orbit): ACTIVE");
            Log.LogInfo($"  [+] Two-Handed Ladder & HL1 Auto-Climbing: {(Configuration.EnableTwoHandedLadders.Value ? "ENABLED" : "DISABLED")}");
            Log.LogInfo($"  [+] Brutal Half-Life Melee & Kick (ALT to Brawl): {(Configuration.EnableUnarmedCombat.Value ? "ENABLED" : "DISABLED")}");
            Log.LogInfo($"  [+] PEAK Ghost System (6DOF Flight, Badges & 3D Proximity Voice): {(Configuration.EnablePeakGhostSystem.Value ? "ENABLED" : "DISABLED")}");
            Log.LogInfo($"  [+] Dynamic Moon Events (32 Planetary Anomalies & Synced Mutators): {(Configuration.EnableDynamicMoonEvents.Value ? "ENABLED" : "DISABLED")}");
            Log.LogInfo("  [+] Moon Hazards (Fire-Lakes, Lava Pits, Tartarus Pits & Custom Hazards): PRESERVED ACTIVE");
            // Reads the alias, which shares its entry with BlockOutsideEnemiesBeforeAfternoon, so
            // it reports that key's value.
            Log.LogInfo($"  [+] Daytime Outside Monster Suppression (<4:00 PM): {(Configuration.BlockOutsideEnemiesBefore4PM.Value ? "ENABLED" : "DISABLED")}");
            Log.LogInfo($"  [+] Infinite Ship Door Power & Timer Removal: {(Configuration.ShipDoorInfinitePower.Value ? "ENABLED" : "DISABLED")}");
            Log.LogInfo($"  [+] Ship Furniture NavMesh Carving & Enemy Barrier: {(Configuration.ShipBlocksEnemies.Value ? "ENABLED" : "DISABLED")}");
            Log.LogInfo($"  [+] WiderShip + 2StoryShip + ShipWindows Terminal Unfreeze: {(Configuration.EnableWiderShipCompatibility.Value ? "ENABLED" : "DISABLED")}");
            Log.LogInfo($"  [+] 55-Moon CrackedTerminal & Scrollbar Fix: {(Configuration.FixAllMoonsInTerminal.Value ? "ENABLED" : "DISABLED")}");
            Log.LogInfo("  [+] Natural Moon Prices & Team-Wipe Locker Protection: ACTIVE");
            Log.LogInfo("  [+] Facility & Fire-Exit Blockage Prevention & DoorLock Safety: ACTIVE");
            Log.LogInfo("  [+] Universal Scrap (265+) & Monster (138+) Dynamic Pools: ACTIVE");
            Log.LogInfo("================================================================================");
        }
    }
}
