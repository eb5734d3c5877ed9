/*
 * Checks the plugin's patches on other mods' types. Those types are looked up by full name at run
 * time, and T, Call, Get, Set and New wrap that lookup for static methods, static fields and new
 * instances with preset fields. Several tests add entries to static lists that those types own and
 * clear them in finally blocks. This matters because every test in the collection shares one
 * fixture, so leftover entries would reach later tests.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    /// <summary>
    /// The other mods' stand-ins are loaded from the plugins folder at the fixture's start, so they
    /// are reached here by name only, as the plugin reaches them.
    /// </summary>
    [Collection("Plugin")]
    public class ModTests
    {
        private readonly PluginFixture f;
        public ModTests(PluginFixture fixture) { f = fixture; }

        private static Type T(string name) => AccessTools.TypeByName(name);
        /// <summary>
        /// Only static methods can be reached this way, because the target passed to Invoke is
        /// null.
        /// </summary>
        private static object Call(string type, string method, params object[] args) => AccessTools.Method(T(type), method).Invoke(null, args);
        private static object Get(string type, string field) => AccessTools.Field(T(type), field).GetValue(null);
        private static void Set(string type, string field, object value) => AccessTools.Field(T(type), field).SetValue(null, value);
        /// <summary>
        /// Builds the object with its parameterless constructor, then sets each named field in
        /// order. Types without such a constructor cannot be built this way.
        /// </summary>
        private static object New(string type, params (string Field, object Value)[] fields)
        {
            object o = Activator.CreateInstance(T(type));
            foreach (var (name, value) in fields) AccessTools.Field(T(type), name).SetValue(o, value);
            return o;
        }

        [Fact]
        public void WiderShipGroup_TerminalUnfreezes_WindowsWaitForTheShip_AndTheirExceptionsAreSwallowed()
        {
            Type managerType = T("InteractiveTerminalAPI.UI.InteractiveTerminalManager");
            // With no ship object set, creating the window manager is put off, so no manager
            // object exists yet. The registered window is marked always unlocked.
            Set("MelMel2SS.Setup", "melShip", null);
            var window = New("ShipWindows.WindowInfo", ("name", "Front"));
            var registry = Get("ShipWindows.ShipWindows", "windowRegistry");
            ((IList)AccessTools.Property(registry.GetType(), "Windows").GetValue(registry)).Add(window);
            Call("ShipWindows.Patches.WindowManager.WindowManagerCreatePatch", "CreateWindowManager");
            Assert.Null(GameObject.Find("ShipWindows_WindowManager"));
            Assert.True((bool)AccessTools.Field(window.GetType(), "alwaysUnlocked").GetValue(window));

            Set("MelMel2SS.Setup", "melShip", new GameObject("MelShip"));
            // Once the ship object exists, creating a World brings the window manager up.
            using var world = new World();
            Assert.NotNull(GameObject.Find("ShipWindows_WindowManager"));

            var manager = new GameObject("InteractiveTerminal").AddComponent(managerType);
            Set("InteractiveTerminalAPI.UI.InteractiveTerminalManager", "Instance", manager);
            var terminal = World.Spawn<Terminal>("Terminal");
            terminal.screenText = terminal.gameObject.AddComponent<TMP_InputField>();
            terminal.screenText.interactable = false;
            // Starting to use the terminal destroys the interactive manager, clears its static
            // Instance and makes the screen text editable again.
            terminal.BeginUsingTerminal();
            Assert.True(manager == null);
            Assert.Null(Get("InteractiveTerminalAPI.UI.InteractiveTerminalManager", "Instance"));
            Assert.True(terminal.screenText.interactable);

            // Each of these calls would otherwise throw. The test passes only if all of them are
            // swallowed, and one leaves the logged line checked below.
            foreach (var (type, method) in new[] { ("WiderShipMod.Patches.WiderShipPatches", "FinishGeneratingLevelPrefix"), ("WiderShipMod.Methods.Walls", "CreateWalls"),
                ("MelMel2SS.HarmonyPatches", "RemoveNav0"), ("MelMel2SS.NavPatches", "RemoveNav1"), ("ShipWindows.ShipWindowApplication", "Initialization") })
                Call(type, method);
            Assert.True(f.Logged("Suppressed non-fatal exception in Walls.CreateWalls"));
        }

        [Fact]
        public void ShipWindowsVoiceLines_AreMuted()
        {
            f.ClearLog();
            // Both voice entry points do nothing. The coroutine yields no step, no voice line is
            // logged, and the shutter voice setting reads false.
            Call("ShipWindows.Networking.NetworkManager", "PlayWesleyVoice", 1);
            Call("ShipWindows.Networking.DummyNetworkManager", "PlayWesleyVoice", 2);
            Assert.False(((IEnumerator)Call("ShipWindows.Networking.NetworkManager", "PlayWesleyVoiceCoroutine", 3)).MoveNext());
            Assert.False(f.Logged("[ShipWindows] Voice line"));
            object toggle = Get("ShipWindows.Config.WindowConfig", "playShutterVoiceLinesOnShutterToggle");
            Assert.False((bool)AccessTools.Property(toggle.GetType(), "Value").GetValue(toggle));
        }

        [Fact]
        public void CrackedTerminal_ListsAllMoonsWithPrices_RefusesLockedOnes_AndFixesItsScrollbar()
        {
            using var world = new World();
            SelectableLevel rend = World.Moon("85 Rend", 40), dine = World.Moon("7 Dine", 41);
            world.Round.levels = new[] { rend, dine };
            var terminal = World.Spawn<Terminal>("Terminal");
            terminal.moonsCatalogueList = new[] { rend };
            var locks = (IList)Get("WesleyMoonScripts.ScriptableObjects.WesleyProgressionIntegration", "AllLevels");
            // Force-locks Dine through the static lock list, which is cleared in finally so no
            // later test sees the lock.
            locks.Add(New("WesleyMoonScripts.ScriptableObjects.LevelProgressionConfig", ("planetName", "7 Dine"), ("forceLock", true)));
            EngineLoop.Run(2.1f);
            try
            {
                // Every moon is listed, including Rend, which is not in the catalogue, and its
                // price is asserted as 550.
                var moons = ((IList)Call("CrackedTerminal.Ship", "Moons")).Cast<object>().ToList();
                Type moonType = T("CrackedTerminal.Ship+Moon");
                object rendMoon = moons.Single(m => ReferenceEquals(AccessTools.Field(moonType, "Level").GetValue(m), rend));
                object dineMoon = moons.Single(m => ReferenceEquals(AccessTools.Field(moonType, "Level").GetValue(m), dine));
                Assert.Equal(550, AccessTools.Field(moonType, "Cost").GetValue(rendMoon));

                // Routing to the locked moon fails and leaves the current level alone. Routing to
                // Rend succeeds.
                object result = Call("CrackedTerminal.Ship", "Route", dineMoon);
                Assert.False((bool)AccessTools.Field(result.GetType(), "Ok").GetValue(result));
                Assert.NotSame(dine, world.Manager.currentLevel);
                result = Call("CrackedTerminal.Ship", "Route", rendMoon);
                Assert.True((bool)AccessTools.Field(result.GetType(), "Ok").GetValue(result));

                // The moons page marks the locked moon's row, and a redraw keeps its list in range.
                object page = Activator.CreateInstance(T("CrackedTerminal.MoonsPage"));
                var area = new GameObject("MoonsArea").AddComponent<RectTransform>();
                AccessTools.Method(page.GetType(), "Build").Invoke(page, new object[] { area });
                Assert.Contains(area.GetComponentsInChildren<TextMeshProUGUI>(), t => t.text.Contains("[LOCKED]"));
                // 1.3 is out of range, and Redraw must bring the position back to 1.
                area.GetComponentInChildren<ScrollRect>().verticalNormalizedPosition = 1.3f;
                AccessTools.Method(page.GetType(), "Redraw").Invoke(page, null);
                Assert.Equal(1f, area.GetComponentInChildren<ScrollRect>().verticalNormalizedPosition);
            }
            finally
            {
                locks.Clear();
            }

            // The second argument is an out parameter, read back from args after Invoke. The new
            // scroll view has sensitivity 92 and clamped movement.
            object[] args = { new GameObject("Page").transform, null };
            AccessTools.Method(T("CrackedTerminal.Ui"), "Scroll").Invoke(null, args);
            var scroll = (ScrollRect)args[1];
            Assert.Equal(92f, scroll.scrollSensitivity);
            Assert.Equal(ScrollRect.MovementType.Clamped, scroll.movementType);
        }

        [Fact]
        public void DawnLib_RewritingAMoonsWeights_IsToppedUpAgain()
        {
            using var world = new World();
            var bolt = ScriptableObject.CreateInstance<Item>();
            bolt.itemName = "Big bolt";
            bolt.isScrap = true;
            bolt.spawnPrefab = new GameObject("Big bolt");
            SelectableLevel moon = World.Moon("20 Adamance", 42);
            moon.spawnableScrap.Add(new SpawnableItemWithRarity(bolt, 30));
            world.Round.levels = new[] { moon };

            Call("Dawn.ItemRegistrationHandler", "FreezeItemContent");
            // The bolt is added at rarity 30. After the item content is frozen and the moon's
            // weights are rewritten, its rarity must still fall between 12 and 26.
            Call("Dawn.ItemRegistrationHandler", "UpdateItemWeightsOnLevel", moon);

            Assert.InRange(moon.spawnableScrap.Single(s => s.spawnableItem == bolt).rarity, 12, 26);
        }

        /// <summary>A bundle written before the fixture made its cache copies.</summary>
        private string OlderBundle(string fileName, string content)
        {
            string bundle = Path.Combine(f.Root, fileName);
            File.WriteAllText(bundle, content);
            // The write time is set an hour back, so the bundle counts as older than its cache
            // copy and the copy is used.
            File.SetLastWriteTimeUtc(bundle, DateTime.UtcNow.AddHours(-1));
            return bundle;
        }

        [Fact]
        public void LethalLevelLoader_LoadsABundleAtOnceFromTheCache()
        {
            string bundle = OlderBundle("moonbundle.lethalbundle", "compressed");
            object info = Activator.CreateInstance(T("LethalLevelLoader.AssetBundles.AssetBundleInfo"), bundle);

            // Loading must finish at once from the cache copy. The bundle field is set,
            // initialization is marked done, no load request is pending and the priority is 100.
            Assert.True((bool)AccessTools.Method(info.GetType(), "TryLoadBundle").Invoke(info, null));

            var loaded = (AssetBundle)AccessTools.Field(info.GetType(), "assetBundle").GetValue(info);
            Assert.Equal(Path.Combine(f.CacheDir, "moonbundle_0a1b2c3d"), loaded.path);
            Assert.True((bool)AccessTools.Field(info.GetType(), "hasInitialized").GetValue(info));
            Assert.Null(AccessTools.Field(info.GetType(), "activeLoadRequest").GetValue(info));
            Assert.Equal(100, AccessTools.Property(info.GetType(), "Priority").GetValue(info));
        }

        [Fact]
        public void FasterLoadAssetBundles_IsRedirectedToTheCacheCopy_AndTheCacheIsNotPurged()
        {
            string[] cached = Directory.GetFiles(f.CacheDir);
            string bundle = OlderBundle("moonbundle.bundle", "compressed");

            // The loaded path is the cache file. Neither loading nor the deletion call below
            // removes any cache file.
            AssetBundle loaded = AssetBundle.LoadFromFile(bundle);

            Assert.Equal(Path.Combine(f.CacheDir, "moonbundle_0a1b2c3d"), loaded.path);
            Assert.Equal(cached, Directory.GetFiles(f.CacheDir));
            Call("BepInExFasterLoadAssetBundles.Managers.MetadataManager", "DeleteOldBundles");
            Assert.Equal(cached, Directory.GetFiles(f.CacheDir));

            // A bundle written after its copy, or one whose name two copies share, gets a copy of its own.
            File.WriteAllText(bundle, "updated");
            // After the rewrite the bundle is newer than its copy, so a fresh copy with the new
            // text is read. The shared name likewise gets a copy of its own, and the added copies
            // are deleted so the cache is back to its starting files.
            Assert.Equal("updated", File.ReadAllText(AssetBundle.LoadFromFile(bundle).path));
            Assert.Equal("shared", File.ReadAllText(AssetBundle.LoadFromFile(OlderBundle("sharedbundle.bundle", "shared")).path));
            foreach (string file in Directory.GetFiles(f.CacheDir).Except(cached)) File.Delete(file);
        }

        [Fact]
        public void BackroomsBootSteps_AreDeferred()
        {
            f.ClearLog();
            // Both boot steps are skipped: none of their own log lines appear, only the skip
            // notice.
            Call("BackroomsLevel0.MaterialLibrary", "PrewarmTextures");
            Call("BackroomsLevel0.LobbyPrepare", "Postfix");
            Assert.False(f.Logged("[BackroomsLevel0]"));
            Assert.True(f.Logged("Skipped synchronous boot PrewarmTextures"));
        }

        [Fact]
        public void RandomInteriors_KeepsTheNativeInterior_OutsideTheChance()
        {
            using var world = new World();
            world.Manager.currentLevel = World.Moon("56 Vow", 43);
            // Finds the first seed whose roll exceeds the configured chance, so no random interior
            // is picked. The roll is a Random seeded from the seed, the moon name's hash and a
            // fixed constant, mirroring the selection code.
            int seed = Enumerable.Range(1, 1000).First(s => new System.Random(s ^ "56 Vow".GetHashCode() ^ 979074077).NextDouble() * 100.0 > Configuration.RandomInteriorChancePercentage.Value);
            // The last two arguments are out parameters. With no pick, the first keeps the seed
            // and the second is -1.
            object[] args = { world.Manager, seed, 0, 0 };

            bool picked = (bool)AccessTools.Method(T("Hibyhii.RandomInteriors.SelectionManager"), "TryComputeAndStoreHostSelection").Invoke(null, args);

            Assert.False(picked);
            Assert.Equal(seed, args[2]);
            Assert.Equal(-1, args[3]);
        }

        [Fact]
        public void Lcr2AndFreeMoons_PatchesAreRemoved()
        {
            MethodBase loadNewLevel = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.LoadNewLevel));
            MethodBase terminalStart = AccessTools.Method(typeof(Terminal), "Start");
            // Patches from two other mods must be gone from these methods. Loading a level
            // afterwards leaves the current level unchanged.
            Assert.DoesNotContain("polic72.LCR2", Harmony.GetPatchInfo(loadNewLevel).Owners);
            Assert.DoesNotContain("SlushyRH.LethalCompany.FreeMoons", Harmony.GetPatchInfo(terminalStart).Owners);

            using var world = new World();
            SelectableLevel vow = World.Moon("56 Vow", 44);
            world.Manager.currentLevel = vow;
            world.Manager.LoadNewLevel(1, vow);
            Assert.Same(vow, world.Manager.currentLevel);
        }

        [Fact]
        public void Scp4666DeathHooks_DoNotThrow()
        {
            using var world = new World();
            world.Land();
            var buddy = world.AddPlayer("Buddy", new Vector3(3, 0, 0));
            // A player dies before the item's death hook runs, and the test passes if the hook
            // does not throw.
            buddy.KillPlayer(Vector3.zero);
            Assert.True(buddy.isPlayerDead);
            Call("SCP4666.Items.ChildSackBehavior", "OnPlayerDeath");
        }

        [Fact]
        public void SnowyLib_BrokenPostfixIsRemoved_AndItsCallbackRuns()
        {
            MethodBase finish = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel));
            // No postfix from that library remains on FinishGeneratingLevel, yet its callbacks
            // still run and log.
            Assert.DoesNotContain(Harmony.GetPatchInfo(finish).Postfixes, p => p.PatchMethod.DeclaringType.FullName.StartsWith("SnowyLib"));

            using var world = new World();
            f.ClearLog();
            world.Manager.FinishGeneratingLevel();
            Assert.True(f.Logged("[SnowyLib] Ran OnFinishGeneratingLevel callbacks."));
        }

        [Fact]
        public void Tartarus_TeleporterGetsAnExit_AndItsQuicksandSinksNobody()
        {
            using var world = new World();
            var inside = World.Spawn<EntranceTeleport>("InsideDoor");
            inside.transform.position = new Vector3(0, -150, 0);
            var teleporter = new GameObject("TartarusTeleporter").AddComponent(T("Tartarus.TartarusTeleporter"));

            // The teleporter has no exit of its own, yet it moves the player to the inside door at
            // y = -150.
            AccessTools.Method(teleporter.GetType(), "TeleportPlayer").Invoke(teleporter, null);
            Assert.Equal(new Vector3(0, -150, 0), world.Local.transform.position);

            var pit = new GameObject("TartarusQuicksand").AddComponent(T("Tartarus.TartarusQuicksand"));
            // The quicksand does not sink the player, and its component is destroyed, so Unity's
            // overloaded null check is true.
            AccessTools.Method(pit.GetType(), "OnTriggerStay").Invoke(pit, new object[] { world.Local.thisController });
            Assert.False(world.Local.isSinking);
            Assert.True(pit == null);
        }

        [Fact]
        public void RollingGiantSpeedHooks_CapItsOwnSpeedSteps()
        {
            using var world = new World();
            var giant = (EnemyAI)new GameObject("RollingGiant").AddComponent(T("RollingGiant.RollingGiantAI"));
            giant.agent = giant.gameObject.AddComponent<NavMeshAgent>();
            giant.agent.speed = 5f;
            giant.agent.destination = new Vector3(40, 0, 0);

            // Starting from 5, both speed steps leave the agent at the configured giant speed.
            AccessTools.Method(giant.GetType(), "MoveAccelerate").Invoke(giant, null);
            Assert.Equal(Configuration.RollingGiantSpeed.Value, giant.agent.speed);
            AccessTools.Method(giant.GetType(), "CalculateAgentSpeed").Invoke(giant, null);
            Assert.Equal(Configuration.RollingGiantSpeed.Value, giant.agent.speed);
        }

        [Fact]
        public void WesleyMoonScripts_ForcedLocksAreRead_UnlessLethalLevelLoaderUnlocksTheMoon()
        {
            using var world = new World();
            SelectableLevel titan = World.Moon("8 Titan", 45), embrion = World.Moon("5 Embrion", 46);
            world.Round.levels = new[] { titan, embrion };
            World.Spawn<Terminal>("Terminal").moonsCatalogueList = new[] { titan, embrion };
            var locks = (IList)Get("WesleyMoonScripts.ScriptableObjects.WesleyProgressionIntegration", "AllLevels");
            foreach (string moon in new[] { "8 Titan", "5 Embrion" })
                locks.Add(New("WesleyMoonScripts.ScriptableObjects.LevelProgressionConfig", ("planetName", moon), ("forceLock", true)));
            // Both moons are force-locked, but the loader entry for Embrion leaves it unlocked.
            // After the listing call only Titan is locked, and the entry is removed again in
            // finally.
            object open = World.LoaderLevel(embrion, false);
            EngineLoop.Run(2.1f);
            try
            {
                Call("CrackedTerminal.Ship", "Moons");
                Assert.True(titan.lockedForDemo);
                Assert.False(embrion.lockedForDemo);
            }
            finally
            {
                locks.Clear();
                World.LoaderLevels.Remove(open);
            }
        }
    }
}
