using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class ModpackFixes
    {
        private static bool appliedDawnPatches = false;
        private static bool appliedCrackedTerminalPatch = false;
        private static bool appliedRandomInteriorsPatch = false;
        private static bool unpatchedLcr2 = false;
        private static bool unpatchedFreeMoons = false;
        private static bool unpatchedScp4666 = false;
        private static bool poolsBuilt = false;
        private static bool loggedScrapHeartbeat = false;
        private static bool loggedMonsterHeartbeat = false;
        private static bool loggedScrollHeartbeat = false;
        private static bool loggedMoonsHeartbeat = false;
        private static bool loggedAllStoreHeartbeat = false;

        private static readonly Dictionary<int, TerminalNode> synthesizedRouteNodes = new Dictionary<int, TerminalNode>();
        private static readonly List<GrabbableObject> temporarilyProtectedLockerItems = new List<GrabbableObject>();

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
            { "476 Taldor", 450 },
        };

        private static readonly Dictionary<Item, int> globalScrapWeights = new Dictionary<Item, int>();
        private static readonly Dictionary<EnemyType, int> globalInsideEnemies = new Dictionary<EnemyType, int>();
        private static readonly Dictionary<EnemyType, int> globalOutsideEnemies = new Dictionary<EnemyType, int>();
        private static readonly Dictionary<EnemyType, int> globalDaytimeEnemies = new Dictionary<EnemyType, int>();

        private static readonly HashSet<string> excludedInternalScrapNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Body",
            "RagdollGrabbableObject",
            "Apparatice",
            "Apparatus",
            "LungApparatus",
            "LungApparatusTurnedOff",
            "Hive",
            "RedLocustHive",
            "Key",
            "Sticky note",
            "StickyNoteItem",
            "Clipboard",
            "ClipboardItem",
            "Shotgun",
            "Kitchen knife",
            "KnifeItem",
        };

        private static readonly HashSet<string> excludedInternalEnemyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Red pill",
            "RedPillEnemyType",
            "Lasso",
            "LassoMan",
            "Whistleblower",
            "SCP-323-1",
            "SCP-427-1",
            "Revenant",
            "SCP4666",
            "SCP-4666",
            "4666",
            "Yule",
            "YuleMan",
            "The Yule Man",
        };

        public static void TryApplyDynamicPatches(Harmony harmony)
        {
            if (harmony == null) return;
            
            WiderShipCompatPatches.TryApplyPatches(harmony);

            // Each of these flags guards a one-time step. This method runs from both Awake and
            // Start, and each step must happen at most once.
            if (!unpatchedLcr2)
            {
                try
                {
                    var lcr2Type = AccessTools.TypeByName("lcr2.lcr2");
                    if (lcr2Type != null)
                    {
                        Harmony.UnpatchID("polic72.LCR2");
                        unpatchedLcr2 = true;
                        Plugin.Log?.LogInfo("[ModpackFixes] Unpatched polic72.LCR2 single-moon currentLevel swapper (replaced by universal All-Scrap & All-Monsters pool).");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[ModpackFixes] Notice while unpatching polic72.LCR2: {ex.Message}");
                }
            }

            // Unpatching FreeMoons only happens when natural prices are enabled.
            if (!unpatchedFreeMoons && Configuration.RestoreNaturalMoonPrices.Value)
            {
                try
                {
                    var freeMoonsType = AccessTools.TypeByName("SRH.Mods.LC.FreeMoonsPlugin");
                    if (freeMoonsType != null)
                    {
                        Harmony.UnpatchID("SlushyRH.LethalCompany.FreeMoons");
                        unpatchedFreeMoons = true;
                        Plugin.Log?.LogInfo("[ModpackFixes] Unpatched SlushyRH.LethalCompany.FreeMoons to restore natural moon progression prices!");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[ModpackFixes] Notice while unpatching FreeMoons: {ex.Message}");
                }
            }

            if (!unpatchedScp4666)
            {
                try
                {
                    var childSackType = AccessTools.TypeByName("SCP4666.Items.ChildSackPatches");
                    if (childSackType != null)
                    {
                        var postfix = AccessTools.Method(childSackType, "KillPlayerPostfix");
                        var original = AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "KillPlayer");
                        if (postfix != null && original != null)
                        {
                            // Only this one postfix is removed. Other patches on KillPlayer stay
                            // in place.
                            harmony.Unpatch(original, postfix);
                            unpatchedScp4666 = true;
                            Plugin.Log?.LogInfo("[ModpackFixes] Unpatched SCP4666.Items.ChildSackPatches.KillPlayerPostfix (eliminated SnowyLib MissingMethodException crash in Netcode message queue).");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[ModpackFixes] Notice while unpatching SCP4666 KillPlayerPostfix: {ex.Message}");
                }
            }

            if (!appliedDawnPatches)
            {
                try
                {
                    var itemRegType = AccessTools.TypeByName("Dawn.ItemRegistrationHandler");
                    var enemyRegType = AccessTools.TypeByName("Dawn.EnemyRegistrationHandler");
                    if (itemRegType != null && enemyRegType != null)
                    {
                        var freezeMethod = AccessTools.Method(itemRegType, "FreezeItemContent");
                        if (freezeMethod != null)
                        {
                            harmony.Patch(freezeMethod,
                                prefix: new HarmonyMethod(typeof(ModpackFixes), nameof(Dawn_FreezeItemContent_Prefix)));
                        }

                        var updateItemWeights = AccessTools.Method(itemRegType, "UpdateItemWeightsOnLevel", new Type[] { typeof(SelectableLevel) });
                        if (updateItemWeights != null)
                        {
                            harmony.Patch(updateItemWeights,
                                postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(Dawn_UpdateItemWeightsOnLevel_Postfix)));
                        }

                        var registerEnemies = AccessTools.Method(enemyRegType, "RegisterEnemies");
                        if (registerEnemies != null)
                        {
                            harmony.Patch(registerEnemies,
                                prefix: new HarmonyMethod(typeof(ModpackFixes), nameof(Dawn_RegisterEnemies_Prefix)));
                        }

                        var updateEnemyWeights = AccessTools.Method(enemyRegType, "UpdateEnemyWeightsOnLevel", new Type[] { typeof(SelectableLevel) });
                        if (updateEnemyWeights != null)
                        {
                            harmony.Patch(updateEnemyWeights,
                                postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(Dawn_UpdateEnemyWeightsOnLevel_Postfix)));
                        }

                        // The flag is set even when none of the four methods was found, so the
                        // hooks are not retried.
                        appliedDawnPatches = true;
                        Plugin.Log?.LogInfo("[ModpackFixes] Hooked DawnLib ItemRegistrationHandler & EnemyRegistrationHandler successfully!");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[ModpackFixes] Notice while hooking DawnLib: {ex.Message}");
                }
            }

            // Apply CrackedTerminal patches
            if (!appliedCrackedTerminalPatch)
            {
                try
                {
                    var shipType = AccessTools.TypeByName("CrackedTerminal.Ship");
                    var uiType = AccessTools.TypeByName("CrackedTerminal.Ui");
                    var pageType = AccessTools.TypeByName("CrackedTerminal.Page");
                    if (shipType != null)
                    {
                        // Ship Confirmed
                        var confirmedMethod = AccessTools.Method(shipType, "Confirmed", new Type[] { typeof(TerminalNode) });
                        if (confirmedMethod != null)
                        {
                            harmony.Patch(confirmedMethod,
                                postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Ship_Confirmed_Postfix)));
                        }

                        // Ship.Moons
                        var movesMethod = AccessTools.Method(shipType, "Moons");
                        if (movesMethod != null)
                        {
                            harmony.Patch(movesMethod,
                                prefix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Ship_Moons_Prefix)),
                                postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Ship_Moons_Postfix)));
                        }

                        // Patch Ship.Items property fetcher to clean nulls & corrupted items
                        var itemsGetterMethod = AccessTools.PropertyGetter(shipType, "Items") ?? AccessTools.Method(shipType, "get_Items");
                        if (itemsGetterMethod != null)
                        {
                            harmony.Patch(itemsGetterMethod,
                                postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Ship_get_Items_Postfix)));
                        }

                        if (uiType != null)
                        {
                            // Ui.Scroll
                            var scrollMethod = AccessTools.Method(uiType, "Scroll");
                            if (scrollMethod != null)
                            {
                                harmony.Patch(scrollMethod,
                                    postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Ui_Scroll_Postfix)));
                            }
                        }

                        if (pageType != null)
                        {
                            // Page.Redraw
                            var redrawMethod = AccessTools.Method(pageType, "Redraw");
                            if (redrawMethod != null)
                            {
                                harmony.Patch(redrawMethod,
                                    postfix: new HarmonyMethod(typeof(ModpackFixes), nameof(CrackedTerminal_Page_Redraw_Postfix)));
                            }
                        }

                        appliedCrackedTerminalPatch = true;
                        Plugin.Log?.LogInfo("[ModpackFixes] Hooked CrackedTerminal (Ship.Confirmed, Ship.Moons, Ui.Scroll, Page.Redraw) successfully!");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[ModpackFixes] Notice while hooking CrackedTerminal: {ex.Message}");
                }
            }

            // Apply RandomInteriors chance cap patch
            if (!appliedRandomInteriorsPatch && Configuration.RandomInteriorChancePercentage.Value < 100f)
            {
                try
                {
                    var selectionMgrType = AccessTools.TypeByName("Hibyhii.RandomInteriors.SelectionManager");
                    if (selectionMgrType != null)
                    {
                        var tryComputeMethod = AccessTools.Method(selectionMgrType, "TryComputeAndStoreHostSelection");
                        if (tryComputeMethod != null)
                        {
                            harmony.Patch(tryComputeMethod,
                                prefix: new HarmonyMethod(typeof(ModpackFixes), nameof(RandomInteriors_TryComputeAndStoreHostSelection_Prefix)));
                            appliedRandomInteriorsPatch = true;
                            Plugin.Log?.LogInfo($"[ModpackFixes] Hooked RandomInteriors! Random interior chance capped at {Configuration.RandomInteriorChancePercentage.Value:F1}% (preserving native lore interiors {100f - Configuration.RandomInteriorChancePercentage.Value:F1}% of the time).");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[ModpackFixes] Notice while hooking RandomInteriors: {ex.Message}");
                }
            }
        }
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        public static void StartOfRound_Awake_Prefix()
        {
            TryApplyDynamicPatches(Plugin.HarmonyInstance);
        }

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void StartOfRound_Start_Postfix(StartOfRound __instance)
        {
            try
            {
                TryApplyDynamicPatches(Plugin.HarmonyInstance);
                RepairAllItemGroups();
                BuildGlobalPools(true);
                if (__instance != null && __instance.levels != null)
                {
                    for (int i = 0; i < __instance.levels.Length; i++)
                    {
                        var lvl = __instance.levels[i];
                        if (lvl == null) continue;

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

                var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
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

        public static void PopulateAllShipDecor(Terminal terminal)
        {
            if (terminal == null || StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null) return;
            if (!Configuration.ShowAllShopItems.Value) return;

            if (terminal.ShipDecorSelection == null)
            {
                terminal.ShipDecorSelection = new List<TerminalNode>();
            }
            else
            {
                terminal.ShipDecorSelection.Clear();
            }

            var unlockables = StartOfRound.Instance.unlockablesList.unlockables;
            if (unlockables != null)
            {
                var added = new HashSet<int>();
                for (int i = 0; i < unlockables.Count; i++)
                {
                    var u = unlockables[i];
                    if (u != null && u.shopSelectionNode != null && !u.alwaysInStock)
                    {
                        // Nodes are de-duplicated by shipUnlockableID. Items that are always in
                        // stock are left out because the store already lists them.
                        int nodeId = u.shopSelectionNode.shipUnlockableID;
                        if (!added.Contains(nodeId))
                        {
                            added.Add(nodeId);
                            terminal.ShipDecorSelection.Add(u.shopSelectionNode);
                        }
                    }
                }
            }

            if (!loggedAllStoreHeartbeat)
            {
                loggedAllStoreHeartbeat = true;
                Plugin.Log?.LogInfo($"[AllStoreItems] Diagnostic Heartbeat: Stocked all {terminal.ShipDecorSelection.Count} ship decor, suits, and furniture items in the store without rotating limits.");
            }
        }

        [HarmonyPatch(typeof(Terminal), "RotateShipDecorSelection")]
        [HarmonyPrefix]
        public static bool Terminal_RotateShipDecorSelection_Prefix(Terminal __instance)
        {
            if (!Configuration.ShowAllShopItems.Value)
            {
                return true;
            }

            if (__instance == null || StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null)
            {
                return true;
            }

            PopulateAllShipDecor(__instance);
            // Returning false skips the game's rotation, so the full list built above is not
            // replaced by a random subset.
            return false;
        }

        [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
        [HarmonyPostfix]
        public static void Terminal_TextPostProcess_Store_Postfix(ref string __result)
        {
            if (!Configuration.ShowAllShopItems.Value || string.IsNullOrEmpty(__result))
            {
                return;
            }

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
            if (Configuration.FixAllMoonsInTerminal.Value)
            {
                RepairTerminalMoonRoutes(__instance);
            }

            if (Configuration.ShowAllShopItems.Value)
            {
                PopulateAllShipDecor(__instance);
            }
        }

        [HarmonyPatch(typeof(Terminal), "BeginUsingTerminal")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        public static void Terminal_BeginUsingTerminal_Prefix(Terminal __instance)
        {
            if (Configuration.FixAllMoonsInTerminal.Value)
            {
                RepairTerminalMoonRoutes(__instance);
            }

            if (Configuration.ShowAllShopItems.Value)
            {
                // The list is only filled when it is empty, so an existing selection is not
                // rebuilt each time the terminal opens.
                if (__instance.ShipDecorSelection == null || __instance.ShipDecorSelection.Count == 0)
                {
                    PopulateAllShipDecor(__instance);
                }
            }
        }

        public static void CrackedTerminal_Ship_Confirmed_Postfix(TerminalNode node, ref TerminalNode __result)
        {
            if (!Configuration.FixAllMoonsInTerminal.Value || node == null) return;

            if (__result == null || __result.buyRerouteToMoon < 0)
            {
                if (node.terminalOptions != null)
                {
                    for (int j = 0; j < node.terminalOptions.Length; j++)
                    {
                        var co = node.terminalOptions[j];
                        // When the confirm result has no reroute, the first option under the node
                        // that does have one is returned instead.
                        if (co != null && co.result != null && co.result.buyRerouteToMoon >= 0)
                        {
                            __result = co.result;
                            return;
                        }
                    }
                }
            }
        }

        public static void CrackedTerminal_Ship_Moons_Prefix()
        {
            if (!Configuration.FixAllMoonsInTerminal.Value) return;
            try
            {
                var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal != null)
                {
                    RepairTerminalMoonRoutes(terminal);
                }
            }
            catch { }
        }

        public static void CrackedTerminal_Ship_Moons_Postfix(ref object __result)
        {
            if (!Configuration.FixAllMoonsInTerminal.Value || __result == null) return;
            try
            {
                var moonList = __result as System.Collections.IList;
                if (moonList == null || StartOfRound.Instance == null || StartOfRound.Instance.levels == null) return;

                var shipType = AccessTools.TypeByName("CrackedTerminal.Ship");
                if (shipType == null) return;

                var moonType = shipType.GetNestedType("Moon", BindingFlags.Public | BindingFlags.NonPublic);
                if (moonType == null) return;

                var levelField = AccessTools.Field(moonType, "Level");
                var routeField = AccessTools.Field(moonType, "Route");
                var costField = AccessTools.Field(moonType, "Cost");
                var hiddenField = AccessTools.Field(moonType, "Hidden");
                var companyField = AccessTools.Field(moonType, "Company");

                if (levelField == null || routeField == null || costField == null || hiddenField == null || companyField == null)
                    return;

                // Discover LLL purchase routes and prices via reflection
                Dictionary<SelectableLevel, object> lllPatchedDict = null;
                PropertyInfo routeConfirmNodeProp = null;
                PropertyInfo routePriceProp = null;
                try
                {
                    var patchedContentType = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
                    var extendedLevelType = AccessTools.TypeByName("LethalLevelLoader.ExtendedLevel");
                    if (patchedContentType != null && extendedLevelType != null)
                    {
                        lllPatchedDict = AccessTools.Property(patchedContentType, "ExtendedLevelDictionary")?.GetValue(null) as Dictionary<SelectableLevel, object>;
                        routeConfirmNodeProp = AccessTools.Property(extendedLevelType, "RouteConfirmNode");
                        routePriceProp = AccessTools.Property(extendedLevelType, "RoutePrice");
                    }
                }
                catch { }

                var scannedLevelIds = new HashSet<int>();
                foreach (var moonObj in moonList)
                {
                    if (moonObj == null) continue;
                    var lvl = levelField.GetValue(moonObj) as SelectableLevel;
                    if (lvl != null)
                    {
                        scannedLevelIds.Add(lvl.levelID);
                        if (Configuration.RestoreNaturalMoonPrices.Value)
                        {
                            int cost = 0;
                            try { cost = (int)costField.GetValue(moonObj); } catch { }
                            
                            int finalPrice = ResolveNaturalMoonPrice(lvl, cost, lllPatchedDict, routePriceProp);

                            // The cost field and the route node's itemCost are written together so
                            // that the list and the purchase agree.
                            if (finalPrice > 0 && cost != finalPrice)
                            {
                                costField.SetValue(moonObj, finalPrice);
                                var rn = routeField.GetValue(moonObj) as TerminalNode;
                                if (rn != null) rn.itemCost = finalPrice;
                            }
                        }
                    }
                    // Every moon already in the list is unhidden, even those without a level.
                    hiddenField.SetValue(moonObj, false);
                }

                // Inject vanilla/LLL moons missing from CrackedTerminal route scan
                int injectedCount = 0;
                foreach (var lvl in StartOfRound.Instance.levels)
                {
                    if (lvl == null || scannedLevelIds.Contains(lvl.levelID)) continue;
                    // Names containing "Liquidation", and levels with no name, are not injected as
                    // routes.
                    if (string.IsNullOrEmpty(lvl.PlanetName) || lvl.PlanetName.IndexOf("Liquidation", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    TerminalNode routeNode = null;
                    int lvlPrice = 0;
                    if (lllPatchedDict != null && lllPatchedDict.TryGetValue(lvl, out var lllLevel) && lllLevel != null)
                    {
                        try
                        {
                            routeNode = routeConfirmNodeProp?.GetValue(lllLevel) as TerminalNode;
                            var pObj = routePriceProp?.GetValue(lllLevel);
                            if (pObj is int rp)
                            {
                                lvlPrice = Mathf.Max(0, rp);
                            }
                        }
                        catch { }
                    }

                    // When LLL has no confirm node, a synthesized node is cached per levelID and
                    // reused, so repeated calls do not create new ScriptableObjects.
                    if (routeNode == null)
                    {
                        if (!synthesizedRouteNodes.TryGetValue(lvl.levelID, out routeNode) || routeNode == null)
                        {
                            routeNode = ScriptableObject.CreateInstance<TerminalNode>();
                            routeNode.name = $"ConfirmRoute_{lvl.name}_{lvl.levelID}";
                            routeNode.displayText = "Routing autopilot to " + lvl.PlanetName + ".\nYour new balance is [playerCredits].\n\nPlease enjoy your flight.\n";
                            routeNode.clearPreviousText = true;
                            synthesizedRouteNodes[lvl.levelID] = routeNode;
                        }
                    }

                    routeNode.buyRerouteToMoon = lvl.levelID;
                    // A price already stored on the node is used when no LLL price was found.
                    // Otherwise the LLL price, which may be 0, is written to the node.
                    if (routeNode.itemCost > 0 && lvlPrice == 0) lvlPrice = routeNode.itemCost;
                    else routeNode.itemCost = lvlPrice;

                    var moonObj = Activator.CreateInstance(moonType);
                    levelField.SetValue(moonObj, lvl);
                    routeField.SetValue(moonObj, routeNode);
                    costField.SetValue(moonObj, lvlPrice);
                    hiddenField.SetValue(moonObj, false);
                    // Levels without a day clock are marked as Company moons.
                    companyField.SetValue(moonObj, !lvl.planetHasTime);

                    moonList.Add(moonObj);
                    scannedLevelIds.Add(lvl.levelID);
                    injectedCount++;
                }

                if (!loggedMoonsHeartbeat || injectedCount > 0)
                {
                    loggedMoonsHeartbeat = true;
                    Plugin.Log?.LogInfo($"[ModpackFixes] CrackedTerminal.Ship.Moons verified: {moonList.Count} total routable moons active in UI (injected {injectedCount} missing levels).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] CrackedTerminal_Ship_Moons_Postfix error: {ex.Message}");
            }
        }

        [HarmonyPatch(typeof(UnityEngine.UI.ScrollRect), "OnScroll")]
        [HarmonyPrefix]
        public static void ScrollRect_OnScroll_Prefix(UnityEngine.UI.ScrollRect __instance, UnityEngine.EventSystems.PointerEventData data)
        {
            try
            {
                if (__instance == null || data == null) return;
                
                Vector2 delta = data.scrollDelta;
                // Deltas of 3 or less are taken to be normal wheel units and are left as they are.
                // Large deltas of 10 or more are divided by 120, so 240 becomes 2. Deltas between
                // 3 and 10 are clamped to ±1.
                if (Mathf.Abs(delta.y) > 3f || Mathf.Abs(delta.x) > 3f)
                {
                    float normY = Mathf.Abs(delta.y) >= 10f ? delta.y / 120f : Mathf.Clamp(delta.y, -1f, 1f);
                    float normX = Mathf.Abs(delta.x) >= 10f ? delta.x / 120f : Mathf.Clamp(delta.x, -1f, 1f);
                    data.scrollDelta = new Vector2(normX, normY);
                }
                
                // The sensitivity is only raised when it is still at 40, so any other value
                // someone has set is left alone.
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

        public static void CrackedTerminal_Ui_Scroll_Postfix(ref UnityEngine.UI.ScrollRect scroll)
        {
            try
            {
                if (scroll == null) return;

                // 1. Clamped, inertia-driven scroll with a permanent scrollbar
                scroll.scrollSensitivity = 92f;
                scroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
                scroll.inertia = true;
                scroll.decelerationRate = 0.08f;
                scroll.verticalScrollbarVisibility = UnityEngine.UI.ScrollRect.ScrollbarVisibility.Permanent;

                // 2. Reserve an 18px column on the right so the scrollbar doesn't cover text columns
                if (scroll.viewport != null)
                {
                    scroll.viewport.offsetMin = Vector2.zero;
                    // The viewport's right edge is pulled in by 18 units so the scrollbar,
                    // anchored inside it at 16 units wide, does not sit over the text.
                    scroll.viewport.offsetMax = new Vector2(-18f, 0f);
                }
                if (scroll.content != null)
                {
                    scroll.content.offsetMin = Vector2.zero;
                    scroll.content.offsetMax = new Vector2(-4f, 0f);
                }

                if (scroll.verticalScrollbar != null)
                {
                    scroll.verticalScrollbar.interactable = true;
                    scroll.verticalScrollbar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
                    var sbRect = scroll.verticalScrollbar.GetComponent<RectTransform>();
                    if (sbRect != null)
                    {
                        // Anchor the scrollbar to a 16px column on the right edge
                        sbRect.anchorMin = new Vector2(1, 0);
                        sbRect.anchorMax = new Vector2(1, 1);
                        sbRect.pivot = new Vector2(1, 0.5f);
                        sbRect.offsetMin = new Vector2(-16f, 0f);
                        sbRect.offsetMax = new Vector2(0f, 0f);
                        sbRect.SetAsLastSibling();
                    }

                    var sbImg = scroll.verticalScrollbar.GetComponent<UnityEngine.UI.Image>();
                    if (sbImg != null)
                    {
                        sbImg.raycastTarget = true;
                        Color c = sbImg.color;
                        if (c.a < 0.35f)
                        {
                            sbImg.color = new Color(c.r, c.g, c.b, 0.35f);
                        }
                    }
                    
                    if (scroll.verticalScrollbar.handleRect != null)
                    {
                        scroll.verticalScrollbar.handleRect.offsetMin = Vector2.zero;
                        scroll.verticalScrollbar.handleRect.offsetMax = Vector2.zero;
                        var hImg = scroll.verticalScrollbar.handleRect.GetComponent<UnityEngine.UI.Image>();
                        if (hImg != null)
                        {
                            hImg.raycastTarget = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] CrackedTerminal_Ui_Scroll_Postfix error: {ex.Message}");
            }
        }

        public static void CrackedTerminal_Page_Redraw_Postfix(object __instance)
        {
            try
            {
                if (__instance == null) return;

                var pageType = __instance.GetType();
                var liveScrollsField = AccessTools.Field(pageType, "liveScrolls");
                var scrollsField = AccessTools.Field(pageType, "scrolls");

                if (liveScrollsField == null || scrollsField == null) return;

                var liveScrolls = liveScrollsField.GetValue(__instance) as System.Collections.IDictionary;
                var scrolls = scrollsField.GetValue(__instance) as System.Collections.IDictionary;

                if (liveScrolls == null) return;

                foreach (System.Collections.DictionaryEntry entry in liveScrolls)
                {
                    var liveScrollObj = entry.Value as UnityEngine.UI.ScrollRect;
                    if (liveScrollObj == null || liveScrollObj.content == null) continue;

                    UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(liveScrollObj.content);
                    if (liveScrollObj.viewport != null)
                    {
                        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(liveScrollObj.viewport);
                    }
                    liveScrollObj.Rebuild(UnityEngine.UI.CanvasUpdate.PostLayout);

                    if (liveScrollObj.verticalScrollbar != null)
                    {
                        // The handle size is kept at 8% or more so it stays grabbable on very long
                        // pages.
                        liveScrollObj.verticalScrollbar.size = Mathf.Max(liveScrollObj.verticalScrollbar.size, 0.08f);
                    }

                    // A saved position restores the scroll. Otherwise the view starts at the top,
                    // which is 1 in Unity's normalized vertical position.
                    if (scrolls != null && entry.Key != null && scrolls.Contains(entry.Key))
                    {
                        var savedPosObj = scrolls[entry.Key];
                        if (savedPosObj is float savedPos)
                        {
                            liveScrollObj.verticalNormalizedPosition = Mathf.Clamp01(savedPos);
                        }
                    }
                    else
                    {
                        liveScrollObj.verticalNormalizedPosition = 1f;
                    }
                }
            }
            catch { }
        }

        public static void CrackedTerminal_Ship_get_Items_Postfix(ref Item[] __result)
        {
            try
            {
                if (__result == null || __result.Length == 0) return;

                var filtered = new List<Item>(__result.Length);
                bool hasCorrupted = false;
                for (int i = 0; i < __result.Length; i++)
                {
                    var it = __result[i];
                    // Entries with an empty itemName are dropped along with nulls. The array is
                    // replaced only when something was removed.
                    if (it != null && !string.IsNullOrEmpty(it.itemName))
                    {
                        filtered.Add(it);
                    }
                    else
                    {
                        hasCorrupted = true;
                    }
                }

                if (hasCorrupted)
                {
                    __result = filtered.ToArray();
                    Plugin.Log?.LogWarning($"[ModpackFixes] Purged null or corrupted item elements from CrackedTerminal.Ship.Items ({filtered.Count} valid items retained).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] CrackedTerminal_Ship_get_Items_Postfix error: {ex.Message}");
            }
        }

        private static int ResolveNaturalMoonPrice(SelectableLevel lvl, int currentPrice, Dictionary<SelectableLevel, object> lllDict = null, PropertyInfo pRoutePrice = null)
        {
            if (lvl == null) return currentPrice;

            // 1. Try LLL Extended API routing cost (highest priority, catches modded moons and dynamic custom overrides)
            if (currentPrice <= 0 && lllDict != null && pRoutePrice != null && lllDict.TryGetValue(lvl, out var extendedLevel) && extendedLevel != null)
            {
                try
                {
                    var priceObj = pRoutePrice.GetValue(extendedLevel);
                    if (priceObj is int routePrice && routePrice > 0)
                    {
                        currentPrice = routePrice;
                    }
                }
                catch { }
            }

            // 2. Check curated natural price dictionary fallbacks (placed after LLL so dynamic config changes apply!)
            if (currentPrice <= 0)
            {
                // Check PlanetName and SelectableLevel.name
                if (!string.IsNullOrEmpty(lvl.PlanetName) && naturalMoonPriceFallbacks.TryGetValue(lvl.PlanetName.Trim(), out int fbPrice))
                {
                    return fbPrice;
                }
                if (!string.IsNullOrEmpty(lvl.name) && naturalMoonPriceFallbacks.TryGetValue(lvl.name.Trim(), out int fbPrice2))
                {
                    return fbPrice2;
                }

                // Keyword match fallback (for planets with suffixes like numbers)
                foreach (var kvp in naturalMoonPriceFallbacks)
                {
                    if ((!string.IsNullOrEmpty(lvl.PlanetName) && lvl.PlanetName.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (!string.IsNullOrEmpty(lvl.name) && lvl.name.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        return kvp.Value;
                    }
                }
            }

            return currentPrice;
        }


        public static void RepairTerminalMoonRoutes(Terminal terminal)
        {
            try
            {
                if (terminal == null || terminal.terminalNodes == null || terminal.terminalNodes.allKeywords == null) return;

                TerminalKeyword routeKey = null;
                for (int i = 0; i < terminal.terminalNodes.allKeywords.Length; i++)
                {
                    var kw = terminal.terminalNodes.allKeywords[i];
                    if (kw != null && string.Equals(kw.word, "route", StringComparison.OrdinalIgnoreCase))
                    {
                        routeKey = kw;
                        break;
                    }
                }

                if (routeKey == null || routeKey.compatibleNouns == null) return;

                int repairedCount = 0;
                int validMoonsCount = 0;
                var moonsList = terminal.moonsCatalogueList != null ? new List<SelectableLevel>(terminal.moonsCatalogueList) : new List<SelectableLevel>();
                int addedMoonsCount = 0;

                var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : terminal.moonsCatalogueList;

                for (int i = 0; i < routeKey.compatibleNouns.Length; i++)
                {
                    CompatibleNoun noun = routeKey.compatibleNouns[i];
                    if (noun == null || noun.result == null) continue;

                    TerminalNode moonNode = noun.result;
                    if (moonNode.terminalOptions == null || moonNode.terminalOptions.Length == 0) continue;

                    CompatibleNoun confirmNoun = null;
                    CompatibleNoun denyNoun = null;
                    TerminalNode actualRouteNode = null;
                    TerminalNode cancelNode = null;

                    for (int j = 0; j < moonNode.terminalOptions.Length; j++)
                    {
                        CompatibleNoun co = moonNode.terminalOptions[j];
                        if (co == null) continue;

                        if (co.noun != null)
                        {
                            if (string.Equals(co.noun.word, "confirm", StringComparison.OrdinalIgnoreCase))
                            {
                                confirmNoun = co;
                            }
                            else if (string.Equals(co.noun.word, "deny", StringComparison.OrdinalIgnoreCase))
                            {
                                denyNoun = co;
                            }
                        }

                        if (co.result != null)
                        {
                            // If a moon node has several reroute options, the last one wins.
                            if (co.result.buyRerouteToMoon >= 0)
                            {
                                actualRouteNode = co.result;
                            }
                            else if (cancelNode == null)
                            {
                                cancelNode = co.result;
                            }
                        }
                    }

                    // A "confirm" option that does not point at the node carrying buyRerouteToMoon
                    // is pointed at it. "deny" then gets the first option result without a
                    // reroute.
                    if (confirmNoun != null && actualRouteNode != null && confirmNoun.result != actualRouteNode)
                    {
                        confirmNoun.result = actualRouteNode;
                        
                        if (denyNoun != null && cancelNode != null)
                        {
                            denyNoun.result = cancelNode;
                        }
                        repairedCount++;
                    }

                    if (actualRouteNode != null && actualRouteNode.buyRerouteToMoon >= 0)
                    {
                        validMoonsCount++;
                        
                        // buyRerouteToMoon is used as an index into levels, so ids past the end
                        // are skipped rather than indexed.
                        if (levels != null && actualRouteNode.buyRerouteToMoon < levels.Length)
                        {
                            SelectableLevel target = levels[actualRouteNode.buyRerouteToMoon];
                            if (target != null)
                            {
                                if (Configuration.RestoreNaturalMoonPrices.Value)
                                {
                                    // Prices from the fallback table only fill in when the current
                                    // cost is 0 or less. An existing positive cost is returned
                                    // unchanged.
                                    int fbPrice = ResolveNaturalMoonPrice(target, actualRouteNode.itemCost);
                                    if (fbPrice > 0)
                                    {
                                        actualRouteNode.itemCost = fbPrice;
                                        moonNode.itemCost = fbPrice; // Update UI cost on the moon sub-menu!
                                    }
                                }

                                if (!moonsList.Contains(target))
                                {
                                    // Gordion is never added to the catalogue by this repair.
                                    if (target.PlanetName == null || !target.PlanetName.Contains("Gordion"))
                                    {
                                        moonsList.Add(target);
                                        addedMoonsCount++;
                                    }
                                }
                            }
                        }
                    }
                }

                if (addedMoonsCount > 0)
                {
                    // The catalogue is written back only when something was added, so the existing
                    // order stays the same otherwise.
                    terminal.moonsCatalogueList = moonsList.ToArray();
                }

                if (repairedCount > 0 || addedMoonsCount > 0)
                {
                    Plugin.Log?.LogInfo($"[ModpackFixes] Repaired {repairedCount} inverted DawnLib/LLL moon route nodes and added {addedMoonsCount} custom moons to catalogue! Total routable moons ready in CrackedTerminal: {validMoonsCount}.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] RepairTerminalMoonRoutes error: {ex.Message}");
            }
        }

        public static void RepairAllItemGroups()
        {
            try
            {
                if (StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null || StartOfRound.Instance.allItemsList.itemsList == null) return;

                var itemsList = StartOfRound.Instance.allItemsList.itemsList;
                
                ItemGroup generalGroup = null;
                ItemGroup tabletopGroup = null;
                ItemGroup smallItemsGroup = null;

                for (int i = 0; i < itemsList.Count; i++)
                {
                    var item = itemsList[i];
                    if (item == null || item.spawnPositionTypes == null) continue;
                    for (int j = 0; j < item.spawnPositionTypes.Count; j++)
                    {
                        var group = item.spawnPositionTypes[j];
                        if (group == null) continue;
                        // The chain is else-if, so each group object fills at most one slot, and
                        // only the first match for each name is kept.
                        if (generalGroup == null && string.Equals(group.name, "GeneralItemClass", StringComparison.OrdinalIgnoreCase)) generalGroup = group;
                        else if (tabletopGroup == null && string.Equals(group.name, "TabletopItems", StringComparison.OrdinalIgnoreCase)) tabletopGroup = group;
                        else if (smallItemsGroup == null && string.Equals(group.name, "SmallItems", StringComparison.OrdinalIgnoreCase)) smallItemsGroup = group;
                    }
                }

                // Fallback: scan Resources for ItemGroup objects if cross-references are missing
                if (generalGroup == null)
                {
                    var allGroups = Resources.FindObjectsOfTypeAll<ItemGroup>();
                    if (allGroups != null)
                    {
                        for (int i = 0; i < allGroups.Length; i++)
                        {
                            var group = allGroups[i];
                            if (group == null) continue;
                            if (generalGroup == null && string.Equals(group.name, "GeneralItemClass", StringComparison.OrdinalIgnoreCase)) generalGroup = group;
                            else if (tabletopGroup == null && string.Equals(group.name, "TabletopItems", StringComparison.OrdinalIgnoreCase)) tabletopGroup = group;
                            else if (smallItemsGroup == null && string.Equals(group.name, "SmallItems", StringComparison.OrdinalIgnoreCase)) smallItemsGroup = group;
                        }
                    }
                }

                int repairedCount = 0;
                for (int i = 0; i < itemsList.Count; i++)
                {
                    var item = itemsList[i];
                    if (item == null) continue;

                    bool modified = false;
                    if (item.spawnPositionTypes != null)
                    {
                        // Null groups are removed first, so an item whose groups were all null
                        // falls through to the reassignment below.
                        if (item.spawnPositionTypes.RemoveAll(g => g == null) > 0)
                        {
                            modified = true;
                        }
                    }
                    else if (item.isScrap)
                    {
                        item.spawnPositionTypes = new List<ItemGroup>();
                        modified = true;
                    }

                    // Scrap left with no spawn groups gets General, Tabletop, and also Small
                    // unless it is two-handed. Without any group it could not be placed in the
                    // level.
                    if (item.isScrap && item.spawnPositionTypes != null && item.spawnPositionTypes.Count == 0)
                    {
                        if (generalGroup != null) item.spawnPositionTypes.Add(generalGroup);
                        if (tabletopGroup != null) item.spawnPositionTypes.Add(tabletopGroup);
                        if (!item.twoHanded && smallItemsGroup != null) item.spawnPositionTypes.Add(smallItemsGroup);
                        modified = true;
                    }

                    if (modified) repairedCount++;
                }

                if (repairedCount > 0)
                {
                    Plugin.Log?.LogInfo($"[ModpackFixes] Repaired null/empty ItemGroup spawnPositionTypes on {repairedCount} scrap items (GeneralItemClass + TabletopItems assigned).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] RepairAllItemGroups error: {ex.Message}");
            }
        }

        private static bool IsExcludedScrap(Item item)
        {
            // Items that are not scrap or have no prefab are excluded from the pools as well as
            // the named ones.
            if (item == null || !item.isScrap || item.spawnPrefab == null) return true;
            if (!string.IsNullOrEmpty(item.name) && excludedInternalScrapNames.Contains(item.name)) return true;
            if (!string.IsNullOrEmpty(item.itemName) && excludedInternalScrapNames.Contains(item.itemName)) return true;
            return false;
        }


        private static bool IsExcludedEnemy(EnemyType enemy)
        {
            // Enemies without a prefab are excluded, as is any name containing "4666" or "yule" in
            // any field.
            if (enemy == null || enemy.enemyPrefab == null) return true;

            if (!string.IsNullOrEmpty(enemy.name))
            {
                if (excludedInternalEnemyNames.Contains(enemy.name) || enemy.name.IndexOf("4666", StringComparison.OrdinalIgnoreCase) >= 0 || enemy.name.IndexOf("yule", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            if (!string.IsNullOrEmpty(enemy.enemyName))
            {
                if (excludedInternalEnemyNames.Contains(enemy.enemyName) || enemy.enemyName.IndexOf("4666", StringComparison.OrdinalIgnoreCase) >= 0 || enemy.enemyName.IndexOf("yule", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            if (enemy.enemyPrefab != null && (enemy.enemyPrefab.name.IndexOf("4666", StringComparison.OrdinalIgnoreCase) >= 0 || enemy.enemyPrefab.name.IndexOf("yule", StringComparison.OrdinalIgnoreCase) >= 0))
                return true;

            return false;
        }

        public static void BuildGlobalPools(bool forceRebuild = false)
        {
            if (poolsBuilt && !forceRebuild) return;
            if (StartOfRound.Instance == null || StartOfRound.Instance.levels == null) return;

            var levels = StartOfRound.Instance.levels;
            var scrapSum = new Dictionary<Item, Vector2Int>();
            var insideSum = new Dictionary<EnemyType, Vector2Int>();
            var outsideSum = new Dictionary<EnemyType, Vector2Int>();
            var daytimeSum = new Dictionary<EnemyType, Vector2Int>();

            for (int i = 0; i < levels.Length; i++)
            {
                var lvl = levels[i];
                if (lvl == null) continue;

                if (lvl.spawnableScrap != null)
                {
                    for (int j = 0; j < lvl.spawnableScrap.Count; j++)
                    {
                        var spawnable = lvl.spawnableScrap[j];
                        if (spawnable == null || IsExcludedScrap(spawnable.spawnableItem)) continue;
                        if (!scrapSum.TryGetValue(spawnable.spawnableItem, out var sVal)) sVal = Vector2Int.zero;
                        // Entries with rarity 0 still create a key for the item. That keeps the
                        // item out of the synthetic-18 path, but it adds nothing to the mean.
                        if (spawnable.rarity > 0)
                        {
                            sVal.x += spawnable.rarity;
                            sVal.y += 1;
                        }
                        scrapSum[spawnable.spawnableItem] = sVal;
                    }
                }
                if (lvl.Enemies != null)
                {
                    for (int j = 0; j < lvl.Enemies.Count; j++)
                    {
                        var spawn = lvl.Enemies[j];
                        // Entries with rarity 0 or less are skipped entirely for enemies, unlike
                        // scrap.
                        if (spawn == null || IsExcludedEnemy(spawn.enemyType) || spawn.rarity <= 0) continue;
                        if (!insideSum.TryGetValue(spawn.enemyType, out var sVal)) sVal = Vector2Int.zero;
                        sVal.x += spawn.rarity;
                        sVal.y += 1;
                        insideSum[spawn.enemyType] = sVal;
                    }
                }
                if (lvl.OutsideEnemies != null)
                {
                    for (int j = 0; j < lvl.OutsideEnemies.Count; j++)
                    {
                        var spawn = lvl.OutsideEnemies[j];
                        if (spawn == null || IsExcludedEnemy(spawn.enemyType) || spawn.rarity <= 0) continue;
                        if (!outsideSum.TryGetValue(spawn.enemyType, out var sVal)) sVal = Vector2Int.zero;
                        sVal.x += spawn.rarity;
                        sVal.y += 1;
                        outsideSum[spawn.enemyType] = sVal;
                    }
                }
                if (lvl.DaytimeEnemies != null)
                {
                    for (int j = 0; j < lvl.DaytimeEnemies.Count; j++)
                    {
                        var spawn = lvl.DaytimeEnemies[j];
                        if (spawn == null || IsExcludedEnemy(spawn.enemyType) || spawn.rarity <= 0) continue;
                        if (!daytimeSum.TryGetValue(spawn.enemyType, out var sVal)) sVal = Vector2Int.zero;
                        sVal.x += spawn.rarity;
                        sVal.y += 1;
                        daytimeSum[spawn.enemyType] = sVal;
                    }
                }
            }

            if (StartOfRound.Instance.allItemsList != null && StartOfRound.Instance.allItemsList.itemsList != null)
            {
                var allItems = StartOfRound.Instance.allItemsList.itemsList;
                for (int i = 0; i < allItems.Count; i++)
                {
                    var item = allItems[i];
                    if (IsExcludedScrap(item) || item.maxValue <= 0) continue;
                    if (!scrapSum.ContainsKey(item))
                    {
                        // An item in allItemsList with positive value that no moon lists gets a
                        // synthetic weight of 18 (18/1 averages to 18).
                        scrapSum[item] = new Vector2Int(18, 1);
                    }
                }
            }

            var allEnemies = Resources.FindObjectsOfTypeAll<EnemyType>();
            if (allEnemies != null)
            {
                for (int i = 0; i < allEnemies.Length; i++)
                {
                    var enemy = allEnemies[i];
                    if (IsExcludedEnemy(enemy)) continue;
                    if (!insideSum.ContainsKey(enemy) && !outsideSum.ContainsKey(enemy) && !daytimeSum.ContainsKey(enemy))
                    {
                        // Enemies found in loaded assets but used on no moon go into exactly one
                        // category, chosen by their own flags, with weight 15.
                        if (enemy.isDaytimeEnemy)
                            daytimeSum[enemy] = new Vector2Int(15, 1);
                        else if (enemy.isOutsideEnemy)
                            outsideSum[enemy] = new Vector2Int(15, 1);
                        else
                            insideSum[enemy] = new Vector2Int(15, 1);
                    }
                }
            }

            foreach (var kvp in scrapSum)
            {
                // This is the mean of the positive rarities across the moons that list the item,
                // clamped to 12–26. For example, rarities 10 and 40 on two moons give a mean of
                // 25, so the weight is 25. An item listed only with rarity 0 has y=0 and gets 16.
                int mean = kvp.Value.y > 0 ? Mathf.RoundToInt((float)kvp.Value.x / kvp.Value.y) : 16;
                int mapped = Mathf.Clamp(mean, 12, 26);
                // The global tables are never cleared, so a rebuild can only raise a weight. The
                // highest weight ever computed for an item sticks across force rebuilds.
                if (!globalScrapWeights.ContainsKey(kvp.Key) || globalScrapWeights[kvp.Key] < mapped)
                {
                    globalScrapWeights[kvp.Key] = mapped;
                }
            }

            foreach (var kvp in insideSum)
            {
                // Enemy weights use the same mean-then-clamp rule but with a 10–24 range. Rarities
                // 5 and 7 average to 6, which is clamped up to 10.
                int mean = kvp.Value.y > 0 ? Mathf.RoundToInt((float)kvp.Value.x / kvp.Value.y) : 15;
                int mapped = Mathf.Clamp(mean, 10, 24);
                if (!globalInsideEnemies.ContainsKey(kvp.Key) || globalInsideEnemies[kvp.Key] < mapped)
                {
                    globalInsideEnemies[kvp.Key] = mapped;
                }
            }
            foreach (var kvp in outsideSum)
            {
                int mean = kvp.Value.y > 0 ? Mathf.RoundToInt((float)kvp.Value.x / kvp.Value.y) : 15;
                int mapped = Mathf.Clamp(mean, 10, 24);
                if (!globalOutsideEnemies.ContainsKey(kvp.Key) || globalOutsideEnemies[kvp.Key] < mapped)
                {
                    globalOutsideEnemies[kvp.Key] = mapped;
                }
            }
            foreach (var kvp in daytimeSum)
            {
                int mean = kvp.Value.y > 0 ? Mathf.RoundToInt((float)kvp.Value.x / kvp.Value.y) : 15;
                int mapped = Mathf.Clamp(mean, 10, 24);
                if (!globalDaytimeEnemies.ContainsKey(kvp.Key) || globalDaytimeEnemies[kvp.Key] < mapped)
                {
                    globalDaytimeEnemies[kvp.Key] = mapped;
                }
            }
            poolsBuilt = true;
            Plugin.Log?.LogInfo($"[ModpackFixes] Built Global Pools across {levels.Length} moons: {globalScrapWeights.Count} Scrap Items | {globalInsideEnemies.Count} Inside Monsters | {globalOutsideEnemies.Count} Outside Monsters | {globalDaytimeEnemies.Count} Daytime Monsters.");
        }

        public static void EnsureLevelHasAllScrap(SelectableLevel level)
        {
            if (level == null || !Configuration.EnableAllScrapOnAllMoons.Value) return;
            // This rebuild does not force, so once poolsBuilt is set a non-empty table is used as
            // it is.
            if (!poolsBuilt || globalScrapWeights.Count == 0)
            {
                BuildGlobalPools();
            }

            if (level.spawnableScrap == null)
            {
                level.spawnableScrap = new List<SpawnableItemWithRarity>();
            }

            var existing = new Dictionary<Item, SpawnableItemWithRarity>();
            for (int i = 0; i < level.spawnableScrap.Count; i++)
            {
                var s = level.spawnableScrap[i];
                // Only the first entry for each item is kept in the index. Later duplicate entries
                // are neither changed nor removed.
                if (s != null && s.spawnableItem != null && !existing.ContainsKey(s.spawnableItem))
                {
                    existing[s.spawnableItem] = s;
                }
            }

            foreach (var kvp in globalScrapWeights)
            {
                var item = kvp.Key;
                if (item == null) continue;

                // An item the moon already lists with a positive rarity keeps its own value. Only
                // missing items or items with rarity 0 or less take the global weight.
                if (existing.TryGetValue(item, out var spawnable))
                {
                    if (spawnable.rarity <= 0)
                    {
                        spawnable.rarity = kvp.Value;
                    }
                }
                else
                {
                    var newSpawn = new SpawnableItemWithRarity(item, kvp.Value);
                    level.spawnableScrap.Add(newSpawn);
                }
            }
        }

        public static void EnsureLevelHasAllMonsters(SelectableLevel level)
        {
            if (level == null || !Configuration.EnableAllMonstersOnAllMoons.Value) return;
            // The pool is rebuilt when the inside table is empty, even if the pools were already
            // built. A modpack with no inside enemies therefore rebuilds on every call.
            if (!poolsBuilt || globalInsideEnemies.Count == 0)
            {
                BuildGlobalPools();
            }

            if (level.Enemies == null) level.Enemies = new List<SpawnableEnemyWithRarity>();
            if (level.OutsideEnemies == null) level.OutsideEnemies = new List<SpawnableEnemyWithRarity>();
            if (level.DaytimeEnemies == null) level.DaytimeEnemies = new List<SpawnableEnemyWithRarity>();

            // Excluded enemies are taken out of all three lists before the pools are merged in.
            // This removes them even from moons that listed them natively.
            level.Enemies.RemoveAll(e => e != null && IsExcludedEnemy(e.enemyType));
            level.OutsideEnemies.RemoveAll(e => e != null && IsExcludedEnemy(e.enemyType));
            level.DaytimeEnemies.RemoveAll(e => e != null && IsExcludedEnemy(e.enemyType));

            EnsureEnemyCategoryList(level.Enemies, globalInsideEnemies);
            EnsureEnemyCategoryList(level.OutsideEnemies, globalOutsideEnemies);
            EnsureEnemyCategoryList(level.DaytimeEnemies, globalDaytimeEnemies);
        }

        private static void EnsureEnemyCategoryList(List<SpawnableEnemyWithRarity> list, Dictionary<EnemyType, int> pool)
        {
            var existing = new Dictionary<EnemyType, SpawnableEnemyWithRarity>();
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (e != null && e.enemyType != null && !existing.ContainsKey(e.enemyType))
                {
                    existing[e.enemyType] = e;
                }
            }

            foreach (var kvp in pool)
            {
                var enemyType = kvp.Key;
                if (enemyType == null) continue;

                if (existing.TryGetValue(enemyType, out var spawn))
                {
                    if (spawn.rarity <= 0)
                    {
                        spawn.rarity = kvp.Value;
                    }
                }
                else
                {
                    var newSpawn = new SpawnableEnemyWithRarity(enemyType, kvp.Value);
                    list.Add(newSpawn);
                }
            }
        }

        public static void Dawn_FreezeItemContent_Prefix()
        {
            try
            {
                RepairAllItemGroups();
                // Pools are force-rebuilt before DawnLib freezes item content, so scrap it added
                // is included before the moons are filled.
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
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] Dawn_FreezeItemContent_Prefix error: {ex.Message}");
            }
        }

        public static void Dawn_UpdateItemWeightsOnLevel_Postfix(SelectableLevel level)
        {
            try
            {
                EnsureLevelHasAllScrap(level);
            }
            catch { }
        }

        public static void Dawn_RegisterEnemies_Prefix()
        {
            try
            {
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
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] Dawn_RegisterEnemies_Prefix error: {ex.Message}");
            }
        }

        public static void Dawn_UpdateEnemyWeightsOnLevel_Postfix(SelectableLevel level)
        {
            try
            {
                EnsureLevelHasAllMonsters(level);
            }
            catch { }
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        public static void RoundManager_SpawnScrapInLevel_Prefix(RoundManager __instance)
        {
            try
            {
                if (__instance == null) return;
                if (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null)
                {
                    // The RoundManager level is synced to StartOfRound's current level before the
                    // pool is filled, so the merge acts on the moon actually being played.
                    __instance.currentLevel = StartOfRound.Instance.currentLevel;
                }
                RepairAllItemGroups();
                EnsureLevelHasAllScrap(__instance.currentLevel);

                if (!loggedScrapHeartbeat && __instance.currentLevel != null)
                {
                    loggedScrapHeartbeat = true;
                    Plugin.Log?.LogInfo($"[ModpackFixes] SpawnScrapInLevel verified on '{__instance.currentLevel.PlanetName}': {__instance.currentLevel.spawnableScrap?.Count ?? 0} scrap items active in spawn pool!");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] SpawnScrapInLevel_Prefix error: {ex.Message}");
            }
        }

        [HarmonyPatch(typeof(RoundManager), "RefreshEnemiesList")]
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
                EnsureLevelHasAllMonsters(__instance.currentLevel);

                if (!loggedMonsterHeartbeat && __instance.currentLevel != null)
                {
                    loggedMonsterHeartbeat = true;
                    Plugin.Log?.LogInfo($"[ModpackFixes] RefreshEnemiesList verified on '{__instance.currentLevel.PlanetName}': {__instance.currentLevel.Enemies?.Count ?? 0} Inside, {__instance.currentLevel.OutsideEnemies?.Count ?? 0} Outside, {__instance.currentLevel.DaytimeEnemies?.Count ?? 0} Daytime monsters active!");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] RefreshEnemiesList_Prefix error: {ex.Message}");
            }
        }

        [HarmonyPatch(typeof(RoundManager), "AssignRandomEnemyToVent")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        public static void RoundManager_AssignRandomEnemyToVent_Prefix(RoundManager __instance)
        {
            try
            {
                if (__instance == null || !Configuration.EnableAllMonstersOnAllMoons.Value)
                {
                    return;
                }
                if (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null)
                {
                    __instance.currentLevel = StartOfRound.Instance.currentLevel;
                }
                var level = __instance.currentLevel;
                if (level == null || level.Enemies == null)
                {
                    return;
                }
                EnsureLevelHasAllMonsters(level);
                for (int i = 0; i < level.Enemies.Count; i++)
                {
                    var spawn = level.Enemies[i];
                    if (spawn != null && spawn.enemyType != null && spawn.rarity > 0 && globalInsideEnemies.ContainsKey(spawn.enemyType))
                    {
                        // Enemies that are in the merged pool with a positive weight have
                        // spawningDisabled cleared so vent spawning can pick them. The flag is on
                        // the shared EnemyType.
                        spawn.enemyType.spawningDisabled = false;
                    }
                }
            }
            catch { }
        }

        private static bool IsItemInsideShipStorageLocker(GrabbableObject item)
        {
            if (item == null || item.transform == null) return false;

            Transform current = item.transform.parent;
            while (current != null)
            {
                string name = current.name;
                if (!string.IsNullOrEmpty(name))
                {
                    // The hierarchy is walked from the item's parent upward, so an item parented
                    // anywhere under the locker counts as inside it.
                    if (name.IndexOf("StorageCloset", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("PlacementBlocker (5)", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                PlaceableShipObject placeable = current.GetComponent<PlaceableShipObject>();
                // Unlockable id 7 is matched here as the ship storage locker, and it is the same
                // id used in the bounds check below.
                if (placeable != null && placeable.unlockableID == 7)
                {
                    return true;
                }

                AutoParentToShip autoParent = current.GetComponent<AutoParentToShip>();
                if (autoParent != null && autoParent.unlockableID == 7)
                {
                    return true;
                }

                current = current.parent;
            }

            // Bounds fallback check
            Vector3 itemPos = item.transform.position;
            var autoParents = UnityEngine.Object.FindObjectsOfType<AutoParentToShip>();
            if (autoParents != null)
            {
                for (int i = 0; i < autoParents.Length; i++)
                {
                    var ap = autoParents[i];
                    if (ap == null) continue;

                    bool isLocker = ap.unlockableID == 7 || (ap.name != null && ap.name.IndexOf("StorageCloset", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!isLocker)
                    {
                        var placeable = ap.GetComponentInChildren<PlaceableShipObject>();
                        if (placeable != null && placeable.unlockableID == 7)
                        {
                            isLocker = true;
                        }
                    }

                    if (isLocker)
                    {
                        var renderers = ap.GetComponentsInChildren<Renderer>();
                        if (renderers != null && renderers.Length > 0)
                        {
                            Bounds b = renderers[0].bounds;
                            for (int j = 1; j < renderers.Length; j++)
                            {
                                if (renderers[j] != null) b.Encapsulate(renderers[j].bounds);
                            }
                            // The 0.32-unit margin counts items sitting on or poking past the
                            // locker's edges. The renderer bounds are tried first and the collider
                            // bounds second.
                            b.Expand(0.32f);
                            if (b.Contains(itemPos)) return true;
                        }

                        var colliders = ap.GetComponentsInChildren<Collider>();
                        if (colliders != null && colliders.Length > 0)
                        {
                            Bounds b = colliders[0].bounds;
                            for (int j = 1; j < colliders.Length; j++)
                            {
                                if (colliders[j] != null) b.Encapsulate(colliders[j].bounds);
                            }
                            b.Expand(0.32f);
                            if (b.Contains(itemPos)) return true;
                        }
                    }
                }
            }

            return false;
        }

        [HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        public static void RoundManager_DespawnPropsAtEndOfRound_Prefix(bool despawnAllItems)
        {
            // The list is cleared before any early return so that a run which protects nothing
            // cannot leave items from an earlier round to be restored.
            temporarilyProtectedLockerItems.Clear();
            try
            {
                // A despawnAllItems call is meant to clear everything, so locker items are left to
                // it. Protection only applies on a team wipe.
                if (!Configuration.KeepLockerItemsOnTeamWipe.Value || despawnAllItems)
                {
                    return;
                }

                bool isTeamWipe = StartOfRound.Instance != null && StartOfRound.Instance.allPlayersDead;
                if (!isTeamWipe)
                {
                    return;
                }

                var allGrabbables = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
                if (allGrabbables == null) return;

                for (int i = 0; i < allGrabbables.Length; i++)
                {
                    var item = allGrabbables[i];
                    if (item == null || item.deactivated || item.isHeld || item.itemProperties == null || !item.itemProperties.isScrap)
                    {
                        continue;
                    }

                    if (IsItemInsideShipStorageLocker(item))
                    {
                        item.isInShipRoom = true;
                        item.isInElevator = true;
                        // Clearing isScrap on the shared Item asset makes the despawn pass spare
                        // these objects. Because the asset is shared, every instance of that item
                        // type is affected until the postfix sets it back, so the prefix and
                        // postfix must always run as a pair.
                        item.itemProperties.isScrap = false;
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

        [HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void RoundManager_DespawnPropsAtEndOfRound_Postfix()
        {
            try
            {
                for (int i = 0; i < temporarilyProtectedLockerItems.Count; i++)
                {
                    var item = temporarilyProtectedLockerItems[i];
                    if (item != null && item.itemProperties != null)
                    {
                        item.itemProperties.isScrap = true;
                        // Restoring isScrap is required, or every item of these types would stop
                        // counting as scrap from here on.
                        item.scrapPersistedThroughRounds = true; // Mark it persistent so it survives the new moon loading!
                    }
                }
            }
            catch { }
            finally
            {
                // Clearing in finally means a failure in the restore loop cannot leave stale
                // entries for the next round.
                temporarilyProtectedLockerItems.Clear();
            }
        }

        public static void RestoreAllPlayersFullHealthInOrbit()
        {
            if (!Configuration.HealToFullInOrbit.Value || StartOfRound.Instance == null) return;

            try
            {
                if (StartOfRound.Instance.allPlayerScripts != null)
                {
                    for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
                    {
                        var player = StartOfRound.Instance.allPlayerScripts[i];
                        if (player == null) continue;

                        // Health is set to 100 on every player script. The local player's HUD is
                        // refreshed separately because that is the only one it shows.
                        player.health = 100;
                        player.criticallyInjured = false;
                        player.bleedingHeavily = false;

                        if (player.playerBodyAnimator != null)
                        {
                            player.playerBodyAnimator.SetBool("Limp", false);
                        }
                    }
                }

                var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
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

        [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
        [HarmonyPostfix]
        public static void StartOfRound_ReviveDeadPlayers_Postfix()
        {
            RestoreAllPlayersFullHealthInOrbit();
        }

        [HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand")]
        [HarmonyPostfix]
        public static void StartOfRound_SetShipReadyToLand_Postfix()
        {
            RestoreAllPlayersFullHealthInOrbit();
            try
            {
                var registryType = AccessTools.TypeByName("Hibyhii.RandomInteriors.RuntimeRegistry");
                if (registryType != null)
                {
                    // The RandomInteriors registry is rescanned with false each time the ship is
                    // ready to land.
                    AccessTools.Method(registryType, "Scan", new Type[] { typeof(bool) })?.Invoke(null, new object[] { false });
                }
            }
            catch { }
        }

        public static bool RandomInteriors_TryComputeAndStoreHostSelection_Prefix(RoundManager roundManager, int sourceSeed, ref int encodedSeed, ref int globalInteriorId, ref bool __result)
        {
            if (roundManager == null || roundManager.currentLevel == null)
            {
                return true;
            }

            float chance = Configuration.RandomInteriorChancePercentage.Value;
            // Values of 100 or more leave selection entirely to RandomInteriors. The hook is not
            // installed in that case anyway; this check covers a config value changed after
            // patching.
            if (chance >= 100f)
            {
                return true; // Run original normally
            }

            // At 0% the original is skipped every time. The out values are set so callers see "no
            // selection": the seed is left unchanged, the interior id is -1 and the result is
            // false.
            if (chance <= 0f)
            {
                encodedSeed = sourceSeed;
                globalInteriorId = -1;
                __result = false;
                Plugin.Log?.LogInfo($"[RandomInteriors] Random interior chance is 0%: Preserving native lore interior for moon '{roundManager.currentLevel.PlanetName}'.");
                return false; // Skip original
            }

            // Seed RNG using sourceSeed, moonId, and a secondary fixed salt to avoid sequence overlaps
            int moonId = !string.IsNullOrEmpty(roundManager.currentLevel.PlanetName) ? roundManager.currentLevel.PlanetName.GetHashCode() : 0;
            // The planet name's hash and a fixed salt are XORed into the round seed so each moon
            // gets its own roll for the same seed. string.GetHashCode is not guaranteed stable
            // across runtimes, so hosts and clients on different runtimes could roll differently
            // for the same moon.
            int finalSeed = sourceSeed ^ moonId ^ 979074077;
            var rng = new System.Random(finalSeed);
            
            // NextDouble() * 100.0
            double roll = rng.NextDouble() * 100.0;

            // The roll falls in [0, 100). With chance 30, a roll of 42.7 keeps the native interior
            // and a roll of 12.3 lets the original run. A roll exactly equal to chance counts as a
            // hit.
            if (roll > chance)
            {
                encodedSeed = sourceSeed;
                globalInteriorId = -1;
                __result = false;
                Plugin.Log?.LogInfo($"[RandomInteriors] Lore Interior Preserved! Rolled {roll:F1}% (> {chance:F1}% chance threshold). Keeping native interior for moon '{roundManager.currentLevel.PlanetName}'.");
                return false; // Skip original to preserve native lore
            }

            Plugin.Log?.LogInfo($"[RandomInteriors] Rare Random Interior Triggered! Rolled {roll:F1}% (<= {chance:F1}% chance threshold) for moon '{roundManager.currentLevel.PlanetName}'.");
            return true; // Rolled within chance threshold, allow original to replace interior randomly
        }
    }
}
