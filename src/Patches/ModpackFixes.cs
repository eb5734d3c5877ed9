using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using BepInEx;
using DunGen;
using TMPro;

namespace DungeonSizeLimiter.Patches {

    /// <summary>
    /// Active modpack compatibility fixes, DawnLib global item/enemy weight pools, and LethalLevelLoader terminal swap support!
    /// </summary>
    [HarmonyPatch]
    public static class ModpackFixes
    {
        /// <summary>
        /// Set once both DawnLib handler types were found and the block ran, even if some of their
        /// four methods were missing. While the types are absent it stays false, so a later
        /// TryApplyDynamicPatches call retries.
        /// </summary>
        private static bool appliedDawnPatches = false;
        /// <summary>
        /// Set once the CrackedTerminal Ship type was found, whether or not each of its methods and
        /// the Ui, Page and MoonsPage types were, so methods missing at that moment are not looked
        /// up again.
        /// </summary>
        private static bool appliedCrackedTerminalPatch = false;
        /// <summary>
        /// Route confirm nodes made at runtime for levels that have no real one, keyed by levelID,
        /// so each repeated Moons call reuses the same ScriptableObject instead of creating
        /// another.
        /// </summary>
        private static readonly Dictionary<int, TerminalNode> synthesizedRouteNodes = new Dictionary<int, TerminalNode>();
        /// <summary>
        /// Scrap objects whose Item was swapped by the despawn prefix; the postfix walks this list
        /// to undo the swap and then clears it.
        /// </summary>
        private static readonly List<GrabbableObject> temporarilyProtectedLockerItems = new List<GrabbableObject>();
        // The shared Item of each protected item, which gets a copy of its own for the despawn.
        private static readonly Dictionary<GrabbableObject, Item> lockerItemSharedProperties = new Dictionary<GrabbableObject, Item>();
        /// <summary>
        /// Set only after the selection method was actually patched; the block is not entered while
        /// the configured chance is 100 or more.
        /// </summary>
        private static bool appliedRandomInteriorsPatch = false;
        /// <summary>
        /// These four flags each mark one unpatch or suppression step as done, so repeated
        /// TryApplyDynamicPatches calls do not repeat it.
        /// </summary>
        private static bool unpatchedLcr2 = false;
        private static bool unpatchedFreeMoons = false;
        private static bool unpatchedScp4666 = false;
        private static bool unpatchedSnowyLib = false;
        /// <summary>
        /// True after the first BuildGlobalPools run; the Ensure methods build lazily only while it
        /// is false or their pool is empty.
        /// </summary>
        private static bool poolsBuilt = false;
        /// <summary>
        /// Each heartbeat flag lets its diagnostic line be logged once while the process runs.
        /// </summary>
        private static bool loggedScrapHeartbeat = false;
        private static bool loggedMonsterHeartbeat = false;
        private static bool loggedScrollHeartbeat = false;
        private static bool loggedMoonsHeartbeat = false;
        private static bool loggedAllStoreHeartbeat = false;

