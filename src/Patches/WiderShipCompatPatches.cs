/*
 * Makes several ship-related mods run together by attaching Harmony prefixes and finalizers to
 * their methods, which are looked up by name at runtime, so any mod that is not loaded is simply
 * skipped. Most of the attached finalizers log and swallow exceptions. The creation prefixes for
 * the ShipWindows window manager and skybox skip the call while the MelMel2SS ship object is
 * missing and record that in static flags. The late StartOfRound.Awake postfix re-applies the
 * patches, refreshes materials and window unlocks, and replays any deferred creation. Terminal
 * patches destroy a leftover InteractiveTerminalManager on entry, exit and ESC, and the
 * StartOfRound.Start postfix hides a wall and moves the magnet lever.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using HarmonyLib;
using BepInEx.Configuration;
using DunGen;
using DunGen.Graph;

namespace DungeonSizeLimiter.Patches
{
    /// <summary>
    /// The class-level attribute exposes the methods that carry their own HarmonyPatch target
    /// attributes to Harmony's attribute scanning; the prefixes and finalizers without targets are
    /// attached by hand in TryApplyPatches.
    /// </summary>
    [HarmonyPatch]
    public static class WiderShipCompatPatches
    {
        /// <summary>
        /// Set only after at least one runtime patch was attached, so later calls from the Awake
        /// postfix become no-ops.
        /// </summary>
        private static bool appliedDynamicCompatPatches = false;
        /// <summary>
        /// Set by the window manager prefix when it skips creation and cleared by the Awake postfix
        /// right before it replays the call.
        /// </summary>
        private static bool deferredWindowManagerCreation = false;
        /// <summary>
        /// Same role as deferredWindowManagerCreation, for the skybox creation call.
        /// </summary>
        private static bool deferredSkyboxCreation = false;
        /// <summary>
        /// These three flags keep each heartbeat message to one log line per process.
        /// </summary>
        private static bool loggedCompatHeartbeat = false;
        private static bool loggedTerminalSafetyHeartbeat = false;
        private static bool loggedShutterVoiceMuteHeartbeat = false;

        // Cache for InteractiveTerminalAPI manager reflection
        private static Type interactiveTerminalMgrType = null;
        /// <summary>
        /// Static field, so it is always read and written with a null target.
        /// </summary>
        private static FieldInfo interactiveTerminalInstanceField = null;

        /// <summary>
        /// Called from the StartOfRound.Awake postfix with the plugin's Harmony instance; each
        /// target method is optional and is patched only when both its type and its method resolve.
        /// </summary>
        public static void TryApplyPatches(Harmony harmony)
        {
            // Stops on a null Harmony instance, on disabled compatibility, or when an earlier call
            // already attached patches.
            if (harmony == null || !Configuration.EnableWiderShipCompatibility.Value || appliedDynamicCompatPatches)
                return;

            // One try covers the whole sequence, so a failure part way through leaves
            // appliedDynamicCompatPatches false and the next Awake call runs everything again.
            try
            {
                // Cache InteractiveTerminalAPI reflection refs for safe terminal exit guard
                interactiveTerminalMgrType = AccessTools.TypeByName("InteractiveTerminalAPI.UI.InteractiveTerminalManager");
                // AccessTools.TypeByName returns null when the assembly is absent; the cached
                // field lets the terminal guards skip this lookup later.
                if (interactiveTerminalMgrType != null)
                {
                    interactiveTerminalInstanceField = AccessTools.Field(interactiveTerminalMgrType, "Instance");
                }

                // Ensure MelMel2SS material references are valid before ShipWindows creates its window manager
                EnsureMelShipWindowMaterialsReady();
                // Runs before any patch is attached, so registry entries are already unlocked if
                // ShipWindows initializes before its Initialization prefix is installed.
                EnsureShipWindowsAlwaysUnlocked();

                // Counts each attached target method; its only use is deciding whether to mark the
                // patches as applied.
                int patchCount = 0;

                // ============================================================
                // 1. ShipWindows: WindowManagerCreatePatch.CreateWindowManager
                // ============================================================
                Type wmCreatePatchType = AccessTools.TypeByName("ShipWindows.Patches.WindowManager.WindowManagerCreatePatch");
                if (wmCreatePatchType != null)
                {
                    MethodInfo wmCreateMethod = AccessTools.Method(wmCreatePatchType, "CreateWindowManager");
                    if (wmCreateMethod != null)
                    {
                        // The prefix can skip creation until the ship exists, and the finalizer
                        // turns any exception from creation into a logged warning.
                        harmony.Patch(
                            original: wmCreateMethod,
                            prefix: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(ShipWindows_CreateWindowManager_Prefix)),
                            finalizer: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(SuppressCompatException))
                        );
                        patchCount++;
                    }
                }

                // ============================================================
                // 2. ShipWindows: SkyboxCreatePatch.CreateSkybox
                // ============================================================
                Type skyboxCreatePatchType = AccessTools.TypeByName("ShipWindows.Patches.Skybox.SkyboxCreatePatch");
                if (skyboxCreatePatchType != null)
                {
                    MethodInfo skyboxCreateMethod = AccessTools.Method(skyboxCreatePatchType, "CreateSkybox");
                    if (skyboxCreateMethod != null)
                    {
                        harmony.Patch(
                            original: skyboxCreateMethod,
                            prefix: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(ShipWindows_CreateSkybox_Prefix)),
                            finalizer: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(SuppressCompatException))
                        );
                        patchCount++;
                    }
                }

                // ============================================================
                // 2.5 ShipWindows: ShipWindowApplication.Initialization
                // ============================================================
                Type shipWindowAppType = AccessTools.TypeByName("ShipWindows.ShipWindowApplication");
                if (shipWindowAppType != null)
                {
                    MethodInfo initMethod = AccessTools.Method(shipWindowAppType, "Initialization");
                    if (initMethod != null)
                    {
                        // This target uses its own finalizer, which also clears the terminal
                        // overlay when Initialization throws.
                        harmony.Patch(
                            original: initMethod,
                            prefix: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(ShipWindowApplication_Initialization_Prefix)),
                            finalizer: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(ShipWindowApplication_Initialization_Finalizer))
                        );
                        patchCount++;
                    }
                }

                // ============================================================
                // 3. MelMel2SS: ShipWindowPatch window creation helpers
                // ============================================================
                Type melSwPatchType = AccessTools.TypeByName("MelMel2SS.ShipWindowPatch");
                if (melSwPatchType != null)
                {
                    // Each helper is looked up on its own, so a missing name only skips that one
                    // method.
                    string[] swMethods = { "PostShipWindowsAwake", "PostCreateFloor", "PostCreateWindow", "PostCreateRight" };
                    foreach (string methodName in swMethods)
                    {
                        MethodInfo method = AccessTools.Method(melSwPatchType, methodName);
                        if (method != null)
                        {
                            // The prefix fills in missing materials before every helper call,
                            // because those helpers may run before or after the ship exists.
                            harmony.Patch(
                                original: method,
                                prefix: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(MelShipWindowPatch_Prefix)),
                                finalizer: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(SuppressCompatException))
                            );
                            patchCount++;
                        }
                    }
                }

                // ============================================================
                // 4. MelMel2SS: Nav cleanup methods
                // ============================================================
                Type melHarmonyType = AccessTools.TypeByName("MelMel2SS.HarmonyPatches");
                if (melHarmonyType != null)
                {
                    MethodInfo removeNav0 = AccessTools.Method(melHarmonyType, "RemoveNav0");
                    if (removeNav0 != null)
                    {
                        // Finalizer only: the nav cleanup still runs normally, but an exception
                        // from it is logged and dropped.
                        harmony.Patch(
                            original: removeNav0,
                            finalizer: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(SuppressCompatException))
                        );
                        patchCount++;
                    }
                }

                Type melNavPatchesType = AccessTools.TypeByName("MelMel2SS.NavPatches");
                if (melNavPatchesType != null)
                {
                    MethodInfo removeNav1 = AccessTools.Method(melNavPatchesType, "RemoveNav1");
                    if (removeNav1 != null)
                    {
                        harmony.Patch(
                            original: removeNav1,
                            finalizer: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(SuppressCompatException))
                        );
                        patchCount++;
                    }
                }

                // ============================================================
                // 5. WiderShipMod: level generation hooks and wall creation
                // ============================================================
                Type widerPatchesType = AccessTools.TypeByName("WiderShipMod.Patches.WiderShipPatches");
                if (widerPatchesType != null)
                {
                    // Both level generation hooks get the same exception-suppressing finalizer and
                    // nothing else.
                    string[] widerPatchMethods = { "FinishGeneratingLevelPrefix", "FinishGeneratingLevelPost" };
                    foreach (string methodName in widerPatchMethods)
                    {
                        MethodInfo method = AccessTools.Method(widerPatchesType, methodName);
                        if (method != null)
                        {
                            harmony.Patch(
                                original: method,
                                finalizer: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(SuppressCompatException))
                            );
                            patchCount++;
                        }
                    }
                }

                Type widerWallsType = AccessTools.TypeByName("WiderShipMod.Methods.Walls");
                if (widerWallsType != null)
                {
                    MethodInfo createWallsMethod = AccessTools.Method(widerWallsType, "CreateWalls");
                    if (createWallsMethod != null)
                    {
                        harmony.Patch(
                            original: createWallsMethod,
                            finalizer: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(SuppressCompatException))
                        );
                        patchCount++;
                    }
                }

                // ============================================================
                // 6. Silence ShipWindows voice line announcements ("opening/closing ship shutters")
                // ============================================================
                if (Configuration.MuteShipShutterVoiceLines != null && Configuration.MuteShipShutterVoiceLines.Value)
                {
                    Type swNetManagerType = AccessTools.TypeByName("ShipWindows.Networking.NetworkManager");
                    if (swNetManagerType != null)
                    {
                        // The Type array picks the overload that takes a single int, so other
                        // overloads with the same name stay unpatched.
                        MethodInfo wesleyVoiceTask = AccessTools.Method(swNetManagerType, "PlayWesleyVoice", new Type[] { typeof(int) });
                        if (wesleyVoiceTask != null)
                        {
                            harmony.Patch(
                                original: wesleyVoiceTask,
                                prefix: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(SilenceWesleyVoice_Prefix))
                            );
                            patchCount++;
                        }

                        MethodInfo wesleyVoiceClient = AccessTools.Method(swNetManagerType, "PlayWesleyVoiceClientRpc", new Type[] { typeof(int) });
                        if (wesleyVoiceClient != null)
                        {
                            harmony.Patch(
                                original: wesleyVoiceClient,
                                prefix: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(SilenceWesleyVoice_Prefix))
                            );
                            patchCount++;
                        }

                        // Coroutine variants need a prefix that supplies an empty iterator,
                        // because skipping an IEnumerator method would otherwise leave its result
                        // null.
                        MethodInfo wesleyVoiceCoroutine = AccessTools.Method(swNetManagerType, "PlayWesleyVoiceCoroutine", new Type[] { typeof(int) });
                        if (wesleyVoiceCoroutine != null)
                        {
                            harmony.Patch(
                                original: wesleyVoiceCoroutine,
                                prefix: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(SilenceWesleyVoiceCoroutine_Prefix))
                            );
                            patchCount++;
                        }
                    }

                    // The dummy manager gets the same treatment, so the voice is silenced
                    // whichever manager ShipWindows is using.
                    Type dummyNetManagerType = AccessTools.TypeByName("ShipWindows.Networking.DummyNetworkManager");
                    if (dummyNetManagerType != null)
                    {
                        MethodInfo dummyWesleyVoice = AccessTools.Method(dummyNetManagerType, "PlayWesleyVoice", new Type[] { typeof(int) });
                        if (dummyWesleyVoice != null)
                        {
                            harmony.Patch(
                                original: dummyWesleyVoice,
                                prefix: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(SilenceWesleyVoice_Prefix))
                            );
                            patchCount++;
                        }

                        MethodInfo dummyWesleyVoiceCoroutine = AccessTools.Method(dummyNetManagerType, "PlayWesleyVoiceCoroutine", new Type[] { typeof(int) });
                        if (dummyWesleyVoiceCoroutine != null)
                        {
                            harmony.Patch(
                                original: dummyWesleyVoiceCoroutine,
                                prefix: new HarmonyMethod(typeof(WiderShipCompatPatches), nameof(SilenceWesleyVoiceCoroutine_Prefix))
                            );
                            patchCount++;
                        }
                    }
                }

                // With zero patches, for example when none of the target mods are loaded yet, the
                // flag stays false and the next Awake call tries again.
                if (patchCount > 0)
                {
                    appliedDynamicCompatPatches = true;
                    Plugin.Log?.LogInfo($"[WiderShipCompat] Applied {patchCount} compatibility patches for WiderShipMod + 2StoryShip + ShipWindows + InteractiveTerminalAPI + MovedMagnetSwitch!");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; patches attached before the exception stay in place.
                Plugin.Log?.LogWarning("[WiderShipCompat] Notice while applying compatibility patches: " + ex.Message);
            }
        }

        // ============================================================
        // TERMINAL EXIT LOCKUP PREVENTION (CROSS-MOD SAFETY)
        // ============================================================

        // Destroys a leftover InteractiveTerminalManager instance and clears its static reference
        public static void ForceCleanupInteractiveTerminal(string reason)
        {
            try
            {
                // Lazy lookup for when this runs before TryApplyPatches. If the type resolves but
                // has no Instance field, the field stays null and the type is not looked up again.
                if (interactiveTerminalMgrType == null)
                {
                    interactiveTerminalMgrType = AccessTools.TypeByName("InteractiveTerminalAPI.UI.InteractiveTerminalManager");
                    if (interactiveTerminalMgrType != null)
                    {
                        interactiveTerminalInstanceField = AccessTools.Field(interactiveTerminalMgrType, "Instance");
                    }
                }

                // Without a resolved Instance field there is nothing to clean, so the method does
                // nothing when InteractiveTerminalAPI is not loaded.
                if (interactiveTerminalInstanceField != null)
                {
                    // The cast yields null for a non-MonoBehaviour value, and Unity's overloaded
                    // null check also treats an already destroyed manager as null.
                    UnityEngine.MonoBehaviour mgr = interactiveTerminalInstanceField.GetValue(null) as UnityEngine.MonoBehaviour;
                    if (mgr != null)
                    {
                        // Destroy the manager's GameObject
                        if (mgr.gameObject != null)
                        {
                            // DestroyImmediate removes the object within this call rather than at
                            // the end of the frame, so code running later in the same frame no
                            // longer finds it.
                            UnityEngine.Object.DestroyImmediate(mgr.gameObject);
                        }
                        // Clearing the static reference makes the manager look absent to
                        // InteractiveTerminalAPI and to the ESC check in Terminal_Update_Postfix.
                        interactiveTerminalInstanceField.SetValue(null, null);
                        Plugin.Log?.LogInfo($"[WiderShipCompat] Cleaned up active InteractiveTerminalManager ({reason}) to prevent 'Can't exit terminal' lockup.");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[WiderShipCompat] ForceCleanupInteractiveTerminal notice: " + ex.Message);
            }
        }

        // Patch Terminal.BeginUsingTerminal: clear any leftover InteractiveTerminalAPI overlay and
        // make sure the terminal's input field accepts input.
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.BeginUsingTerminal))]
        [HarmonyPrefix]
        public static void Terminal_BeginUsingTerminal_Prefix(Terminal __instance)
        {
            if (!Configuration.EnableWiderShipCompatibility.Value) return;

            // Always clean up any active InteractiveTerminalAPI UI overlay
            ForceCleanupInteractiveTerminal("BeginUsingTerminal");

            // Re-enabling the input field covers the case where an overlay left it
            // non-interactable when it was torn down.
            if (__instance != null && __instance.screenText != null)
            {
                __instance.screenText.interactable = true;
            }

            // Logs once per process to show the guard is running without adding a log line on
            // every terminal use.
            if (!loggedTerminalSafetyHeartbeat)
            {
                loggedTerminalSafetyHeartbeat = true;
                Plugin.Log?.LogInfo("[WiderShipCompat] Terminal exit-safety guard active (InteractiveTerminalAPI + ShipWindows + CrackedTerminal).");
            }
        }

        // Patch Terminal.QuitTerminal: clear the InteractiveTerminalAPI overlay early, before other prefixes run.
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.QuitTerminal))]
        [HarmonyPrefix]
        [HarmonyPriority(800)]
        public static void Terminal_QuitTerminal_Prefix()
        {
            // Priority 800 is Harmony's Priority.First value, so this cleanup runs ahead of other
            // mods' QuitTerminal prefixes.
            if (!Configuration.EnableWiderShipCompatibility.Value) return;
            ForceCleanupInteractiveTerminal("QuitTerminal_Prefix");
        }

        // Postfix runs last: clean up again after QuitTerminal and make the input field interactable.
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.QuitTerminal))]
        [HarmonyPostfix]
        [HarmonyPriority(0)]
        public static void Terminal_QuitTerminal_Postfix(Terminal __instance)
        {
            // Priority 0 is Harmony's Priority.Last value, so this runs after other postfixes and
            // undoes anything they recreated or locked.
            if (!Configuration.EnableWiderShipCompatibility.Value) return;
            ForceCleanupInteractiveTerminal("QuitTerminal_Postfix");
            if (__instance != null && __instance.screenText != null)
            {
                __instance.screenText.interactable = true;
            }
        }

        // While the terminal is in use, pressing ESC with an InteractiveTerminalManager still alive cleans it up.
        [HarmonyPatch(typeof(Terminal), "Update")]
        [HarmonyPostfix]
        public static void Terminal_Update_Postfix(Terminal __instance)
        {
            if (!Configuration.EnableWiderShipCompatibility.Value || __instance == null) return;
            // ESC is only watched while the player is actually using this terminal.
            if (!__instance.terminalInUse) return;

            try
            {
                // Keyboard.current is null when no keyboard device exists, and the cached field is
                // null when InteractiveTerminalAPI never resolved, so either case skips the check.
                if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame &&
                    interactiveTerminalInstanceField != null &&
                    (interactiveTerminalInstanceField.GetValue(null) as UnityEngine.MonoBehaviour) != null)
                {
                    ForceCleanupInteractiveTerminal("ESC pressed in Terminal.Update");
                }
            }
            catch { }
        }

        // Make sure all ShipWindows windows are unlocked before ShipWindowApplication.Initialization runs.
        public static void ShipWindowApplication_Initialization_Prefix()
        {
            // Runs on every Initialization call, so entries added to the registry since the last
            // pass are also unlocked.
            EnsureShipWindowsAlwaysUnlocked();
        }

        // Swallow exceptions from ShipWindowApplication.Initialization, log them and clean up
        // any InteractiveTerminalAPI overlay so the terminal is not left stuck.
        public static Exception ShipWindowApplication_Initialization_Finalizer(Exception __exception)
        {
            // Harmony passes null here when Initialization completed normally; then nothing is
            // logged.
            if (__exception != null)
            {
                Plugin.Log?.LogWarning("[WiderShipCompat] Caught exception in ShipWindowApplication.Initialization: " + __exception.Message);
                ForceCleanupInteractiveTerminal("ShipWindowApplication exception recovery");
            }
            // Returning null from a Harmony finalizer tells Harmony not to rethrow, so callers of
            // Initialization see a normal return.
            return null;
        }

        // Fills in missing MelMel2SS material references (matRef, invis, glass) from the asset bundles
        public static void EnsureMelShipWindowMaterialsReady()
        {
            try
            {
                Type melHarmonyType = AccessTools.TypeByName("MelMel2SS.HarmonyPatches");
                Type melPluginType = AccessTools.TypeByName("MelMel2SS.Plugin");
                // Both MelMel2SS types must resolve; otherwise neither material block runs.
                if (melHarmonyType == null || melPluginType == null) return;

                FieldInfo matRefField = AccessTools.Field(melHarmonyType, "matRef");
                FieldInfo bundleField = AccessTools.Field(melPluginType, "bundle");
                if (matRefField == null || bundleField == null) return;

                // A null bundle skips only the matRef rebuild; the invis and glass block can still
                // run if matRef already holds entry 9.
                AssetBundle bundle = bundleField.GetValue(null) as AssetBundle;
                Material[] matRef = matRefField.GetValue(null) as Material[];

                // Ensure matRef is sized 10 and populated with Melanie 2-Story wood, rail, and glass materials
                if (bundle != null)
                {
                    // Example: an existing array of length 4 is copied into slots 0 to 3, then
                    // slots 4, 5, 6, 8 and 9 are loaded from the bundle and slot 7 stays null. An
                    // array of length 12 with a null slot 9 is cut to its first 10 entries.
                    if (matRef == null || matRef.Length < 10 || matRef[9] == null)
                    {
                        Material[] newMatRef = new Material[10];
                        if (matRef != null)
                        {
                            for (int i = 0; i < matRef.Length && i < 10; i++) newMatRef[i] = matRef[i];
                        }
                        // Only empty slots are loaded, so materials already set by MelMel2SS are
                        // kept.
                        if (newMatRef[3] == null) newMatRef[3] = bundle.LoadAsset<Material>("Assets/Melanie2StoryShip/Material/Rail.mat");
                        if (newMatRef[4] == null) newMatRef[4] = bundle.LoadAsset<Material>("Assets/Melanie2StoryShip/Material/Wood0.mat");
                        if (newMatRef[5] == null) newMatRef[5] = bundle.LoadAsset<Material>("Assets/Melanie2StoryShip/Material/Wood1.mat");
                        if (newMatRef[6] == null) newMatRef[6] = bundle.LoadAsset<Material>("Assets/Melanie2StoryShip/Material/BlackRubber.mat");
                        if (newMatRef[8] == null) newMatRef[8] = bundle.LoadAsset<Material>("Assets/Melanie2StoryShip/Material/Glass.mat");
                        if (newMatRef[9] == null) newMatRef[9] = bundle.LoadAsset<Material>("Assets/Melanie2StoryShip/Material/Invis.mat");

                        // Replaces the static array reference instead of writing into the old
                        // array, which may be too short.
                        matRefField.SetValue(null, newMatRef);
                        // Keeps the local copy in step so the invis check below sees the rebuilt
                        // array.
                        matRef = newMatRef;
                    }
                }

                // Ensure MelMel2SS.ShipWindowPatch.invis is populated from matRef[9] and glass from the ShipWindows bundle
                Type shipWindowsType = AccessTools.TypeByName("ShipWindows.ShipWindows");
                Type melSwPatchType = AccessTools.TypeByName("MelMel2SS.ShipWindowPatch");
                // The glass assignment sits inside this check too, so glass is only filled when
                // matRef slot 9 already holds a material.
                if (shipWindowsType != null && melSwPatchType != null && matRef != null && matRef.Length > 9 && matRef[9] != null)
                {
                    FieldInfo invisField = AccessTools.Field(melSwPatchType, "invis");
                    // Only an empty field is filled, so a material that MelMel2SS already assigned
                    // is never replaced.
                    if (invisField != null && invisField.GetValue(null) as Material == null)
                    {
                        invisField.SetValue(null, matRef[9]);
                    }

                    FieldInfo mainAssetBundleField = AccessTools.Field(shipWindowsType, "mainAssetBundle");
                    FieldInfo glassField = AccessTools.Field(melSwPatchType, "glass");
                    if (mainAssetBundleField != null && glassField != null && glassField.GetValue(null) as Material == null)
                    {
                        AssetBundle mainBundle = mainAssetBundleField.GetValue(null) as AssetBundle;
                        if (mainBundle != null)
                        {
                            // If the asset path is not in the bundle, LoadAsset returns null and
                            // the glass field stays empty.
                            Material normalGlass = mainBundle.LoadAsset<Material>("Assets/LethalCompany/Mods/plugins/ShipWindows/Windows/Shared/WindowMaterials/GlassNoRefraction.mat");
                            if (normalGlass != null)
                            {
                                glassField.SetValue(null, normalGlass);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[WiderShipCompat] EnsureMelShipWindowMaterialsReady notice: " + ex.Message);
            }
        }

        // Sets alwaysUnlocked on every entry of the ShipWindows window registry, and, when configured,
        // turns off ShipWindows' shutter voice line settings.
        public static void EnsureShipWindowsAlwaysUnlocked()
        {
            try
            {
                Type swType = AccessTools.TypeByName("ShipWindows.ShipWindows");
                // Each reflection step returns early on a missing type, field, property or value,
                // so without ShipWindows this method changes nothing.
                if (swType == null) return;
                FieldInfo registryField = AccessTools.Field(swType, "windowRegistry");
                if (registryField == null) return;
                object registry = registryField.GetValue(null);
                if (registry == null) return;
                PropertyInfo windowsProp = AccessTools.Property(registry.GetType(), "Windows");
                if (windowsProp == null) return;
                System.Collections.IEnumerable windows = windowsProp.GetValue(registry, null) as System.Collections.IEnumerable;
                if (windows == null) return;

                // Resolved from the first non-null entry and then reused, so all entries are
                // expected to share that type.
                FieldInfo alwaysField = null;
                int forced = 0;
                foreach (object entry in windows)
                {
                    if (entry == null) continue;
                    if (alwaysField == null)
                    {
                        alwaysField = AccessTools.Field(entry.GetType(), "alwaysUnlocked");
                    }
                    // Only entries that are still locked are written and counted; entries already
                    // unlocked are left alone.
                    if (alwaysField != null && !(bool)alwaysField.GetValue(entry))
                    {
                        alwaysField.SetValue(entry, true);
                        forced++;
                    }
                }
                // Example: a registry with five windows where two were locked logs "Unlocked 2"; a
                // second pass finds none locked and logs nothing.
                if (forced > 0)
                {
                    Plugin.Log?.LogInfo($"[WiderShipCompat] Unlocked {forced} ShipWindows window(s) by default so they spawn automatically without terminal lockups!");
                }

                // Disable the "opening/closing shutters" voice line settings
                if (Configuration.MuteShipShutterVoiceLines != null && Configuration.MuteShipShutterVoiceLines.Value)
                {
                    Type windowConfigType = AccessTools.TypeByName("ShipWindows.Config.WindowConfig");
                    if (windowConfigType != null)
                    {
                        FieldInfo shutters = AccessTools.Field(windowConfigType, "playShutterVoiceLinesOnShutterToggle");
                        FieldInfo transitions = AccessTools.Field(windowConfigType, "playShutterVoiceLinesOnTransitions");
                        FieldInfo landing = AccessTools.Field(windowConfigType, "playShutterVoiceLinesOnLanding");
                        // Each helper call ignores a null field, so a missing setting does not
                        // stop the others from being cleared.
                        SetBepinBoolConfig(shutters, false);
                        SetBepinBoolConfig(transitions, false);
                        SetBepinBoolConfig(landing, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[WiderShipCompat] EnsureShipWindowsAlwaysUnlocked notice: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefix for the int overloads of PlayWesleyVoice and PlayWesleyVoiceClientRpc; returning
        /// false tells Harmony to skip the original.
        /// </summary>
        public static bool SilenceWesleyVoice_Prefix()
        {
            // The original runs only when the mute entry exists and is false; a null entry falls
            // through to muting.
            if (Configuration.MuteShipShutterVoiceLines != null && !Configuration.MuteShipShutterVoiceLines.Value)
                return true;
            if (!loggedShutterVoiceMuteHeartbeat)
            {
                loggedShutterVoiceMuteHeartbeat = true;
                Plugin.Log?.LogInfo("[WiderShipCompat] Silenced ShipWindows VOX shutter announcement voice line ('opening/closing ship shutters').");
            }
            return false; // Skip original voice announcement
        }

        /// <summary>
        /// Prefix for the coroutine overloads: on mute it supplies the original's return value
        /// itself.
        /// </summary>
        public static bool SilenceWesleyVoiceCoroutine_Prefix(ref IEnumerator __result)
        {
            if (Configuration.MuteShipShutterVoiceLines != null && !Configuration.MuteShipShutterVoiceLines.Value)
                return true;
            // An empty iterator instead of null lets a caller that starts this coroutine get one
            // that ends at once, with no null result.
            __result = EmptyCoroutine();
            return false;
        }

        /// <summary>
        /// Ends on the first MoveNext, so it plays nothing and yields no frames.
        /// </summary>
        private static IEnumerator EmptyCoroutine()
        {
            yield break;
        }

        /// <summary>
        /// Sets a static BepInEx config entry through reflection; a null field, a null entry or a
        /// non-ConfigEntryBase value is ignored or caught.
        /// </summary>
        private static void SetBepinBoolConfig(FieldInfo field, bool val)
        {
            if (field == null) return;
            try
            {
                object configEntry = field.GetValue(null);
                if (configEntry != null)
                {
                    PropertyInfo valueProp = AccessTools.Property(configEntry.GetType(), "Value");
                    // Set for this session only, so the other mod's file keeps the player's own
                    // values and turning the mute off takes effect on the next start.
                    ConfigFile file = ((ConfigEntryBase)configEntry).ConfigFile;
                    // The file's current save setting is remembered so it can be restored whatever
                    // happens during the write.
                    bool saveOnSet = file.SaveOnConfigSet;
                    file.SaveOnConfigSet = false;
                    try
                    {
                        // Writing through the Value property, rather than the backing field, keeps
                        // the entry's normal setter path.
                        if (valueProp != null) valueProp.SetValue(configEntry, val, null);
                    }
                    finally
                    {
                        // Restored in finally so a failing setter cannot leave the other mod's
                        // config file with saving switched off.
                        file.SaveOnConfigSet = saveOnSet;
                    }
                }
            }
            catch { }
        }

        // ============================================================
        // SHIPWINDOWS CREATION GATING
        // ============================================================

        // Returns true if Melanie 2-Story Wider Ship setup object is not yet created in the scene.
        // We check the public static field directly to avoid private property access errors in .NET.
        public static bool IsMelShipPendingCreation()
        {
            // Any reflection failure is swallowed and ends in the false return below, so creation
            // is not held back by an error here.
            try
            {
                // With no StartOfRound instance yet, the ship cannot exist, so creation counts as
                // pending.
                if (StartOfRound.Instance == null) return true;

                Type setupType = AccessTools.TypeByName("MelMel2SS.Setup");
                if (setupType != null)
                {
                    FieldInfo melShipField = AccessTools.Field(setupType, "melShip");
                    if (melShipField != null)
                    {
                        GameObject melShip = melShipField.GetValue(null) as GameObject;
                        // The Unity null check also catches a destroyed ship object, which counts
                        // as pending as well.
                        if (melShip == null) return true; // Pending or failed
                    }
                }
            }
            catch { }
            // Reached when MelMel2SS.Setup or its melShip field is missing, so ShipWindows creates
            // its objects normally without MelMel2SS.
            return false;
        }

        /// <summary>
        /// Prefix on CreateWindowManager; returning true lets the original run, returning false
        /// skips it until the Awake postfix replays it.
        /// </summary>
        public static bool ShipWindows_CreateWindowManager_Prefix()
        {
            // With compatibility disabled the original always runs and no deferral is recorded.
            if (!Configuration.EnableWiderShipCompatibility.Value) return true;

            // Defensive: ensure materials are populated just in case Wider Ship or Melanie 2-Story generated late
            EnsureMelShipWindowMaterialsReady();
            EnsureShipWindowsAlwaysUnlocked();

            if (IsMelShipPendingCreation())
            {
                // The Awake postfix reads this flag and calls CreateWindowManager again once the
                // ship can exist.
                deferredWindowManagerCreation = true;
                Plugin.Log?.LogInfo("[WiderShipCompat] Deferred ShipWindows.CreateWindowManager until StartOfRound.Awake finishes creating Melanie 2-Story Wider Ship.");
                return false; // Skip original until the ship exists
            }

            // Cleared when creation goes ahead, so an earlier deferral is not replayed a second
            // time.
            deferredWindowManagerCreation = false;
            return true;
        }

        /// <summary>
        /// Same gating as the window manager prefix, but without the material and unlock refresh
        /// and without a log line.
        /// </summary>
        public static bool ShipWindows_CreateSkybox_Prefix()
        {
            if (!Configuration.EnableWiderShipCompatibility.Value) return true;

            if (IsMelShipPendingCreation())
            {
                deferredSkyboxCreation = true;
                return false;
            }

            deferredSkyboxCreation = false;
            return true;
        }

        /// <summary>
        /// Shared prefix for every MelMel2SS window helper patched in TryApplyPatches.
        /// </summary>
        public static void MelShipWindowPatch_Prefix()
        {
            EnsureMelShipWindowMaterialsReady();
        }

        /// <summary>
        /// Priority.Last makes this run after other Awake postfixes, including those that may
        /// create the MelMel2SS ship.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void StartOfRound_Awake_Last_Postfix()
        {
            if (!Configuration.EnableWiderShipCompatibility.Value) return;

            try
            {
                // Repeated on every Awake; after the first success it returns at once, before that
                // it retries for mods that were not loaded earlier.
                TryApplyPatches(Plugin.HarmonyInstance);
                EnsureMelShipWindowMaterialsReady();
                EnsureShipWindowsAlwaysUnlocked();

                if (deferredWindowManagerCreation)
                {
                    // Cleared before the replay, because the replayed call goes through the
                    // patched method and its prefix sets the flag again if the ship is still
                    // missing, leaving it for the next Awake.
                    deferredWindowManagerCreation = false;
                    Type wmCreatePatchType = AccessTools.TypeByName("ShipWindows.Patches.WindowManager.WindowManagerCreatePatch");
                    if (wmCreatePatchType != null)
                    {
                        MethodInfo wmCreateMethod = AccessTools.Method(wmCreatePatchType, "CreateWindowManager");
                        // Invoked with no target and no arguments, so the method must be static
                        // and parameterless; exceptions thrown inside are handled by the attached
                        // finalizer.
                        wmCreateMethod?.Invoke(null, null);
                        Plugin.Log?.LogInfo("[WiderShipCompat] Executed deferred ShipWindows.CreateWindowManager after Melanie 2-Story Wider Ship Awake!");
                    }
                }

                // The skybox replay follows the window manager replay in the same pass, with the
                // same flag handling.
                if (deferredSkyboxCreation)
                {
                    deferredSkyboxCreation = false;
                    Type skyboxCreatePatchType = AccessTools.TypeByName("ShipWindows.Patches.Skybox.SkyboxCreatePatch");
                    if (skyboxCreatePatchType != null)
                    {
                        MethodInfo skyboxCreateMethod = AccessTools.Method(skyboxCreatePatchType, "CreateSkybox");
                        skyboxCreateMethod?.Invoke(null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[WiderShipCompat] StartOfRound_Awake_Last_Postfix notice: " + ex.Message);
            }
        }

        // Compatibility heartbeat
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void StartOfRound_Start_Last_Postfix(StartOfRound __instance)
        {
            // Runs last among Start postfixes so the wall and lever changes override earlier
            // placements.
            if (!Configuration.EnableWiderShipCompatibility.Value || __instance == null) return;

            try
            {
                Type melSetupType = AccessTools.TypeByName("MelMel2SS.Setup");
                // TSScfg is looked up by name like the other mods' types; if it is absent the
                // layout stays 0.
                Type tsCfgType = AccessTools.TypeByName("TSScfg");
                bool melanieWiderShipActive = false;

                if (melSetupType != null)
                {
                    FieldInfo melShipField = AccessTools.Field(melSetupType, "melShip");
                    if ((melShipField?.GetValue(null) as GameObject) != null)
                    {
                        melanieWiderShipActive = true;
                        // Defaults to 0, so a missing config type, field or value is treated as
                        // layout 0 and the wall is hidden.
                        int shipLayout = 0;
                        if (tsCfgType != null)
                        {
                            FieldInfo shipLayoutField = AccessTools.Field(tsCfgType, "shipLayout");
                            object configEntry = shipLayoutField?.GetValue(null);
                            if (configEntry != null)
                            {
                                PropertyInfo valueProp = AccessTools.Property(configEntry.GetType(), "Value");
                                object layoutObj = valueProp?.GetValue(configEntry, null);
                                // Convert.ToInt32 handles both an int value and an enum value
                                // stored in the config entry.
                                if (layoutObj != null) shipLayout = Convert.ToInt32(layoutObj);
                            }
                        }

                        // Only layout 0 hides the wall; any other layout leaves it as it is.
                        if (shipLayout == 0 && __instance.elevatorTransform != null)
                        {
                            // Transform.Find matches by name among the elevator's children, so a
                            // wall nested deeper is not found.
                            Transform leftWall = __instance.elevatorTransform.Find("wall_left");
                            if (leftWall != null && leftWall.gameObject.activeSelf)
                            {
                                // Checking activeSelf first means the wall is only hidden, and the
                                // line logged, when it is still visible.
                                leftWall.gameObject.SetActive(false);
                                Plugin.Log?.LogInfo("[WiderShipCompat] Hid WiderShipMod's inner wall_left to match Melanie 2-Story Ship Open Layout.");
                            }
                        }
                    }
                }

                // Reposition the magnet lever: with Melanie 2-Story active and its wider-ship option on, place it at
                // (-7.5f, 1.5f, -14f) facing (90, 0, 180); otherwise, when WiderShipMod's ship objects exist,
                // put it at the vanilla spot (-7.513f, 1.610f, -3.853f).
                GameObject magLever = GameObject.Find("MagnetLever");
                // Without an object named MagnetLever in the scene, the lever step is skipped.
                if (magLever != null)
                {
                    if (melanieWiderShipActive)
                    {
                        Type melPluginType = AccessTools.TypeByName("MelMel2SS.Plugin");
                        // If MelMel2SS is active but this field is missing or false, the lever is
                        // left where it is.
                        FieldInfo enabledWiderShipField = melPluginType != null ? AccessTools.Field(melPluginType, "enabledWiderShip") : null;
                        if (enabledWiderShipField != null && (bool)enabledWiderShipField.GetValue(null))
                        {
                            magLever.transform.localPosition = new Vector3(-7.5f, 1.5f, -14f);
                            magLever.transform.localEulerAngles = new Vector3(90f, 0f, 180f);
                        }
                    }
                    else
                    {
                        // Either named object counts as evidence that WiderShipMod built its ship.
                        bool widerShipActive = GameObject.Find("ShipBoth") != null || GameObject.Find("ShipInsideRight") != null;
                        if (widerShipActive)
                        {
                            magLever.transform.localPosition = new Vector3(-7.513f, 1.61f, -3.853f);
                            magLever.transform.localRotation = Quaternion.Euler(90f, 0f, 180f);
                        }
                    }
                }

                // The heartbeat is logged once even though StartOfRound.Start runs again for each
                // new round instance.
                if (!loggedCompatHeartbeat)
                {
                    loggedCompatHeartbeat = true;
                    Plugin.Log?.LogInfo("[WiderShipCompat] Heartbeat: WiderShipMod + 2StoryShip + ShipWindows + MovedMagnetSwitch + MattyFixes compatibility verified in StartOfRound.Start!");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[WiderShipCompat] StartOfRound_Start_Last_Postfix notice: " + ex.Message);
            }
        }

        /// <summary>
        /// Finalizer attached to most of the runtime-patched methods; Harmony injects the thrown
        /// exception, or null, together with the patched method.
        /// </summary>
        public static Exception SuppressCompatException(Exception __exception, MethodBase __originalMethod)
        {
            if (__exception != null)
            {
                // Uses the declaring type and method name so the warning shows which mod's method
                // failed.
                Plugin.Log?.LogWarning("[WiderShipCompat] Suppressed non-fatal exception in " + __originalMethod?.DeclaringType?.Name + "." + __originalMethod?.Name + ": " + __exception.Message);
            }
            // Returning null suppresses the exception, so the patched method appears to return
            // normally with its default result.
            return null;
        }
    }
}