        // Authentic vanilla moon buy prices fallback catalogue
        private static readonly Dictionary<string, int> naturalMoonPriceFallbacks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "85 Rend", 550 },
            { "7 Dine", 600 },
            { "8 Titan", 700 },
            { "68 Artifice", 1500 },
            { "5 Embrion", 150 },
            { "52 Desperation", 300 },
            { "30 Row", 800 },
            { "154 Thrive", 600 },
            { "62 Lithium", 1200 },
            { "276 Makron", 350 },
            { "6 Mazon", 400 },
            { "186 Praetor", 800 },
            { "161 Rockwell", 200 },
            { "646 Ultimatum", 1500 },
            { "67 Funland", 750 },
            { "196 Baykal", 500 },
            { "234 Oldred", 300 },
            { "96 Calypso", 670 },
            { "153714Gratar", 1500 },
            { "134Gratar", 1500 },
            { "Gratar", 1500 },
            { "72019 StarlancerZero", 800 },
            { "44 Atlantica", 1000 },
            { "46 Infernis", 500 },
            { "36 Gloom", 300 },
            { "69Koblana", 100 },
            { "Koblana", 100 },
            { "715 Junic", 1000 },
            { "152 Fairmont", 30 },
            { "842 Polarus", 1850 },
            { "727 Squat", 375 },
            { "18Filitrios", 60 },
            { "Filitrios", 60 },
            { "129 Galetry", 800 },
            { "281 Amarok", 600 },
            { "94 Cubatres", 120 },
            { "359 Cosmocos", 2100 },
            { "476 Taldor", 450 }
        };
        // Global Item & Enemy Pool System! Dynamically captures every floor scrap item and monster across all moons
        private static readonly Dictionary<Item, int> globalScrapWeights = new Dictionary<Item, int>();
        /// <summary>
        /// Like the scrap weights, each enemy category has its own weight map, so
        /// EnsureLevelHasAllMonsters can fill the matching list of a level. BuildGlobalPools never
        /// clears these maps and only adds or raises entries, so a weight once stored never drops
        /// and an enemy once pooled stays pooled.
        /// </summary>
        private static readonly Dictionary<EnemyType, int> globalInsideEnemies = new Dictionary<EnemyType, int>();
        private static readonly Dictionary<EnemyType, int> globalOutsideEnemies = new Dictionary<EnemyType, int>();
        private static readonly Dictionary<EnemyType, int> globalDaytimeEnemies = new Dictionary<EnemyType, int>();

        /// <summary>
        /// IsExcludedScrap compares both the asset name and the display itemName against this set,
        /// ignoring case, and keeps matches out of the scrap pool.
        /// </summary>
        private static readonly HashSet<string> excludedInternalScrapNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Body", "RagdollGrabbableObject",
            "Apparatice", "Apparatus", "LungApparatus", "LungApparatusTurnedOff",
            "Hive", "RedLocustHive",                                               // Circuit Bees Hive
            "Key", "Sticky note", "StickyNoteItem", "Clipboard", "ClipboardItem",
            "Shotgun", "Kitchen knife", "KnifeItem"
        };

        /// <summary>
        /// IsExcludedEnemy compares asset name and enemyName against this set, ignoring case; it
        /// separately rejects any name or prefab name containing "4666" or "yule".
        /// </summary>
        private static readonly HashSet<string> excludedInternalEnemyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Red pill", "RedPillEnemyType",
            "Lasso", "LassoMan",
            "Whistleblower", "SCP-323-1",
            "SCP-427-1", "Revenant",
            "SCP4666", "SCP-4666", "4666", "Yule", "YuleMan", "The Yule Man"       // SCP-4666 The Yule Man
        };

        // Level IDs of moons locked by campaign progression
        private static readonly HashSet<int> cachedLockedMoonLevelIDs = new HashSet<int>();
        /// <summary>
        /// Starting at -10 puts the first refresh outside the two-second throttle window.
        /// </summary>
        private static float lastLockedMoonRefreshTime = -10f;

        /// <summary>
        /// Given as a Harmony prefix, returning false makes Harmony skip the body of the patched
        /// method, so it never runs its own code.
        /// </summary>
        public static bool SuppressMethodPrefix()
        {
            return false; // skip original method
        }

        /// <summary>
        /// Scans the current AppDomain for late-injected mod compatibility plugins (like CrackedTerminal, DawnLib, LethalLevelLoader)
        /// and safely patches them dynamically at runtime to eliminate argument mismatches and crashes!
        /// </summary>
        public static void TryApplyDynamicPatches(Harmony harmony)
        {
            // Every block below has its own done-flag and try/catch, so one mod's failing hook
            // does not stop the others, and a block that throws before setting its flag is tried
            // again on the next call.
            if (harmony == null) return;

            // Wider ship compatibility patches
            WiderShipCompatPatches.TryApplyPatches(harmony);

            // --- UNPATCH LCR2 ---
            if (!unpatchedLcr2)
            {
                try
                {
                    // Only the presence of the type is tested here; UnpatchID then removes every
                    // patch made under that Harmony ID on every method.
                    Type lcr2Type = AccessTools.TypeByName("lcr2.lcr2");
                    if (lcr2Type != null)
                    {
                        // Unpatch its postfixes globally using its Harmony ID
                        Harmony.UnpatchID("polic72.LCR2");
                        unpatchedLcr2 = true;
                        Plugin.Log?.LogInfo("[ModpackFixes] Unpatched polic72.LCR2 single-moon currentLevel swapper (replaced by universal All-Scrap & All-Monsters pool).");
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[ModpackFixes] Notice while unpatching polic72.LCR2: {ex.Message}"); }
            }

            // --- UNPATCH FreeMoons ---
            if (!unpatchedFreeMoons && Configuration.RestoreNaturalMoonPrices.Value)
            {
                try
                {
                    // If the type is not loaded yet the flag stays false and the unpatch is
                    // retried on the next call.
                    Type freeMoonsType = AccessTools.TypeByName("SRH.Mods.LC.FreeMoonsPlugin");
                    if (freeMoonsType != null)
                    {
                        // Unpatch globally using its Harmony ID to restore moon progression pricing naturally!
                        Harmony.UnpatchID("SlushyRH.LethalCompany.FreeMoons");
                        unpatchedFreeMoons = true;
                        Plugin.Log?.LogInfo("[ModpackFixes] Unpatched SlushyRH.LethalCompany.FreeMoons to restore natural moon progression prices!");
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[ModpackFixes] Notice while unpatching FreeMoons: {ex.Message}"); }
            }

            // --- SUPPRESS SCP4666 CRASHES ---
            if (!unpatchedScp4666)
            {
                try
                {
                    // Instead of unpatching, the mod's own KillPlayerPostfix method gets
                    // SuppressMethodPrefix, so it stays registered but returns before its body
                    // runs.
                    Type scp4666ChildSackPatches = AccessTools.TypeByName("SCP4666.Items.ChildSackPatches");
                    if (scp4666ChildSackPatches != null)
                    {
                        // AccessTools.Method returns null when the name is absent, and the patch
                        // is then skipped.
                        MethodInfo method = AccessTools.Method(scp4666ChildSackPatches, "KillPlayerPostfix");
                        if (method != null)
                        {
                            harmony.Patch(method, prefix: new HarmonyMethod(typeof(ModpackFixes), nameof(SuppressMethodPrefix)));
                            // The done-flag depends only on this first method; the
                            // ChildSackBehavior suppression below is attempted on each call until
                            // this flag is set.
                            unpatchedScp4666 = true;
                            Plugin.Log?.LogInfo("[ModpackFixes] Neutralized SCP4666.Items.ChildSackPatches.KillPlayerPostfix with Prefix suppression (eliminated SnowyLib MissingMethodException crash in Netcode queue).");
                        }
                    }

                    // Suppresses OnPlayerDeath the same way, with a prefix that skips the whole
                    // method.
                    Type childSackBehavior = AccessTools.TypeByName("SCP4666.Items.ChildSackBehavior");
                    if (childSackBehavior != null)
                    {
                        MethodInfo method = AccessTools.Method(childSackBehavior, "OnPlayerDeath");
                        if (method != null)
                        {
                            harmony.Patch(method, prefix: new HarmonyMethod(typeof(ModpackFixes), nameof(SuppressMethodPrefix)));
                            Plugin.Log?.LogInfo("[ModpackFixes] Neutralized SCP4666.Items.ChildSackBehavior.OnPlayerDeath with Prefix suppression.");
                        }
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[ModpackFixes] Notice while suppressing SCP4666 KillPlayer: {ex.Message}"); }
            }

            // --- SUPPRESS SNOWYLIB CRASHES ---
            if (!unpatchedSnowyLib)
            {
                try
                {
                    MethodInfo finishGeneratingLevelMethod = AccessTools.Method(typeof(RoundManager), "FinishGeneratingLevel");
                    // The "Type:Method" string form lets AccessTools find the postfix without a
                    // compile-time reference to that library.
                    MethodInfo snowyLibPostfix = AccessTools.Method("SnowyLib.OnFinishGeneratingLevelAttributePatch:RoundManager_FinishGeneratingLevel_Postfix");
                    
                    // Both methods must resolve; otherwise the flag stays false and the lookup
                    // repeats on the next call.
                    if (finishGeneratingLevelMethod != null && snowyLibPostfix != null)
                    {
                        // Unpatch with a specific patch method removes only that one postfix from
                        // FinishGeneratingLevel; other patches on the method stay.
                        harmony.Unpatch(finishGeneratingLevelMethod, snowyLibPostfix);
                        unpatchedSnowyLib = true;
                        Plugin.Log?.LogInfo("[ModpackFixes] Unpatched SnowyLib.OnFinishGeneratingLevelAttributePatch.RoundManager_FinishGeneratingLevel_Postfix to eliminate LazyLanding ArgumentException.");
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[ModpackFixes] Notice while unpatching SnowyLib: {ex.Message}"); }
            }

            // --- DAWNLIB ---
            if (!appliedDawnPatches)
            {
                try
                {
                    Type dawnItemReg = AccessTools.TypeByName("Dawn.ItemRegistrationHandler");
                    Type dawnEnemyReg = AccessTools.TypeByName("Dawn.EnemyRegistrationHandler");
                    // Both handler types must be present; each of the four methods is then hooked
                    // only if found.
                    if (dawnItemReg != null && dawnEnemyReg != null)
                    {
                        // The prefix fills every level's scrap list before the handler's freeze
                        // step runs.
                        MethodInfo freezeMethod = AccessTools.Method(dawnItemReg, "FreezeItemContent");
                        if (freezeMethod != null)
                            harmony.Patch(freezeMethod, prefix: new HarmonyMethod(typeof(ModpackFixes), nameof(Dawn_FreezeItemContent_Prefix)));

                        // The Type[] restricts the lookup to the overload taking a single
                        // SelectableLevel, which the postfix receives as level.
                        MethodInfo updateItemWeightsMethod = AccessTools.Method(dawnItemReg, "UpdateItemWeightsOnLevel", new Type[] { typeof(SelectableLevel) });
                        if (updateItemWeightsMethod != null)
                            harmony.Patch(updateItemWeightsMethod, postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(Dawn_UpdateItemWeightsOnLevel_Postfix)));

                        // Before enemies are registered, the prefix rebuilds the pools and fills
                        // every level's enemy lists.
                        MethodInfo registerMethod = AccessTools.Method(dawnEnemyReg, "RegisterEnemies");
                        if (registerMethod != null)
                            harmony.Patch(registerMethod, prefix: new HarmonyMethod(typeof(ModpackFixes), nameof(Dawn_RegisterEnemies_Prefix)));

                        // After the handler writes enemy weights on one level, the postfix refills
                        // that level from the pools.
                        MethodInfo updateEnemyWeightsMethod = AccessTools.Method(dawnEnemyReg, "UpdateEnemyWeightsOnLevel", new Type[] { typeof(SelectableLevel) });
                        if (updateEnemyWeightsMethod != null)
                            harmony.Patch(updateEnemyWeightsMethod, postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(Dawn_UpdateEnemyWeightsOnLevel_Postfix)));

                        appliedDawnPatches = true;
                        Plugin.Log?.LogInfo("[ModpackFixes] Hooked DawnLib ItemRegistrationHandler & EnemyRegistrationHandler successfully!");
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[ModpackFixes] Notice while hooking DawnLib: {ex.Message}"); }
            }

            // --- CRACKED TERMINAL ---
            if (!appliedCrackedTerminalPatch)
            {
                try
                {
                    Type terminalShipType = AccessTools.TypeByName("CrackedTerminal.Ship");
                    Type uiType = AccessTools.TypeByName("CrackedTerminal.Ui");
                    Type pageType = AccessTools.TypeByName("CrackedTerminal.Page");

                    // Only the Ship type is required; the Ui, Page and MoonsPage hooks are added
                    // only when their types are present.
                    if (terminalShipType != null)
                    {
                        // Confirmed(TerminalNode) gets a postfix that swaps in a rerouting node
                        // when the returned one does not route.
                        MethodInfo targetMethod = AccessTools.Method(terminalShipType, "Confirmed", new Type[] { typeof(TerminalNode) });
                        if (targetMethod != null)
                        {
                            harmony.Patch(targetMethod, postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Ship_Confirmed_Postfix)));
                        }

                        MethodInfo moonsMethod = AccessTools.Method(terminalShipType, "Moons");
                        if (moonsMethod != null)
                        {
                            // The prefix refreshes the lock cache and terminal routes before Moons
                            // builds its list; the postfix then edits and extends the list Moons
                            // returned.
                            harmony.Patch(moonsMethod, 
                                prefix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Ship_Moons_Prefix)),
                                postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Ship_Moons_Postfix)));
                        }

                        // Items is looked up as a property getter first, with the plain get_Items
                        // method name as a second attempt.
                        MethodInfo itemsGetter = AccessTools.PropertyGetter(terminalShipType, "Items") ?? AccessTools.Method(terminalShipType, "get_Items");
                        if (itemsGetter != null)
                        {
                            harmony.Patch(itemsGetter, postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Ship_get_Items_Postfix)));
                        }

                        // Route gets a prefix that can refuse routing to locked moons before the
                        // original runs.
                        MethodInfo routeMethod = AccessTools.Method(terminalShipType, "Route");
                        if (routeMethod != null)
                        {
                            harmony.Patch(routeMethod, prefix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Ship_Route_Prefix)));
                        }

                        if (uiType != null)
                        {
                            // Scroll gets a postfix that restyles the ScrollRect it hands back.
                            MethodInfo scrollMethod = AccessTools.Method(uiType, "Scroll");
                            if (scrollMethod != null)
                            {
                                harmony.Patch(scrollMethod, postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Ui_Scroll_Postfix)));
                            }
                        }

                        if (pageType != null)
                        {
                            // Redraw gets a postfix that forces layout and restores scroll
                            // positions.
                            MethodInfo redrawMethod = AccessTools.Method(pageType, "Redraw");
                            if (redrawMethod != null)
                            {
                                harmony.Patch(redrawMethod, postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Page_Redraw_Postfix)));
                            }

                            Type moonsPageType = AccessTools.TypeByName("CrackedTerminal.MoonsPage");
                            if (moonsPageType != null)
                            {
                                // Build(RectTransform) on the moons page gets a postfix that marks
                                // locked moons shown as FREE.
                                MethodInfo buildMethod = AccessTools.Method(moonsPageType, "Build", new Type[] { typeof(RectTransform) });
                                if (buildMethod != null)
                                {
                                    harmony.Patch(buildMethod, postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_MoonsPage_Build_Postfix)));
                                }
                            }
                        }

                        appliedCrackedTerminalPatch = true;
                        Plugin.Log?.LogInfo("[ModpackFixes] Hooked CrackedTerminal (Ship.Confirmed, Ship.Moons, Ship.Route, Ui.Scroll, Page.Redraw, MoonsPage.Build) successfully!");
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[ModpackFixes] Notice while hooking CrackedTerminal: {ex.Message}"); }
            }

            // --- RANDOM INTERIORS ---
            if (!appliedRandomInteriorsPatch && Configuration.RandomInteriorChancePercentage.Value < 100f)
            {
                try
                {
                    Type selManType = AccessTools.TypeByName("Hibyhii.RandomInteriors.SelectionManager");
                    if (selManType != null)
                    {
                        // The prefix reads roundManager, sourceSeed and ref encodedSeed,
                        // globalInteriorId and __result, so those parameter names must match the
                        // target method.
                        MethodInfo targetMethod = AccessTools.Method(selManType, "TryComputeAndStoreHostSelection");
                        if (targetMethod != null)
                        {
                            harmony.Patch(targetMethod, prefix: new HarmonyMethod(typeof(ModpackFixes), nameof(RandomInteriors_TryComputeAndStoreHostSelection_Prefix)));
                            appliedRandomInteriorsPatch = true;
                            Plugin.Log?.LogInfo($"[ModpackFixes] Hooked RandomInteriors! Random interior chance capped at {Configuration.RandomInteriorChancePercentage.Value:F1}% (preserving native lore interiors {100f - Configuration.RandomInteriorChancePercentage.Value:F1}% of the time).");
                        }
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[ModpackFixes] Notice while hooking RandomInteriors: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Ensures our dynamic mod compatibility patches are injected as early as possible during StartOfRound initialization!
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static void StartOfRound_Awake_Prefix()
        {
            // Priority.First places this ahead of other Awake prefixes, so the dynamic hooks exist
            // before the rest of Awake runs.
            TryApplyDynamicPatches(Plugin.HarmonyInstance);
        }

        /// <summary>
        /// Priority.Last runs this after other Start postfixes, so level lists that other mods
        /// filled during Start are already there when the pools are scanned.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void StartOfRound_Start_Postfix(StartOfRound __instance)
        {
            try
            {
                // The second call picks up mods whose types were missing at Awake; done-flags keep
                // completed steps from repeating.
                TryApplyDynamicPatches(Plugin.HarmonyInstance); // ensure all dynamic items/enemies are hooked as early as possible
                // Item groups are repaired first, so every scrap item added to level lists below
                // already has usable spawn groups.
                RepairAllItemGroups();
                // forceRebuild makes the pools rescan every level even after an earlier build.
                BuildGlobalPools(forceRebuild: true);

                if (__instance != null && __instance.levels != null)
                {
                    for (int i = 0; i < __instance.levels.Length; i++)
                    {
                        SelectableLevel lvl = __instance.levels[i];
                        if (lvl == null) continue;

                        // Each option is read per level, so one can be on without the other.
                        if (Configuration.EnableAllScrapOnAllMoons.Value)
                        {
                            EnsureLevelHasAllScrap(lvl);
                        }
                        if (Configuration.EnableAllMonstersOnAllMoons.Value)
                        {
                            EnsureLevelHasAllMonsters(lvl);
                        }
                    }
                }

                // Before a Terminal exists this returns null; Terminal_Start_Postfix then does the
                // route repair when the terminal starts.
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal != null && Configuration.FixAllMoonsInTerminal.Value)
                {
                    RepairTerminalMoonRoutes(terminal);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] StartOfRound_Start_Postfix error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Dynamically constructs Terminal.ShipDecorSelection at runtime by including ALL un-stocked special store items (Ship-Wide Vanilla Store!)
        /// </summary>
        public static void PopulateAllShipDecor(Terminal terminal)
        {
            // Does nothing unless StartOfRound and its unlockables list exist and the show-all
            // option is on.
            if (terminal == null || StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null) return;
            if (!Configuration.ShowAllShopItems.Value) return;

            // An existing list is cleared and refilled rather than replaced, so anything holding
            // the same list reference sees the new contents.
            if (terminal.ShipDecorSelection == null)
            {
                terminal.ShipDecorSelection = new List<TerminalNode>();
            }
            else
            {
                terminal.ShipDecorSelection.Clear();
            }

            List<UnlockableItem> allUnlockables = StartOfRound.Instance.unlockablesList.unlockables;
            if (allUnlockables != null)
            {
                // Several unlockables can share a shop node ID, so only the first node per
                // shipUnlockableID is added; entries marked alwaysInStock are left out. Example:
                // nodes with IDs 5, 5 and 8 produce two store entries.
                HashSet<int> addedIDs = new HashSet<int>();
                for (int i = 0; i < allUnlockables.Count; i++)
                {
                    UnlockableItem item = allUnlockables[i];
                    if (item != null && item.shopSelectionNode != null && !item.alwaysInStock)
                    {
                        int unlockID = item.shopSelectionNode.shipUnlockableID;
                        if (!addedIDs.Contains(unlockID))
                        {
                            addedIDs.Add(unlockID);
                            terminal.ShipDecorSelection.Add(item.shopSelectionNode);
                        }
                    }
                }
            }

            // The heartbeat is logged once, with the count from the first fill.
            if (!loggedAllStoreHeartbeat)
            {
                loggedAllStoreHeartbeat = true;
                Plugin.Log?.LogInfo($"[AllStoreItems] Diagnostic Heartbeat: Stocked all {terminal.ShipDecorSelection.Count} ship decor, suits, and furniture items in the store without rotating limits.");
            }
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.RotateShipDecorSelection))]
        [HarmonyPrefix]
        public static bool Terminal_RotateShipDecorSelection_Prefix(Terminal __instance)
        {
            // Returning true lets the game's own rotation run when the option is off or the
            // unlockables are missing.
            if (!Configuration.ShowAllShopItems.Value) return true;
            if (__instance == null || StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null) return true;
            
            PopulateAllShipDecor(__instance);
            return false; // skip vanilla rotation 3-item cap!
        }

        [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
        [HarmonyPostfix]
        public static void Terminal_TextPostProcess_Store_Postfix(ref string __result)
        {
            // Replace touches only text holding that exact sentence, so other terminal pages pass
            // through unchanged.
            if (!Configuration.ShowAllShopItems.Value || string.IsNullOrEmpty(__result)) return;
            
            if (__result.Contains("The selection rotates constantly!"))
            {
                __result = __result.Replace("The selection rotates constantly!", "All ship decor, suits & furniture in stock:");
            }
        }

        [HarmonyPatch(typeof(Terminal), "Start")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Terminal_Start_Postfix(Terminal __instance)
        {
            // Both fixes run at terminal start and again each time a player begins using it.
            if (Configuration.FixAllMoonsInTerminal.Value)
            {
                RepairTerminalMoonRoutes(__instance);
            }
            if (Configuration.ShowAllShopItems.Value)
            {
                PopulateAllShipDecor(__instance);
            }
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.BeginUsingTerminal))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static void Terminal_BeginUsingTerminal_Prefix(Terminal __instance)
        {
            if (Configuration.FixAllMoonsInTerminal.Value)
            {
                RepairTerminalMoonRoutes(__instance);
            }
            if (Configuration.ShowAllShopItems.Value)
            {
                // Rebuilt only when empty, so the full list filled at Start is not redone on every
                // terminal use.
                if (__instance.ShipDecorSelection == null || __instance.ShipDecorSelection.Count == 0)
                {
                    PopulateAllShipDecor(__instance);
                }
            }
        }

        /// <summary>
        /// When the reflected Ship.Confirmed returns null or a node with a negative
        /// buyRerouteToMoon, the first option of the input node whose result reroutes is returned
        /// instead. Example: options [deny → echo node (-1), confirm → route node (3)] give the
        /// route node for level 3.
        /// </summary>
        public static void CrackedTerminal_Ship_Confirmed_Postfix(TerminalNode node, ref TerminalNode __result)
        {
            if (!Configuration.FixAllMoonsInTerminal.Value || node == null) return;

            if (__result == null || __result.buyRerouteToMoon < 0)
            {
                if (node.terminalOptions != null)
                {
                    for (int i = 0; i < node.terminalOptions.Length; i++)
                    {
                        CompatibleNoun opt = node.terminalOptions[i];
                        // Options are taken in array order, and the first one with a non-negative
                        // reroute target wins.
                        if (opt != null && opt.result != null && opt.result.buyRerouteToMoon >= 0)
                        {
                            __result = opt.result;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The empty catch keeps a refresh error from stopping CrackedTerminal's own Moons call.
        /// </summary>
        public static void CrackedTerminal_Ship_Moons_Prefix()
        {
            if (!Configuration.FixAllMoonsInTerminal.Value) return;
            try
            {
                // Refreshing here means the Moons postfix and the route prefix see current lock
                // data.
                RefreshLockedMoonsCache();
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal != null)
                {
                    RepairTerminalMoonRoutes(terminal);
                }
            }
            catch { }
        }

        /// <summary>
        /// Works on the untyped list Moons returned, through the reflected fields of the nested
        /// Moon type. Each listed moon gets its lock flag and, if enabled, a restored price and is
        /// made visible; then every StartOfRound level not yet listed is appended with a loader
        /// route node or a synthesized one.
        /// </summary>
        public static void CrackedTerminal_Ship_Moons_Postfix(ref object __result)
        {
            if (!Configuration.FixAllMoonsInTerminal.Value || __result == null) return;
            try
            {
                // The result must be an IList so its entries can be read and new ones appended in
                // place; any other shape is left untouched.
                var results = __result as IList;
                if (results == null || StartOfRound.Instance == null || StartOfRound.Instance.levels == null) return;

                Type shipType = AccessTools.TypeByName("CrackedTerminal.Ship");
                // Moon is nested in Ship; both public and non-public nesting are searched.
                Type moonType = shipType?.GetNestedType("Moon", BindingFlags.NonPublic | BindingFlags.Public);
                if (moonType == null) return;

                FieldInfo fLevel = AccessTools.Field(moonType, "Level");
                FieldInfo fRoute = AccessTools.Field(moonType, "Route");
                FieldInfo fCost = AccessTools.Field(moonType, "Cost");
                FieldInfo fHidden = AccessTools.Field(moonType, "Hidden");
                FieldInfo fCompany = AccessTools.Field(moonType, "Company");

                // All five fields are needed, both to read the listed moons and to fill new
                // entries.
                if (fLevel == null || fRoute == null || fCost == null || fHidden == null || fCompany == null) return;

                // LethalLevelLoader data is optional; when its types or properties are missing
                // these stay null and prices fall back to the catalogue.
                Dictionary<SelectableLevel, object> lllDict = null;
                PropertyInfo pRouteNode = null;
                PropertyInfo pRoutePrice = null;
                try
                {
                    Type pcType = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
                    Type exType = AccessTools.TypeByName("LethalLevelLoader.ExtendedLevel");
                    if (pcType != null && exType != null)
                    {
                        lllDict = AccessTools.Property(pcType, "ExtendedLevelDictionary")?.GetValue(null) as Dictionary<SelectableLevel, object>;
                        pRouteNode = AccessTools.Property(exType, "RouteConfirmNode");
                        pRoutePrice = AccessTools.Property(exType, "RoutePrice");
                    }
                }
                catch { }

                // Holds every level already in the menu, so the second pass adds only missing ones
                // and never adds a level twice.
                HashSet<int> listedLevelIDs = new HashSet<int>();
                for (int i = 0; i < results.Count; i++)
                {
                    object listedMoon = results[i];
                    if (listedMoon == null) continue;
                    // A Moon entry whose Level is null is not locked or priced, but it is still
                    // unhidden below.
                    SelectableLevel lvl = fLevel.GetValue(listedMoon) as SelectableLevel;
                    if (lvl != null) 
                    {
                        listedLevelIDs.Add(lvl.levelID);
                        bool isLocked = IsMoonLocked(lvl);
                        // lockedForDemo is written on the shared level, so the game-side lock
                        // follows the cache each time the menu is built.
                        lvl.lockedForDemo = isLocked;

                        // Prices are kept even for locked moons, so players can see what they need to unlock them naturally!
                        if (Configuration.RestoreNaturalMoonPrices.Value)
                        {
                            int currentPrice = 0;
                            // If Cost is not an int the cast throws and the price stays 0, which
                            // sends ResolveNaturalMoonPrice on to the loader and catalogue
                            // lookups.
                            try { currentPrice = (int)fCost.GetValue(listedMoon); } catch { }

                            int restoredPrice = ResolveNaturalMoonPrice(lvl, currentPrice, lllDict, pRoutePrice);
                            // Written only when the resolved price is positive and differs, and
                            // the route node's itemCost is set too so the charge matches the shown
                            // price. Example: Cost 0 on a level named "8 Titan" with no loader
                            // price resolves to 700 from the catalogue, and both Cost and the
                            // node's itemCost become 700.
                            if (restoredPrice > 0 && currentPrice != restoredPrice)
                            {
                                fCost.SetValue(listedMoon, restoredPrice);
                                TerminalNode routeNode = fRoute.GetValue(listedMoon) as TerminalNode;
                                if (routeNode != null)
                                {
                                    routeNode.itemCost = restoredPrice;
                                }
                            }
                        }
                    }
                    
                    // Campaign-locked moons are not hidden in CrackedTerminal; they are marked in the MoonsPage:Build postfix!
                    fHidden.SetValue(listedMoon, false); 
                }

                // SCAN for missing terminal-registered moons and synthesize clean route nodes for them!
                int injectedCount = 0;
                // Second pass: each StartOfRound level the menu did not list gets a new Moon
                // entry.
                foreach (SelectableLevel lvl in StartOfRound.Instance.levels)
                {
                    // The check also sees levels added earlier in this same loop, so duplicate
                    // level IDs are added only once.
                    if (lvl == null || listedLevelIDs.Contains(lvl.levelID)) continue;

                    // Avoid injecting test/dev levels like Liquidation
                    if (string.IsNullOrEmpty(lvl.PlanetName) || lvl.PlanetName.IndexOf("Liquidation", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    TerminalNode realRouteNode = null;
                    int lllPrice = 0;

                    // The loader's own route node and price are preferred when the level is
                    // registered with it; a negative price is raised to 0.
                    if (lllDict != null && lllDict.TryGetValue(lvl, out object extendedLevel) && extendedLevel != null)
                    {
                        try
                        {
                            realRouteNode = pRouteNode?.GetValue(extendedLevel) as TerminalNode;
                            var priceObj = pRoutePrice?.GetValue(extendedLevel);
                            if (priceObj is int p)
                            {
                                lllPrice = Mathf.Max(0, p);
                            }
                        }
                        catch { }
                    }

                    // Fallback to synthesized node if no real terminal route node exists
                    if (realRouteNode == null)
                    {
                        // A cached synthesized node is reused, and a new one is created only the
                        // first time this levelID is seen.
                        if (!synthesizedRouteNodes.TryGetValue(lvl.levelID, out realRouteNode) || realRouteNode == null)
                        {
                            // CreateInstance makes a runtime TerminalNode; the [playerCredits]
                            // token in displayText is kept as text for the terminal to replace.
                            realRouteNode = ScriptableObject.CreateInstance<TerminalNode>();
                            realRouteNode.name = $"ConfirmRoute_{lvl.name}_{lvl.levelID}";
                            realRouteNode.displayText = $"Routing autopilot to {lvl.PlanetName}.\nYour new balance is [playerCredits].\n\nPlease enjoy your flight.\n";
                            realRouteNode.clearPreviousText = true;
                            synthesizedRouteNodes[lvl.levelID] = realRouteNode;
                        }
                    }

                    // Set on every call, for real and synthesized nodes alike, so confirming the
                    // node reroutes to this level.
                    realRouteNode.buyRerouteToMoon = lvl.levelID;
                    // A positive cost already on the node wins when the loader gave no price;
                    // otherwise the node takes the loader price, which may be 0. Example: node
                    // cost 300 and loader 0 give an entry cost of 300; node cost 300 and loader
                    // 450 set the node to 450.
                    if (realRouteNode.itemCost > 0 && lllPrice == 0)
                    {
                        lllPrice = realRouteNode.itemCost;
                    }
                    else
                    {
                        realRouteNode.itemCost = lllPrice;
                    }

                    // Activator needs a parameterless constructor on Moon; the entry is filled
                    // only through the reflected fields.
                    object moonEntry = Activator.CreateInstance(moonType);
                    
                    // Initial lock check at injection time!
                    lvl.lockedForDemo = IsMoonLocked(lvl);

                    fLevel.SetValue(moonEntry, lvl);
                    fRoute.SetValue(moonEntry, realRouteNode);
                    fCost.SetValue(moonEntry, lllPrice);
                    fHidden.SetValue(moonEntry, false);
                    // Company is set for levels whose planetHasTime is false.
                    fCompany.SetValue(moonEntry, !lvl.planetHasTime);

                    // Appending to the returned list is what makes the level appear in the menu.
                    results.Add(moonEntry);
                    listedLevelIDs.Add(lvl.levelID);
                    injectedCount++;
                }

                // Logged the first time and again whenever levels were injected.
                if (!loggedMoonsHeartbeat || injectedCount > 0)
                {
                    loggedMoonsHeartbeat = true;
                    Plugin.Log?.LogInfo($"[ModpackFixes] CrackedTerminal.Ship.Moons verified: {results.Count} total routable moons active in UI (injected {injectedCount} missing levels).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] CrackedTerminal_Ship_Moons_Postfix error: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies to every ScrollRect in the game, not only the terminal. Only deltas above 3 on
        /// an axis are changed: magnitudes of 10 or more are divided by 120, and those in between
        /// are clamped to ±1. Example: y 120 becomes 1, y -240 becomes -2, y 5 becomes 1, y 2 stays
        /// 2.
        /// </summary>
        [HarmonyPatch(typeof(UnityEngine.UI.ScrollRect), "OnScroll")]
        [HarmonyPrefix]
        public static void ScrollRect_OnScroll_Prefix(UnityEngine.UI.ScrollRect __instance, UnityEngine.EventSystems.PointerEventData data)
        {
            try
            {
                if (__instance == null || data == null) return;

                Vector2 delta = data.scrollDelta;
                if (Mathf.Abs(delta.y) > 3f || Mathf.Abs(delta.x) > 3f)
                {
                    // Both axes are rescaled once either one exceeds 3, so a small x value such as
                    // 2 is clamped to 1 at the same time.
                    float newY = Mathf.Abs(delta.y) >= 10f ? delta.y / 120f : Mathf.Clamp(delta.y, -1f, 1f);
                    float newX = Mathf.Abs(delta.x) >= 10f ? delta.x / 120f : Mathf.Clamp(delta.x, -1f, 1f);
                    data.scrollDelta = new Vector2(newX, newY);
                }

                // Only the default sensitivity of 40 is raised to 92, so views set to another
                // value keep it.
                if (Mathf.Approximately(__instance.scrollSensitivity, 40f))
                {
                    __instance.scrollSensitivity = 92f;
                }

                if (!loggedScrollHeartbeat)
                {
                    loggedScrollHeartbeat = true;
                    Plugin.Log?.LogInfo($"[ModpackFixes] ScrollRect.OnScroll normalized mousewheel delta (scrollSensitivity={__instance.scrollSensitivity:F1}, scrollDelta.y={data.scrollDelta.y:F2}).");
                }
            }
            catch { }
        }

        /// <summary>
        /// Restyles the ScrollRect the reflected Ui.Scroll hands back through its ref parameter:
        /// fixed sensitivity, clamped movement, inertia and a permanent vertical bar, with viewport
        /// and content insets that leave room for the bar.
        /// </summary>
        public static void CrackedTerminal_Ui_Scroll_Postfix(ref UnityEngine.UI.ScrollRect scroll)
        {
            try
            {
                if (scroll == null) return;

                scroll.scrollSensitivity = 92f; // increased high-speed scroll sensitivity!
                scroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped; // prevents elastic bounce calculations
                scroll.inertia = true;
                // ScrollRect multiplies velocity by decelerationRate raised to the frame time, so
                // at 0.08 inertia keeps about 8% of its speed after one second.
                scroll.decelerationRate = 0.08f;
                scroll.verticalScrollbarVisibility = UnityEngine.UI.ScrollRect.ScrollbarVisibility.Permanent;

                // The viewport stops 18 units short of the right edge while the bar is 16 wide,
                // leaving a 2-unit gap; the content gets a further 4-unit inset.
                if (scroll.viewport != null)
                {
                    scroll.viewport.offsetMin = Vector2.zero;
                    scroll.viewport.offsetMax = new Vector2(-18f, 0f); // Reserve 18px on the right for scrollbar
                }
                if (scroll.content != null)
                {
                    scroll.content.offsetMin = Vector2.zero;
                    scroll.content.offsetMax = new Vector2(-4f, 0f);
                }

                var sb = scroll.verticalScrollbar;
                if (sb != null)
                {
                    sb.interactable = true;
                    // BottomToTop matches verticalNormalizedPosition, where 1 is the top.
                    sb.direction = Scrollbar.Direction.BottomToTop;

                    RectTransform sbRT = sb.GetComponent<RectTransform>();
                    if (sbRT != null)
                    {
                        // Anchors the bar to the parent's right edge at full height, 16 units
                        // wide.
                        sbRT.anchorMin = new Vector2(1f, 0f);
                        sbRT.anchorMax = Vector2.one;
                        sbRT.pivot = new Vector2(1f, 0.5f);
                        sbRT.offsetMin = new Vector2(-16f, 0f);
                        sbRT.offsetMax = Vector2.zero;
                        sbRT.SetAsLastSibling(); // ensures scrollbar is rendered on top!
                    }

                    UnityEngine.UI.Image sbImg = sb.GetComponent<UnityEngine.UI.Image>();
                    if (sbImg != null)
                    {
                        sbImg.raycastTarget = true;
                        Color c = sbImg.color;
                        // Raises the bar's alpha to at least 0.35 so a near-transparent track
                        // stays visible; higher alphas are kept.
                        if (c.a < 0.35f) sbImg.color = new Color(c.r, c.g, c.b, 0.35f);
                    }

                    if (sb.handleRect != null)
                    {
                        sb.handleRect.offsetMin = Vector2.zero;
                        sb.handleRect.offsetMax = Vector2.zero;
                        UnityEngine.UI.Image hImg = sb.handleRect.GetComponent<UnityEngine.UI.Image>();
                        if (hImg != null) hImg.raycastTarget = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] CrackedTerminal_Ui_Scroll_Postfix error: {ex.Message}");
            }
        }

        /// <summary>
        /// After the reflected Page redraws, forces layout on each live scroll view so its content
        /// size and scrollbar are current in the same frame, then restores the position saved under
        /// the same key in scrolls or moves to the top.
        /// </summary>
        public static void CrackedTerminal_Page_Redraw_Postfix(object __instance)
        {
            try
            {
                if (__instance == null) return;
                Type pageType = __instance.GetType();
                FieldInfo fLiveScrolls = AccessTools.Field(pageType, "liveScrolls");
                FieldInfo fScrolls = AccessTools.Field(pageType, "scrolls");
                // Both fields must exist on the page type; scrolls may still be null at runtime.
                if (fLiveScrolls == null || fScrolls == null) return;

                var liveScrolls = fLiveScrolls.GetValue(__instance) as System.Collections.IDictionary;
                var scrolls = fScrolls.GetValue(__instance) as System.Collections.IDictionary;
                if (liveScrolls == null) return;

                foreach (System.Collections.DictionaryEntry entry in liveScrolls)
                {
                    UnityEngine.UI.ScrollRect sr = entry.Value as UnityEngine.UI.ScrollRect;
                    if (sr == null || sr.content == null) continue;

                    // Content layout is rebuilt before the viewport and before the ScrollRect's
                    // own PostLayout pass, because the scrollbar size and position come from the
                    // content size after layout.
                    UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(sr.content);
                    if (sr.viewport != null)
                    {
                        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(sr.viewport);
                    }
                    sr.Rebuild(UnityEngine.UI.CanvasUpdate.PostLayout);

                    if (sr.verticalScrollbar != null)
                    {
                        // Keeps the handle at least 8% of the track, so a long list still has a
                        // handle that can be grabbed.
                        sr.verticalScrollbar.size = Mathf.Max(sr.verticalScrollbar.size, 0.08f);
                    }

                    // Maintain scroll position if existed, else jump to top
                    if (scrolls != null && entry.Key != null && scrolls.Contains(entry.Key))
                    {
                        object prevPos = scrolls[entry.Key];
                        // Only float values are used; other values leave the position as it is,
                        // and clamping keeps a stale one within 0 to 1.
                        if (prevPos is float f)
                        {
                            sr.verticalNormalizedPosition = Mathf.Clamp01(f);
                        }
                    }
                    else
                    {
                        // Views with no saved entry open at the top.
                        sr.verticalNormalizedPosition = 1f;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Filters the reflected Ship.Items array, dropping null entries and items with an empty
        /// itemName. A new array is assigned only when something was dropped, so otherwise the
        /// original is returned. Example: [A, null, B] becomes [A, B].
        /// </summary>
        public static void CrackedTerminal_Ship_get_Items_Postfix(ref Item[] __result)
        {
            try
            {
                if (__result == null || __result.Length == 0) return;
                List<Item> valid = new List<Item>(__result.Length);
                bool changed = false;
                for (int i = 0; i < __result.Length; i++)
                {
                    Item item = __result[i];
                    if (item != null && !string.IsNullOrEmpty(item.itemName))
                    {
                        valid.Add(item);
                    }
                    else
                    {
                        changed = true;
                    }
                }
                if (changed)
                {
                    __result = valid.ToArray();
                    Plugin.Log?.LogWarning($"[ModpackFixes] Purged null or corrupted item elements from CrackedTerminal.Ship.Items ({valid.Count} valid items retained).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] CrackedTerminal_Ship_get_Items_Postfix error: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds the locked-level set from the loader's IsRouteLocked values and then from
        /// forceLock configs of the progression integration type, writing lockedForDemo on each
        /// matched level. Levels the loader reports as unlocked are never re-locked by the second
        /// source.
        /// </summary>
        public static void RefreshLockedMoonsCache()
        {
            // Calls within two seconds of the last rebuild reuse a non-empty cache, while an empty
            // cache is rebuilt on every call. Example: after a rebuild at 4.0, a call at 5.0
            // returns early if any moon is locked, and a call at 6.5 rebuilds.
            if (Time.time - lastLockedMoonRefreshTime < 2.0f && cachedLockedMoonLevelIDs.Count > 0) return;
            lastLockedMoonRefreshTime = Time.time;

            // Cleared first, so a level neither source locks drops out of the cache; its
            // lockedForDemo keeps whatever was last written to it.
            cachedLockedMoonLevelIDs.Clear();
            HashSet<int> unlockedIDs = new HashSet<int>();

            try
            {
                Type pcType = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
                Type exType = AccessTools.TypeByName("LethalLevelLoader.ExtendedLevel");
                
                if (pcType != null && exType != null)
                {
                    // ExtendedLevels is read as a static property through reflection.
                    var extendedLevels = AccessTools.Property(pcType, "ExtendedLevels")?.GetValue(null) as System.Collections.IList;
                    if (extendedLevels != null)
                    {
                        PropertyInfo pIsLocked = AccessTools.Property(exType, "IsRouteLocked");
                        PropertyInfo pSelLevel = AccessTools.Property(exType, "SelectableLevel");

                        if (pIsLocked != null && pSelLevel != null)
                        {
                            foreach (object exLvl in extendedLevels)
                            {
                                if (exLvl == null) continue;
                                SelectableLevel lvl = pSelLevel.GetValue(exLvl) as SelectableLevel;
                                if (lvl == null) continue;

                                object lockedObj = pIsLocked.GetValue(exLvl);
                                // A null or non-bool value counts as unlocked.
                                bool isLocked = lockedObj is bool b && b;
                                if (isLocked)
                                {
                                    cachedLockedMoonLevelIDs.Add(lvl.levelID);
                                    lvl.lockedForDemo = true;
                                }
                                else
                                {
                                    unlockedIDs.Add(lvl.levelID);
                                    cachedLockedMoonLevelIDs.Remove(lvl.levelID);
                                    lvl.lockedForDemo = false;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            try
            {
                // The second source is optional and read only through reflection; each of its two
                // steps has its own catch, so a failure here keeps the loader results.
                Type wesleyType = AccessTools.TypeByName("WesleyMoonScripts.ScriptableObjects.WesleyProgressionIntegration");
                if (wesleyType != null)
                {
                    var allLevels = AccessTools.Field(wesleyType, "AllLevels")?.GetValue(null) as System.Collections.IList;
                    if (allLevels != null && StartOfRound.Instance != null && StartOfRound.Instance.levels != null)
                    {
                        Type cfgType = null;
                        FieldInfo fSceneName = null;
                        FieldInfo fPlanetName = null;
                        FieldInfo fForceLock = null;

                        foreach (object cfg in allLevels)
                        {
                            if (cfg == null) continue;
                            // The config type and its fields come from the first non-null entry
                            // and are reused for the rest.
                            if (cfgType == null)
                            {
                                cfgType = cfg.GetType();
                                fSceneName = AccessTools.Field(cfgType, "sceneName");
                                fPlanetName = AccessTools.Field(cfgType, "planetName");
                                fForceLock = AccessTools.Field(cfgType, "forceLock");
                            }

                            // A config with no forceLock field counts as not locked and is
                            // skipped.
                            bool forceLock = fForceLock != null && (bool)fForceLock.GetValue(cfg);
                            if (!forceLock) continue;

                            string sceneName = fSceneName?.GetValue(cfg) as string;
                            string planetName = fPlanetName?.GetValue(cfg) as string;

                            for (int i = 0; i < StartOfRound.Instance.levels.Length; i++)
                            {
                                SelectableLevel lvl = StartOfRound.Instance.levels[i];
                                if (lvl == null) continue;

                                // Matches by scene name or planet name, ignoring case; empty names
                                // never match, and one config can lock several levels that share a
                                // name.
                                bool match = (!string.IsNullOrEmpty(sceneName) && string.Equals(lvl.sceneName, sceneName, StringComparison.OrdinalIgnoreCase)) ||
                                             (!string.IsNullOrEmpty(planetName) && string.Equals(lvl.PlanetName, planetName, StringComparison.OrdinalIgnoreCase));

                                if (match)
                                {
                                    if (!unlockedIDs.Contains(lvl.levelID))
                                    {
                                        cachedLockedMoonLevelIDs.Add(lvl.levelID);
                                        lvl.lockedForDemo = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads only the cache; callers that need current data call RefreshLockedMoonsCache first.
        /// </summary>
        public static bool IsMoonLocked(SelectableLevel level)
        {
            if (level == null) return false;
            return cachedLockedMoonLevelIDs.Contains(level.levelID);
        }

        /// <summary>
        /// For a moon whose level is in the lock cache, skips the reflected Ship.Route and returns
        /// a Result with Ok false and a message. The cache is not refreshed here, so it reflects
        /// the last Moons, MoonsPage or terminal refresh. If the Result type is not found, routing
        /// is still skipped and __result stays as it was.
        /// </summary>
        public static bool CrackedTerminal_Ship_Route_Prefix(object moon, ref object __result)
        {
            try
            {
                if (moon == null) return true;
                Type moonType = moon.GetType();
                FieldInfo fLevel = AccessTools.Field(moonType, "Level");
                // Without a Level field there is nothing to check, so the original route runs.
                if (fLevel == null) return true;

                SelectableLevel lvl = fLevel.GetValue(moon) as SelectableLevel;
                if (lvl != null && IsMoonLocked(lvl))
                {
                    Plugin.Log?.LogWarning($"[ModpackFixes] Route to {lvl.PlanetName} blocked: Moon is locked by campaign progression.");
                    
                    // "Ship+Result" is the reflection name of the Result type nested in Ship.
                    Type resultType = AccessTools.TypeByName("CrackedTerminal.Ship+Result");
                    if (resultType != null)
                    {
                        object resObj = Activator.CreateInstance(resultType);
                        AccessTools.Field(resultType, "Ok")?.SetValue(resObj, false);
                        AccessTools.Field(resultType, "Message")?.SetValue(resObj, "Route is locked by campaign progression.");
                        __result = resObj;
                    }
                    return false; // Skip original routing
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] CrackedTerminal_Ship_Route_Prefix error: {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// Finds rows by their HorizontalLayoutGroup and marks a row [LOCKED] in red when its fifth
        /// child reads FREE and its second child's text resolves to a locked level. Rows showing
        /// any other price are left alone, so a locked moon with a price keeps it.
        /// </summary>
        public static void CrackedTerminal_MoonsPage_Build_Postfix(object __instance, RectTransform area)
        {
            try
            {
                if (area == null) return;
                // The refresh happens on every build, subject to the two-second throttle.
                RefreshLockedMoonsCache();
                
                // With nothing locked, no row can change.
                if (cachedLockedMoonLevelIDs.Count == 0) return;

                // Instead of referencing the private RowStyle type, let's find rows via HorizontalLayoutGroup!
                UnityEngine.UI.HorizontalLayoutGroup[] hGroups = area.GetComponentsInChildren<UnityEngine.UI.HorizontalLayoutGroup>(true);
                // Inactive children are included, so rows not yet shown are marked too.
                if (hGroups == null || hGroups.Length == 0) return;

                for (int j = 0; j < hGroups.Length; j++)
                {
                    Transform rowObj = hGroups[j].transform;
                    if (rowObj == null) continue;

                    // In CrackedTerminal row style, child[1] is the moon name and child[4] is the moon cost/price
                    if (rowObj.childCount >= 5)
                    {
                        // Groups with fewer than five children are skipped, along with rows
                        // missing either text component.
                        TMPro.TextMeshProUGUI nameText = rowObj.GetChild(1).GetComponent<TMPro.TextMeshProUGUI>();
                        TMPro.TextMeshProUGUI priceText = rowObj.GetChild(4).GetComponent<TMPro.TextMeshProUGUI>();
                        
                        if (nameText != null && priceText != null)
                        {
                            // The comparison ignores case, so "free" and "Free" match too.
                            string displayed = priceText.text;

                            // Just polish the appearance if it says "FREE" to highlight it as locked
                            if (string.Equals(displayed, "FREE", StringComparison.OrdinalIgnoreCase))
                            {
                                SelectableLevel matchedLevel = FindMatchingMoon(nameText.text);
                                if (matchedLevel != null && cachedLockedMoonLevelIDs.Contains(matchedLevel.levelID))
                                {
                                    priceText.text = $"<color=#FF4444>[LOCKED]</color>";
                                    priceText.color = new Color(1f, 0.25f, 0.25f);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] CrackedTerminal_MoonsPage_Build_Postfix error: {ex.Message}");
            }
        }

        /// <summary>
        /// Strips everything from the first '[' and then from the first '&lt;', trims, and returns
        /// the first level whose planet name equals the text, starts it or starts with it, ignoring
        /// case, or whose asset name equals it. Example: "8 Titan &lt;b&gt;" becomes "8 Titan". A
        /// short text such as "8" matches the first planet name starting with "8", and a text left
        /// empty after stripping matches the first level with any planet name.
        /// </summary>
        private static SelectableLevel FindMatchingMoon(string rowText)
        {
            if (string.IsNullOrEmpty(rowText) || StartOfRound.Instance == null || StartOfRound.Instance.levels == null) return null;

            string cleanText = rowText;
            int bracketIndex = cleanText.IndexOf('[');
            if (bracketIndex >= 0) cleanText = cleanText.Substring(0, bracketIndex);
            int tagIndex = cleanText.IndexOf('<');
            if (tagIndex >= 0) cleanText = cleanText.Substring(0, tagIndex);
            cleanText = cleanText.Trim();

            foreach (SelectableLevel lvl in StartOfRound.Instance.levels)
            {
                if (lvl == null) continue;
                
                if (!string.IsNullOrEmpty(lvl.PlanetName))
                {
                    string pName = lvl.PlanetName.Trim();
                    // Prefix matching in both directions lets row text with extra suffixes, or a
                    // shortened name, still find its level.
                    if (string.Equals(pName, cleanText, StringComparison.OrdinalIgnoreCase) || cleanText.StartsWith(pName, StringComparison.OrdinalIgnoreCase) || pName.StartsWith(cleanText, StringComparison.OrdinalIgnoreCase))
                    {
                        return lvl;
                    }
                }
                // Levels without a planet name are matched only by exact asset name.
                if (!string.IsNullOrEmpty(lvl.name) && string.Equals(lvl.name.Trim(), cleanText, StringComparison.OrdinalIgnoreCase))
                {
                    return lvl;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a positive current price unchanged. Otherwise it tries the loader's RoutePrice,
        /// then the catalogue by exact planet name, then by exact asset name, then the first
        /// catalogue key contained in either name. A price still at zero or below is returned as it
        /// is. Example: current 0, no loader data and planet name "68 Artifice" give 1500.
        /// </summary>
        private static int ResolveNaturalMoonPrice(SelectableLevel lvl, int currentPrice, Dictionary<SelectableLevel, object> lllDict = null, PropertyInfo pRoutePrice = null)
        {
            if (lvl == null) return currentPrice;

            // 1. Read real route price from LethalLevelLoader
            if (currentPrice <= 0 && lllDict != null && pRoutePrice != null)
            {
                // Only a positive loader price is taken; 0 or a negative value falls through to
                // the catalogue.
                if (lllDict.TryGetValue(lvl, out object extendedLevel) && extendedLevel != null)
                {
                    try
                    {
                        var priceObj = pRoutePrice.GetValue(extendedLevel);
                        if (priceObj is int p && p > 0)
                        {
                            currentPrice = p;
                        }
                    }
                    catch { }
                }
            }

            // 2. Fallback to authentic vanilla catalogue
            if (currentPrice <= 0)
            {
                // Exact keys are checked after trimming, and the catalogue ignores case.
                if (!string.IsNullOrEmpty(lvl.PlanetName) && naturalMoonPriceFallbacks.TryGetValue(lvl.PlanetName.Trim(), out int pPrice))
                {
                    return pPrice;
                }
                if (!string.IsNullOrEmpty(lvl.name) && naturalMoonPriceFallbacks.TryGetValue(lvl.name.Trim(), out int nPrice))
                {
                    return nPrice;
                }

                // Partial match
                foreach (var kvp in naturalMoonPriceFallbacks)
                {
                    // Keys are tried in enumeration order and the first one found inside either
                    // name wins. Example: a planet named "134Gratar-B" contains both "134Gratar"
                    // and "Gratar", and either gives 1500.
                    if ((!string.IsNullOrEmpty(lvl.PlanetName) && lvl.PlanetName.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (!string.IsNullOrEmpty(lvl.name) && lvl.name.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        return kvp.Value;
                    }
                }
            }
            return currentPrice;
        }

        /// <summary>
        /// Walks every noun of the terminal's route keyword. In each moon node it finds the confirm
        /// and deny options and the option whose result reroutes, and points confirm at that node,
        /// and deny at the first non-rerouting result, when confirm was wrong. It also restores
        /// prices on the reroute and moon nodes and appends routable, unlocked levels to
        /// moonsCatalogueList. Levels are found by using buyRerouteToMoon as an index into
        /// StartOfRound.levels, or into the catalogue when StartOfRound is missing.
        /// </summary>
        public static void RepairTerminalMoonRoutes(Terminal terminal)
        {
            try
            {
                if (terminal == null || terminal.terminalNodes == null || terminal.terminalNodes.allKeywords == null) return;

                TerminalKeyword routeKeyword = null;
                for (int i = 0; i < terminal.terminalNodes.allKeywords.Length; i++)
                {
                    TerminalKeyword kw = terminal.terminalNodes.allKeywords[i];
                    // Only the first keyword whose word is "route", ignoring case, is used.
                    if (kw != null && string.Equals(kw.word, "route", StringComparison.OrdinalIgnoreCase))
                    {
                        routeKeyword = kw;
                        break;
                    }
                }

                // The lock cache is read fresh here because the catalogue leaves locked moons out.
                if (routeKeyword == null || routeKeyword.compatibleNouns == null) return;
                // The catalogue below leaves locked moons out, so the lock cache is read fresh.
                RefreshLockedMoonsCache();

                int repairedCount = 0;
                int totalRoutableCount = 0;
                // Edits are made on a copy, which is written back only if something was added.
                List<SelectableLevel> moonsCatalogue = terminal.moonsCatalogueList != null ? new List<SelectableLevel>(terminal.moonsCatalogueList) : new List<SelectableLevel>();
                int addedToCatalogue = 0;
                SelectableLevel[] levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : terminal.moonsCatalogueList;

                for (int i = 0; i < routeKeyword.compatibleNouns.Length; i++)
                {
                    CompatibleNoun noun = routeKeyword.compatibleNouns[i];
                    if (noun == null || noun.result == null) continue;

                    TerminalNode moonNode = noun.result;
                    // Nouns whose node has no options cannot be confirmed and are skipped.
                    if (moonNode.terminalOptions == null || moonNode.terminalOptions.Length == 0) continue;

                    CompatibleNoun confirmNoun = null;
                    CompatibleNoun denyNoun = null;
                    TerminalNode correctRerouteNode = null;
                    TerminalNode echoNode = null;

                    for (int j = 0; j < moonNode.terminalOptions.Length; j++)
                    {
                        CompatibleNoun opt = moonNode.terminalOptions[j];
                        if (opt == null) continue;

                        if (opt.noun != null)
                        {
                            if (string.Equals(opt.noun.word, "confirm", StringComparison.OrdinalIgnoreCase))
                                confirmNoun = opt;
                            else if (string.Equals(opt.noun.word, "deny", StringComparison.OrdinalIgnoreCase))
                                denyNoun = opt;
                        }

                        // When several options reroute, the last one found is kept; the echo node
                        // is the first non-rerouting result.
                        if (opt.result != null)
                        {
                            if (opt.result.buyRerouteToMoon >= 0)
                                correctRerouteNode = opt.result;
                            else if (echoNode == null)
                                echoNode = opt.result;
                        }
                    }

                    // Example: confirm → echo node and deny → reroute node for level 4 make
                    // confirm point at the level 4 node and deny at the echo node, counted as one
                    // repair. A confirm already pointing at the reroute node is left alone.
                    if (confirmNoun != null && correctRerouteNode != null && confirmNoun.result != correctRerouteNode)
                    {
                        confirmNoun.result = correctRerouteNode;
                        if (denyNoun != null && echoNode != null)
                        {
                            denyNoun.result = echoNode;
                        }
                        repairedCount++;
                    }

                    if (correctRerouteNode != null && correctRerouteNode.buyRerouteToMoon >= 0)
                    {
                        totalRoutableCount++;
                        
                        // The index check keeps reroute targets beyond the end of the array from
                        // being looked up.
                        if (levels != null && correctRerouteNode.buyRerouteToMoon < levels.Length)
                        {
                            SelectableLevel lvl = levels[correctRerouteNode.buyRerouteToMoon];
                            if (lvl != null)
                            {
                                if (Configuration.RestoreNaturalMoonPrices.Value)
                                {
                                    // Restore natural progression pricing in terminal node & nouns!
                                    int naturalPrice = ResolveNaturalMoonPrice(lvl, correctRerouteNode.itemCost, null, null);
                                    if (naturalPrice > 0)
                                    {
                                        correctRerouteNode.itemCost = naturalPrice;
                                        moonNode.itemCost = naturalPrice;
                                    }
                                }

                                // Dynamically inject into Terminal.moonsCatalogueList so it appears on the Moons page and in the store!
                                if (!moonsCatalogue.Contains(lvl) && !IsMoonLocked(lvl))
                                {
                                    // Levels whose planet name contains "Gordion" stay out of the
                                    // catalogue; a null planet name is allowed in.
                                    if (lvl.PlanetName == null || !lvl.PlanetName.Contains("Gordion"))
                                    {
                                        moonsCatalogue.Add(lvl);
                                        addedToCatalogue++;
                                    }
                                }
                            }
                        }
                    }
                }

                // The terminal's array is replaced only when levels were added, so a run with only
                // route repairs leaves it as it was.
                if (addedToCatalogue > 0)
                {
                    terminal.moonsCatalogueList = moonsCatalogue.ToArray();
                }

                if (repairedCount > 0 || addedToCatalogue > 0)
                {
                    Plugin.Log?.LogInfo($"[ModpackFixes] Repaired {repairedCount} inverted DawnLib/LLL moon route nodes and added {addedToCatalogue} custom moons to catalogue! Total routable moons ready in CrackedTerminal: {totalRoutableCount}.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] RepairTerminalMoonRoutes error: {ex.Message}");
            }
        }

        /// <summary>
        /// Repairs ALL broken/null SpawnPositionTypes across every registered item to fix empty ItemGroup prefab crashes & console errors!
        /// </summary>
        public static void RepairAllItemGroups()
        {
            // Finds the GeneralItemClass, TabletopItems and SmallItems groups by name, first in
            // items' own spawn lists and, if GeneralItemClass is still missing, among all loaded
            // ItemGroup assets. It then removes null groups from every item and gives each scrap
            // item left with no groups the groups it found, with SmallItems only for one-handed
            // items.
            try
            {
                if (StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null || StartOfRound.Instance.allItemsList.itemsList == null)
                {
                    return;
                }

                List<Item> allItems = StartOfRound.Instance.allItemsList.itemsList;

                ItemGroup generalItemClass = null;
                ItemGroup tabletopItems = null;
                ItemGroup smallItems = null;

                // Search items list
                for (int i = 0; i < allItems.Count; i++)
                {
                    Item item = allItems[i];
                    // Items without a group list are skipped during the search; the repair pass
                    // below creates one for scrap.
                    if (item == null || item.spawnPositionTypes == null) continue;

                    for (int j = 0; j < item.spawnPositionTypes.Count; j++)
                    {
                        ItemGroup group = item.spawnPositionTypes[j];
                        if (group == null) continue;

                        // Within the else-if chain, each group fills at most one slot and the
                        // first group found under each name wins.
                        if (generalItemClass == null && string.Equals(group.name, "GeneralItemClass", StringComparison.OrdinalIgnoreCase)) generalItemClass = group;
                        else if (tabletopItems == null && string.Equals(group.name, "TabletopItems", StringComparison.OrdinalIgnoreCase)) tabletopItems = group;
                        else if (smallItems == null && string.Equals(group.name, "SmallItems", StringComparison.OrdinalIgnoreCase)) smallItems = group;
                    }
                }

                // fallback to global search
                if (generalItemClass == null)
                {
                    // FindObjectsOfTypeAll also returns loaded assets not placed in any scene.
                    // This search runs only when GeneralItemClass was not found; a missing
                    // TabletopItems or SmallItems alone does not start it.
                    ItemGroup[] allGroups = Resources.FindObjectsOfTypeAll<ItemGroup>();
                    if (allGroups != null)
                    {
                        for (int i = 0; i < allGroups.Length; i++)
                        {
                            ItemGroup group = allGroups[i];
                            if (group == null) continue;
                            if (generalItemClass == null && string.Equals(group.name, "GeneralItemClass", StringComparison.OrdinalIgnoreCase)) generalItemClass = group;
                            else if (tabletopItems == null && string.Equals(group.name, "TabletopItems", StringComparison.OrdinalIgnoreCase)) tabletopItems = group;
                            else if (smallItems == null && string.Equals(group.name, "SmallItems", StringComparison.OrdinalIgnoreCase)) smallItems = group;
                        }
                    }
                }

                // Now fix all nulls/empties
                int fixedCount = 0;
                for (int i = 0; i < allItems.Count; i++)
                {
                    Item item = allItems[i];
                    if (item == null) continue;

                    bool changed = false;
                    if (item.spawnPositionTypes != null)
                    {
                        // RemoveAll returns how many were removed; any removal counts the item as
                        // fixed.
                        if (item.spawnPositionTypes.RemoveAll(g => g == null) > 0)
                        {
                            changed = true;
                        }
                    }
                    else if (item.isScrap)
                    {
                        // Only scrap gets a new list; a null list on a non-scrap item stays null.
                        item.spawnPositionTypes = new List<ItemGroup>();
                        changed = true;
                    }

                    // Example: a two-handed scrap item with an empty list gets GeneralItemClass
                    // and TabletopItems, and a one-handed one also gets SmallItems. Groups that
                    // were not found are skipped, so the list can stay empty while the item is
                    // still counted.
                    if (item.isScrap && item.spawnPositionTypes != null && item.spawnPositionTypes.Count == 0)
                    {
                        if (generalItemClass != null) item.spawnPositionTypes.Add(generalItemClass);
                        if (tabletopItems != null) item.spawnPositionTypes.Add(tabletopItems);
                        if (!item.twoHanded && smallItems != null) item.spawnPositionTypes.Add(smallItems);
                        changed = true;
                    }

                    if (changed) fixedCount++;
                }

                if (fixedCount > 0)
                {
                    Plugin.Log?.LogInfo($"[ModpackFixes] Repaired null/empty ItemGroup spawnPositionTypes on {fixedCount} scrap items (GeneralItemClass + TabletopItems assigned).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] RepairAllItemGroups error: {ex.Message}");
            }
        }

        private static bool IsExcludedScrap(Item item)
        {
            // Null items, non-scrap items and items without a spawn prefab count as excluded,
            // along with items whose name or itemName is in the exclusion set.
            if (item == null || !item.isScrap || item.spawnPrefab == null) return true;
            if (!string.IsNullOrEmpty(item.name) && excludedInternalScrapNames.Contains(item.name)) return true;
            if (!string.IsNullOrEmpty(item.itemName) && excludedInternalScrapNames.Contains(item.itemName)) return true;
            return false;
        }

        private static bool IsExcludedEnemy(EnemyType enemy)
        {
            // Null types and types without a prefab count as excluded, so the pools only hold
            // enemies that have a prefab.
            if (enemy == null || enemy.enemyPrefab == null) return true;
            
            // 1. Check hardcoded exclusion names
            if (!string.IsNullOrEmpty(enemy.name))
            {
                // Beyond exact names, any asset name containing "4666" or "yule", ignoring case,
                // is excluded.
                if (excludedInternalEnemyNames.Contains(enemy.name) || 
                    enemy.name.IndexOf("4666", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    enemy.name.IndexOf("yule", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            if (!string.IsNullOrEmpty(enemy.enemyName))
            {
                if (excludedInternalEnemyNames.Contains(enemy.enemyName) || 
                    enemy.enemyName.IndexOf("4666", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    enemy.enemyName.IndexOf("yule", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            // 2. Check prefab name
            if (enemy.enemyPrefab != null)
            {
                if (enemy.enemyPrefab.name.IndexOf("4666", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    enemy.enemyPrefab.name.IndexOf("yule", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds or rebuilds global item & enemy pools across ALL SelectableLevels.
        /// </summary>
        public static void BuildGlobalPools(bool forceRebuild = false)
        {
            // Sums each item's and enemy's positive rarities over all levels, keeping a total and
            // a count per entry (x = total, y = number of levels). It then adds remaining scrap
            // from allItemsList at 18 and remaining loaded enemy types at 15, and turns each sum
            // into a clamped average. Scrap weights clamp to 12–26 and enemy weights to 10–24.
            if (poolsBuilt && !forceRebuild) return;
            // Without StartOfRound levels nothing is built and poolsBuilt stays false, so the next
            // Ensure call tries again.
            if (StartOfRound.Instance == null || StartOfRound.Instance.levels == null) return;

            SelectableLevel[] levels = StartOfRound.Instance.levels;
            Dictionary<Item, Vector2Int> itemSums = new Dictionary<Item, Vector2Int>(); 
            Dictionary<EnemyType, Vector2Int> insideSums = new Dictionary<EnemyType, Vector2Int>();
            Dictionary<EnemyType, Vector2Int> outsideSums = new Dictionary<EnemyType, Vector2Int>();
            Dictionary<EnemyType, Vector2Int> daytimeSums = new Dictionary<EnemyType, Vector2Int>();

            // 1. Scan all existing level configurations
            for (int l = 0; l < levels.Length; l++)
            {
                SelectableLevel lvl = levels[l];
                if (lvl == null) continue;

                if (lvl.spawnableScrap != null)
                {
                    for (int s = 0; s < lvl.spawnableScrap.Count; s++)
                    {
                        SpawnableItemWithRarity srw = lvl.spawnableScrap[s];
                        if (srw == null || IsExcludedScrap(srw.spawnableItem)) continue;
                        // Vector2Int is a struct, so the changed copy is stored back into the
                        // dictionary after each update.
                        if (!itemSums.TryGetValue(srw.spawnableItem, out Vector2Int sums)) sums = Vector2Int.zero;
                        // Scrap with rarity 0 still gets an entry with count 0, so it enters the
                        // pool at the default 16 rather than the 18 used for unlisted items.
                        if (srw.rarity > 0) { sums.x += srw.rarity; sums.y++; }
                        itemSums[srw.spawnableItem] = sums;
                    }
                }

                if (lvl.Enemies != null)
                {
                    for (int e = 0; e < lvl.Enemies.Count; e++)
                    {
                        SpawnableEnemyWithRarity ew = lvl.Enemies[e];
                        // Unlike scrap, enemies with rarity 0 or less are skipped entirely, so an
                        // enemy listed only at 0 enters the pool through the resource scan at 15
                        // when it is among the loaded EnemyType assets.
                        if (ew == null || IsExcludedEnemy(ew.enemyType) || ew.rarity <= 0) continue;
                        if (!insideSums.TryGetValue(ew.enemyType, out Vector2Int sums)) sums = Vector2Int.zero;
                        sums.x += ew.rarity; sums.y++;
                        insideSums[ew.enemyType] = sums;
                    }
                }

                if (lvl.OutsideEnemies != null)
                {
                    for (int e = 0; e < lvl.OutsideEnemies.Count; e++)
                    {
                        SpawnableEnemyWithRarity ew = lvl.OutsideEnemies[e];
                        if (ew == null || IsExcludedEnemy(ew.enemyType) || ew.rarity <= 0) continue;
                        if (!outsideSums.TryGetValue(ew.enemyType, out Vector2Int sums)) sums = Vector2Int.zero;
                        sums.x += ew.rarity; sums.y++;
                        outsideSums[ew.enemyType] = sums;
                    }
                }

                if (lvl.DaytimeEnemies != null)
                {
                    for (int e = 0; e < lvl.DaytimeEnemies.Count; e++)
                    {
                        SpawnableEnemyWithRarity ew = lvl.DaytimeEnemies[e];
                        if (ew == null || IsExcludedEnemy(ew.enemyType) || ew.rarity <= 0) continue;
                        if (!daytimeSums.TryGetValue(ew.enemyType, out Vector2Int sums)) sums = Vector2Int.zero;
                        sums.x += ew.rarity; sums.y++;
                        daytimeSums[ew.enemyType] = sums;
                    }
                }
            }

            // 2. Scan global StartOfRound.allItemsList items (perfect exhaustive coverage of all scrap items)
            if (StartOfRound.Instance.allItemsList != null && StartOfRound.Instance.allItemsList.itemsList != null)
            {
                List<Item> allItems = StartOfRound.Instance.allItemsList.itemsList;
                for (int i = 0; i < allItems.Count; i++)
                {
                    Item itm = allItems[i];
                    if (IsExcludedScrap(itm)) continue;
                    // Only items with a positive maxValue are added; 18 with a count of 1 averages
                    // to 18.
                    if (itm.maxValue > 0 && !itemSums.ContainsKey(itm))
                    {
                        itemSums[itm] = new Vector2Int(18, 1);
                    }
                }
            }

            // 3. Scan EnemyType global resources for coverage
            EnemyType[] allEnemyTypes = Resources.FindObjectsOfTypeAll<EnemyType>();
            if (allEnemyTypes != null)
            {
                for (int e = 0; e < allEnemyTypes.Length; e++)
                {
                    EnemyType en = allEnemyTypes[e];
                    if (IsExcludedEnemy(en)) continue;
                    // An enemy already in any category is left alone; otherwise its flags pick one
                    // category, daytime first, then outside, else inside.
                    if (!insideSums.ContainsKey(en) && !outsideSums.ContainsKey(en) && !daytimeSums.ContainsKey(en))
                    {
                        if (en.isDaytimeEnemy) daytimeSums[en] = new Vector2Int(15, 1);
                        else if (en.isOutsideEnemy) outsideSums[en] = new Vector2Int(15, 1);
                        else insideSums[en] = new Vector2Int(15, 1);
                    }
                }
            }

            // 4. Compute weighted averages for each item & enemy
            foreach (KeyValuePair<Item, Vector2Int> kvp in itemSums)
            {
                // Example: rarities 40 and 10 on two moons give (50, 2), an average of 25, kept as
                // 25; a single rarity of 100 clamps to 26 and a rarity of 5 clamps to 12.
                int avg = kvp.Value.y > 0 ? Mathf.RoundToInt((float)kvp.Value.x / kvp.Value.y) : 16;
                int weight = Mathf.Clamp(avg, 12, 26);
                // The map persists across rebuilds and only raises, so a weight once stored never
                // drops even when levels change.
                if (!globalScrapWeights.ContainsKey(kvp.Key) || globalScrapWeights[kvp.Key] < weight)
                    globalScrapWeights[kvp.Key] = weight;
            }

            foreach (KeyValuePair<EnemyType, Vector2Int> kvp in insideSums)
            {
                // Example: inside rarities 30 and 60 average 45 and clamp to 24; a rarity of 6 on
                // one moon clamps to 10.
                int avg = kvp.Value.y > 0 ? Mathf.RoundToInt((float)kvp.Value.x / kvp.Value.y) : 15;
                int weight = Mathf.Clamp(avg, 10, 24);
                if (!globalInsideEnemies.ContainsKey(kvp.Key) || globalInsideEnemies[kvp.Key] < weight)
                    globalInsideEnemies[kvp.Key] = weight;
            }
            foreach (KeyValuePair<EnemyType, Vector2Int> kvp in outsideSums)
            {
                int avg = kvp.Value.y > 0 ? Mathf.RoundToInt((float)kvp.Value.x / kvp.Value.y) : 15;
                int weight = Mathf.Clamp(avg, 10, 24);
                if (!globalOutsideEnemies.ContainsKey(kvp.Key) || globalOutsideEnemies[kvp.Key] < weight)
                    globalOutsideEnemies[kvp.Key] = weight;
            }
            foreach (KeyValuePair<EnemyType, Vector2Int> kvp in daytimeSums)
            {
                int avg = kvp.Value.y > 0 ? Mathf.RoundToInt((float)kvp.Value.x / kvp.Value.y) : 15;
                int weight = Mathf.Clamp(avg, 10, 24);
                if (!globalDaytimeEnemies.ContainsKey(kvp.Key) || globalDaytimeEnemies[kvp.Key] < weight)
                    globalDaytimeEnemies[kvp.Key] = weight;
            }

            // Set even when no levels held anything, so later Ensure calls rebuild only if their
            // pool is empty.
            poolsBuilt = true;
            Plugin.Log?.LogInfo($"[ModpackFixes] Built Global Pools across {levels.Length} moons: {globalScrapWeights.Count} Scrap Items | {globalInsideEnemies.Count} Inside Monsters | {globalOutsideEnemies.Count} Outside Monsters | {globalDaytimeEnemies.Count} Daytime Monsters.");
        }

        public static void EnsureLevelHasAllScrap(SelectableLevel level)
        {
            // Adds every pooled item the level lacks at its pool weight and restores the weight of
            // existing entries only when it is 0 or less; positive rarities set by the level or by
            // other mods are kept.
            if (level == null || !Configuration.EnableAllScrapOnAllMoons.Value) return;
            // Without force an earlier build is reused; a build runs only when none exists or the
            // scrap pool is empty.
            if (!poolsBuilt || globalScrapWeights.Count == 0) BuildGlobalPools(false);

            if (level.spawnableScrap == null)
                level.spawnableScrap = new List<SpawnableItemWithRarity>();

            // O(1) map check to ensure uniqueness
            Dictionary<Item, SpawnableItemWithRarity> existing = new Dictionary<Item, SpawnableItemWithRarity>();
            // Only the first entry per item is indexed; later duplicates are neither changed nor
            // removed.
            for (int i = 0; i < level.spawnableScrap.Count; i++)
            {
                SpawnableItemWithRarity srw = level.spawnableScrap[i];
                if (srw != null && srw.spawnableItem != null && !existing.ContainsKey(srw.spawnableItem))
                    existing[srw.spawnableItem] = srw;
            }

            foreach (KeyValuePair<Item, int> kvp in globalScrapWeights)
            {
                if (kvp.Key == null) continue;
                if (existing.TryGetValue(kvp.Key, out SpawnableItemWithRarity existingSrw))
                {
                    if (existingSrw.rarity <= 0) existingSrw.rarity = kvp.Value; // Restore weight if reset to 0 by other mods!
                }
                else
                {
                    level.spawnableScrap.Add(new SpawnableItemWithRarity(kvp.Key, kvp.Value));
                }
            }
        }

        public static void EnsureLevelHasAllMonsters(SelectableLevel level)
        {
            // Creates missing lists, removes excluded enemies from each, then fills each list from
            // its matching pool.
            if (level == null || !Configuration.EnableAllMonstersOnAllMoons.Value) return;
            // The rebuild check looks only at the inside pool; empty outside or daytime pools
            // alone do not trigger one.
            if (!poolsBuilt || globalInsideEnemies.Count == 0) BuildGlobalPools(false);

            if (level.Enemies == null) level.Enemies = new List<SpawnableEnemyWithRarity>();
            if (level.OutsideEnemies == null) level.OutsideEnemies = new List<SpawnableEnemyWithRarity>();
            if (level.DaytimeEnemies == null) level.DaytimeEnemies = new List<SpawnableEnemyWithRarity>();

            // Delete excluded monsters from existing categories
            level.Enemies.RemoveAll(e => e != null && IsExcludedEnemy(e.enemyType));
            // Null entries are kept by these filters; EnsureEnemyCategoryList skips them when
            // indexing.
            level.OutsideEnemies.RemoveAll(e => e != null && IsExcludedEnemy(e.enemyType));
            level.DaytimeEnemies.RemoveAll(e => e != null && IsExcludedEnemy(e.enemyType));

            EnsureEnemyCategoryList(level.Enemies, globalInsideEnemies);
            EnsureEnemyCategoryList(level.OutsideEnemies, globalOutsideEnemies);
            EnsureEnemyCategoryList(level.DaytimeEnemies, globalDaytimeEnemies);
        }

        private static void EnsureEnemyCategoryList(List<SpawnableEnemyWithRarity> list, Dictionary<EnemyType, int> pool)
        {
            // Same rule as for scrap: missing types are appended at pool weight, and existing ones
            // get the pool weight only when theirs is 0 or less; only the first entry per type is
            // considered.
            Dictionary<EnemyType, SpawnableEnemyWithRarity> existing = new Dictionary<EnemyType, SpawnableEnemyWithRarity>();
            for (int i = 0; i < list.Count; i++)
            {
                SpawnableEnemyWithRarity ew = list[i];
                if (ew != null && ew.enemyType != null && !existing.ContainsKey(ew.enemyType))
                    existing[ew.enemyType] = ew;
            }

            foreach (KeyValuePair<EnemyType, int> kvp in pool)
            {
                if (kvp.Key == null) continue;
                if (existing.TryGetValue(kvp.Key, out SpawnableEnemyWithRarity existingEw))
                {
                    if (existingEw.rarity <= 0) existingEw.rarity = kvp.Value;
                }
                else
                {
                    list.Add(new SpawnableEnemyWithRarity(kvp.Key, kvp.Value));
                }
            }
        }

        // --- Harmony Patches for DawnLib ---
        public static void Dawn_FreezeItemContent_Prefix()
        {
            // Runs before the DawnLib handler freezes item content: repairs item groups, rebuilds
            // the pools and, when all-scrap is on, fills every level's scrap list.
            try
            {
                RepairAllItemGroups();
                BuildGlobalPools(forceRebuild: true);
                if (Configuration.EnableAllScrapOnAllMoons.Value && StartOfRound.Instance != null && StartOfRound.Instance.levels != null)
                {
                    for (int i = 0; i < StartOfRound.Instance.levels.Length; i++)
                    {
                        EnsureLevelHasAllScrap(StartOfRound.Instance.levels[i]);
                    }
                    Plugin.Log?.LogInfo($"[ModpackFixes] Pre-populated all {globalScrapWeights.Count} floor scrap items across all {StartOfRound.Instance.levels.Length} moons prior to DawnLib FreezeItemContent!");
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[ModpackFixes] Dawn_FreezeItemContent_Prefix error: {ex.Message}"); }
        }
        public static void Dawn_UpdateItemWeightsOnLevel_Postfix(SelectableLevel level)
        {
            // Runs after the handler writes weights for one level, so items it left out are added
            // back and entries it set to 0 or less get the pool weight.
            try { EnsureLevelHasAllScrap(level); } catch { }
        }
        public static void Dawn_RegisterEnemies_Prefix()
        {
            try
            {
                // Unlike the item prefix, item groups are not repaired here before the rebuild.
                BuildGlobalPools(forceRebuild: true);
                if (Configuration.EnableAllMonstersOnAllMoons.Value && StartOfRound.Instance != null && StartOfRound.Instance.levels != null)
                {
                    for (int i = 0; i < StartOfRound.Instance.levels.Length; i++)
                    {
                        EnsureLevelHasAllMonsters(StartOfRound.Instance.levels[i]);
                    }
                    Plugin.Log?.LogInfo($"[ModpackFixes] Pre-populated all monsters ({globalInsideEnemies.Count} Inside, {globalOutsideEnemies.Count} Outside, {globalDaytimeEnemies.Count} Daytime) across all {StartOfRound.Instance.levels.Length} moons prior to DawnLib RegisterEnemies!");
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[ModpackFixes] Dawn_RegisterEnemies_Prefix error: {ex.Message}"); }
        }
        public static void Dawn_UpdateEnemyWeightsOnLevel_Postfix(SelectableLevel level)
        {
            // Errors are swallowed so the handler's own flow continues.
            try { EnsureLevelHasAllMonsters(level); } catch { }
        }

        // --- Active Spawn Redundancy Harness for Terminal Route Swaps ---
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        public static void RoundManager_SpawnScrapInLevel_Prefix(RoundManager __instance)
        {
            try
            {
                // Priority.Last runs this after other prefixes have changed the level, right
                // before scrap is chosen.
                if (__instance == null) return;
                if (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null)
                {
                    // The round manager's level is overwritten with StartOfRound's whenever that
                    // one is set, so both spawn from the same level.
                    __instance.currentLevel = StartOfRound.Instance.currentLevel;
                }
                RepairAllItemGroups();
                // The option check is inside EnsureLevelHasAllScrap, while the item group repair
                // runs either way.
                EnsureLevelHasAllScrap(__instance.currentLevel);

                if (!loggedScrapHeartbeat && __instance.currentLevel != null)
                {
                    loggedScrapHeartbeat = true;
                    Plugin.Log?.LogInfo($"[ModpackFixes] SpawnScrapInLevel verified on '{__instance.currentLevel.PlanetName}': {__instance.currentLevel.spawnableScrap?.Count ?? 0} scrap items active in spawn pool!");
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[ModpackFixes] SpawnScrapInLevel_Prefix error: {ex.Message}"); }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.RefreshEnemiesList))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        public static void RoundManager_RefreshEnemiesList_Prefix(RoundManager __instance)
        {
            try
            {
                if (__instance == null) return;
                if (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null)
                {
                    __instance.currentLevel = StartOfRound.Instance.currentLevel;
                }
                // As with scrap, the option check is inside EnsureLevelHasAllMonsters.
                EnsureLevelHasAllMonsters(__instance.currentLevel);

                if (!loggedMonsterHeartbeat && __instance.currentLevel != null)
                {
                    loggedMonsterHeartbeat = true;
                    Plugin.Log?.LogInfo($"[ModpackFixes] RefreshEnemiesList verified on '{__instance.currentLevel.PlanetName}': {__instance.currentLevel.Enemies?.Count ?? 0} Inside, {__instance.currentLevel.OutsideEnemies?.Count ?? 0} Outside, {__instance.currentLevel.DaytimeEnemies?.Count ?? 0} Daytime monsters active!");
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[ModpackFixes] RefreshEnemiesList_Prefix error: {ex.Message}"); }
        }

        [HarmonyPatch(typeof(RoundManager), "AssignRandomEnemyToVent")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        public static void RoundManager_AssignRandomEnemyToVent_Prefix(RoundManager __instance)
        {
            try
            {
                // Besides refilling the pool, this prefix clears spawningDisabled on every inside
                // enemy the level lists with positive rarity that is also in the inside pool. The
                // flag belongs to the shared EnemyType, so the change holds on every level.
                if (__instance == null || !Configuration.EnableAllMonstersOnAllMoons.Value) return;
                if (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null)
                {
                    __instance.currentLevel = StartOfRound.Instance.currentLevel;
                }
                SelectableLevel lvl = __instance.currentLevel;
                if (lvl == null || lvl.Enemies == null) return;

                EnsureLevelHasAllMonsters(lvl);

                for (int i = 0; i < lvl.Enemies.Count; i++)
                {
                    SpawnableEnemyWithRarity ew = lvl.Enemies[i];
                    if (ew != null && ew.enemyType != null && ew.rarity > 0 && globalInsideEnemies.ContainsKey(ew.enemyType))
                    {
                        ew.enemyType.spawningDisabled = false; // Ensure unlocked!
                    }
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.PlotOutEnemiesForNextHour))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        public static void RoundManager_PlotOutEnemiesForNextHour_Prefix(RoundManager __instance)
        {
            try
            {
                // Refills the enemy lists before the next hour's enemies are planned.
                if (__instance == null || !Configuration.EnableAllMonstersOnAllMoons.Value) return;
                if (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null)
                {
                    __instance.currentLevel = StartOfRound.Instance.currentLevel;
                }
                EnsureLevelHasAllMonsters(__instance.currentLevel);
            }
            catch { }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnEnemiesOutside))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        public static void RoundManager_SpawnEnemiesOutside_EnforcePool_Prefix(RoundManager __instance)
        {
            try
            {
                // Refills the enemy lists before outside enemies are spawned.
                if (__instance == null || !Configuration.EnableAllMonstersOnAllMoons.Value) return;
                if (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null)
                {
                    __instance.currentLevel = StartOfRound.Instance.currentLevel;
                }
                EnsureLevelHasAllMonsters(__instance.currentLevel);
            }
            catch { }
        }

        // ==========================================
        // SHIP STORAGE CLOSET (IN-SHIP LOCKER) TRACKING PROTECTION!
        // ==========================================
        private static bool IsItemInsideShipStorageLocker(GrabbableObject item)
        {
            // Walks up the item's parents looking for a name containing "StorageCloset" or
            // "PlacementBlocker (5)", or a ship object or auto-parent spot with unlockable ID 7.
            // If none is found it falls back to position, testing the item against the joined
            // renderer bounds, then collider bounds, of every AutoParentToShip identified the same
            // way.
            if (item == null || item.transform == null) return false;
            
            Transform parent = item.transform.parent;
            while (parent != null)
            {
                string pName = parent.name;
                if (!string.IsNullOrEmpty(pName))
                {
                    if (pName.IndexOf("StorageCloset", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        pName.IndexOf("PlacementBlocker (5)", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                var pShipObj = parent.GetComponent<PlaceableShipObject>();
                if (pShipObj != null && pShipObj.unlockableID == 7) return true;

                var pAuto = parent.GetComponent<AutoParentToShip>();
                if (pAuto != null && pAuto.unlockableID == 7) return true;

                parent = parent.parent;
            }

            Vector3 itemPos = item.transform.position;
            // The scene scan runs once per item reaching this fallback, so it costs more than the
            // parent walk.
            AutoParentToShip[] allAutoSpots = UnityEngine.Object.FindObjectsOfType<AutoParentToShip>();
            if (allAutoSpots != null)
            {
                for (int i = 0; i < allAutoSpots.Length; i++)
                {
                    AutoParentToShip spot = allAutoSpots[i];
                    if (spot == null) continue;

                    // A spot counts by its own unlockable ID or name, or by a PlaceableShipObject
                    // child with ID 7.
                    bool isStorageCloset = (spot.unlockableID == 7) || 
                                         (spot.name != null && spot.name.IndexOf("StorageCloset", StringComparison.OrdinalIgnoreCase) >= 0);
                    
                    if (!isStorageCloset)
                    {
                        var child = spot.GetComponentInChildren<PlaceableShipObject>();
                        if (child != null && child.unlockableID == 7) isStorageCloset = true;
                    }

                    if (isStorageCloset)
                    {
                        Renderer[] rends = spot.GetComponentsInChildren<Renderer>();
                        if (rends != null && rends.Length > 0)
                        {
                            Bounds bounds = rends[0].bounds;
                            for (int r = 1; r < rends.Length; r++)
                            {
                                if (rends[r] != null) bounds.Encapsulate(rends[r].bounds);
                            }
                            // Bounds.Expand grows the total size by 0.32, which is 0.16 per side.
                            // Example: bounds of 2×3×1 become 2.32×3.32×1.32, so an item resting
                            // just outside a face still counts.
                            bounds.Expand(0.32f);
                            if (bounds.Contains(itemPos)) return true;
                        }

                        // Colliders are tested as well, so a spot whose renderers miss the item
                        // can still match by its colliders.
                        Collider[] cols = spot.GetComponentsInChildren<Collider>();
                        if (cols != null && cols.Length > 0)
                        {
                            Bounds bounds = cols[0].bounds;
                            for (int c = 1; c < cols.Length; c++)
                            {
                                if (cols[c] != null) bounds.Encapsulate(cols[c].bounds);
                            }
                            bounds.Expand(0.32f);
                            if (bounds.Contains(itemPos)) return true;
                        }
                    }
                }
            }

            return false;
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static void RoundManager_DespawnPropsAtEndOfRound_Prefix(bool despawnAllItems)
        {
            // Cleared before any early return, so leftovers from an earlier round are never
            // restored by this round's postfix.
            temporarilyProtectedLockerItems.Clear();
            lockerItemSharedProperties.Clear();

            try
            {
                // Acts only on a team wipe and only when the call is not despawning every item.
                if (!Configuration.KeepLockerItemsOnTeamWipe.Value || despawnAllItems) return;
                if (StartOfRound.Instance == null || !StartOfRound.Instance.allPlayersDead) return;

                GrabbableObject[] allObjects = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
                if (allObjects == null) return;

                for (int i = 0; i < allObjects.Length; i++)
                {
                    GrabbableObject item = allObjects[i];
                    // Deactivated, held and non-scrap objects are skipped.
                    if (item == null || item.deactivated || item.isHeld || item.itemProperties == null) continue;
                    if (!item.itemProperties.isScrap) continue;

                    // Verify this is a Ship Storage Locker item that players left behind!
                    bool isInsideLocker = IsItemInsideShipStorageLocker(item);

                    if (isInsideLocker)
                    {
                        // Prevent vanilla DespawnPropsAtEndOfRound from destroying it by temporarily
                        // marking it as a non-scrap item inside the ship.
                        item.isInShipRoom = true;
                        // Only the Item swap is undone in the postfix; isInShipRoom and
                        // isInElevator stay true afterwards.
                        item.isInElevator = true;
                        // This is undone in the postfix. The list is what links the two halves, so
                        // every item changed here must be added to it. The Item is a copy, so
                        // other items of the same kind stay scrap.
                        lockerItemSharedProperties[item] = item.itemProperties;
                        item.itemProperties = UnityEngine.Object.Instantiate(item.itemProperties);
                        item.itemProperties.isScrap = false;

                        // An object is listed only after its Item was copied, which the postfix
                        // relies on when it looks up the saved one.
                        temporarilyProtectedLockerItems.Add(item);
                    }
                }

                if (temporarilyProtectedLockerItems.Count > 0)
                {
                    Plugin.Log?.LogInfo($"[ModpackFixes] Protected {temporarilyProtectedLockerItems.Count} scrap item(s) inside the Ship Storage Locker from Team Wipe despawn!");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] DespawnPropsAtEndOfRound_Prefix error: {ex.Message}");
            }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void RoundManager_DespawnPropsAtEndOfRound_Postfix()
        {
            // Priority.Last runs this after other postfixes of the despawn method. Each protected
            // object's copied Item is destroyed and the saved shared one put back, and the finally
            // block clears both collections even if restoring stops part way.
            try
            {
                // Puts the shared Item back and marks the item as persisted so it stays aboard
                // into the next round.
                for (int i = 0; i < temporarilyProtectedLockerItems.Count; i++)
                {
                    GrabbableObject item = temporarilyProtectedLockerItems[i];
                    if (item != null && item.itemProperties != null)
                    {
                        // The copy is destroyed before the reference is swapped back, since
                        // afterwards nothing points at it.
                        UnityEngine.Object.Destroy(item.itemProperties);
                        item.itemProperties = lockerItemSharedProperties[item];
                        // isScrap is set on the shared Item, which was scrap when the prefix saved
                        // it.
                        item.itemProperties.isScrap = true;
                        item.scrapPersistedThroughRounds = true; // Ensure it persists on ship landing!
                    }
                }
            }
            catch { }
            finally
            {
                temporarilyProtectedLockerItems.Clear();
                lockerItemSharedProperties.Clear();
            }
        }

        public static void RestoreAllPlayersFullHealthInOrbit()
        {
            // Sets health to 100 and clears critical injury and heavy bleeding on every player
            // script, then on the local player, and refreshes the local health display.
            if (!Configuration.HealToFullInOrbit.Value || StartOfRound.Instance == null) return;

            try
            {
                // 1. Restore allPlayerScripts
                if (StartOfRound.Instance.allPlayerScripts != null)
                {
                    for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
                    {
                        var ps = StartOfRound.Instance.allPlayerScripts[i];
                        if (ps == null) continue;

                        ps.health = 100;
                        ps.criticallyInjured = false;
                        ps.bleedingHeavily = false;

                        if (ps.playerBodyAnimator != null)
                        {
                            // Resets the Limp bool on the body animator along with the injury
                            // flags.
                            ps.playerBodyAnimator.SetBool("Limp", false);
                        }
                    }
                }

                // 2. Restore localPlayerController directly
                var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                // The local player is set again separately, and only this player's HUD is updated.
                if (localPlayer != null)
                {
                    localPlayer.health = 100;
                    localPlayer.criticallyInjured = false;
                    localPlayer.bleedingHeavily = false;
                    if (HUDManager.Instance != null)
                    {
                        HUDManager.Instance.UpdateHealthUI(100, false);
                    }
                }

                Plugin.Log?.LogInfo("[ModpackFixes] Reached orbit -> Restored all players to 100 HP and cleared injuries!");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] RestoreAllPlayersFullHealthInOrbit error: {ex.Message}");
            }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
        [HarmonyPostfix]
        public static void StartOfRound_ReviveDeadPlayers_Postfix()
        {
            // Heals everyone right after dead players are revived.
            RestoreAllPlayersFullHealthInOrbit();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
        [HarmonyPostfix]
        public static void StartOfRound_SetShipReadyToLand_Postfix()
        {
            // Trigger immediately on server and clients when ship prepares to land
            RestoreAllPlayersFullHealthInOrbit();

            // Trigger a Random Interiors registry scan here so locally-provided
            // interiors are registered before level generation occurs!
            try
            {
                // The registry's Scan(bool) is called with false through reflection; a missing
                // type or method, or an error inside Scan, is ignored.
                Type registryType = AccessTools.TypeByName("Hibyhii.RandomInteriors.RuntimeRegistry");
                if (registryType != null)
                {
                    MethodInfo scanMethod = AccessTools.Method(registryType, "Scan", new Type[] { typeof(bool) });
                    scanMethod?.Invoke(null, new object[] { false });
                }
            }
            catch { }
        }

        // ==========================================
        // RANDOM INTERIORS CHANCE CAPPER!
        // ==========================================
        public static bool RandomInteriors_TryComputeAndStoreHostSelection_Prefix(
            RoundManager roundManager, 
            int sourceSeed, 
            ref int encodedSeed, 
            ref int globalInteriorId, 
            ref bool __result)
        {
            // Replaces the reflected host selection step with a capped roll. At 0% or on a failed
            // roll it reports no random interior by setting encodedSeed to the source seed, the
            // interior ID to -1 and the result to false, and skips the original; on success the
            // original runs and chooses as usual.
            if (roundManager == null || roundManager.currentLevel == null) return true;

            float chance = Configuration.RandomInteriorChancePercentage.Value;

            // If chance is 100%, do nothing (run vanilla)
            if (chance >= 100f) return true;

            // If chance is 0%, ALWAYS use native interiors
            if (chance <= 0f)
            {
                encodedSeed = sourceSeed;
                globalInteriorId = -1; // native interior
                __result = false; // returns false => "No Random Interior selected (produce 0)"
                Plugin.Log?.LogInfo($"[RandomInteriors] Random interior chance is 0%: Preserving native lore interior for moon '{roundManager.currentLevel.PlanetName}'.");
                return false; // skip original method
            }

            // A missing planet name hashes as 0, so only the seed and the constant feed the roll.
            int levelHash = !string.IsNullOrEmpty(roundManager.currentLevel.PlanetName) ? roundManager.currentLevel.PlanetName.GetHashCode() : 0;
            // Deterministic roll from the source seed and the moon name
            double roll = new System.Random(sourceSeed ^ levelHash ^ 979074077).NextDouble() * 100.0;

            // The roll lies in [0, 100). Example: with a chance of 25, a roll of 60.3 keeps the
            // native interior and a roll of 12.0 lets the original choose.
            if (roll > chance)
            {
                encodedSeed = sourceSeed;
                globalInteriorId = -1; // native interior
                __result = false; // returns false => "No Random Interior selected (produce 0)"
                Plugin.Log?.LogInfo($"[RandomInteriors] Lore Interior Preserved! Rolled {roll:F1}% (> {chance:F1}% chance threshold). Keeping native interior for moon '{roundManager.currentLevel.PlanetName}'.");
                return false; // skip original method
            }

            // Success! Allow vanilla selection to select a rare random interior
            Plugin.Log?.LogInfo($"[RandomInteriors] Rare Random Interior Triggered! Rolled {roll:F1}% (<= {chance:F1}% chance threshold) for moon '{roundManager.currentLevel.PlanetName}'.");
            // Returning true runs the original selection with its parameters unchanged.
            return true;
        }
    }
}
