/*
 * Covers the startup and loading patches. It checks the assembly type cache behind AccessTools,
 * the engine loading limits across a round, the guard around netcode message dispatch, and the
 * level-loading helpers for priority, missing acknowledgements and a stuck loading screen.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    [Collection("Plugin")]
    public class LoadingTests
    {
        private readonly PluginFixture f;
        public LoadingTests(PluginFixture fixture) { f = fixture; }

        /// <summary>
        /// Its GetTypes throws a ReflectionTypeLoadException whose type list holds a null, as when
        /// one type in an assembly fails to load.
        /// </summary>
        private sealed class PartlyLoadingAssembly : Assembly
        {
            public override string FullName => "PartlyLoading";
            public override Type[] GetTypes() => throw new ReflectionTypeLoadException(new[] { typeof(string), null, typeof(int) }, new Exception[] { new TypeLoadException() });
        }

        [Fact]
        public void TypeCache_AnswersFromTheCache_KeepsLoadedTypes_AndStepsAsideWhenOff()
        {
            Assembly own = typeof(LoadingTests).Assembly;
            Type[] first = AccessTools.GetTypesFromAssembly(own);
            // The second call returns the same array instance, which shows the answer came from
            // the cache.
            Assert.Same(first, AccessTools.GetTypesFromAssembly(own));
            Assert.Contains(typeof(LoadingTests), first);

            // The null entry is dropped and the types that did load are kept.
            Assert.Equal(new[] { typeof(string), typeof(int) }, AccessTools.GetTypesFromAssembly(new PartlyLoadingAssembly()));

            Configuration.AccelerateStartupTypeCache.Value = false;
            try
            {
                // With the cache off, every call builds a new array.
                Assert.NotSame(AccessTools.GetTypesFromAssembly(own), AccessTools.GetTypesFromAssembly(own));
            }
            finally
            {
                Configuration.AccelerateStartupTypeCache.Value = true;
            }
        }

        [Fact]
        public void EngineLimits_AreRaisedAtStart_LoweredAfterGeneration_RaisedOnShipLeave()
        {
            // Values in effect at plugin start: upload buffer 512, time slice 64, high background
            // loading priority.
            Assert.Equal((512, 64, ThreadPriority.High), f.StartEngineLimits);
            using var world = new World();

            world.Manager.FinishGeneratingNewLevelClientRpc();
            // After generation the time slice drops to 16 and the priority to Normal, while the
            // buffer stays at 512. Ship leave raises the first two again.
            Assert.Equal(16, QualitySettings.asyncUploadTimeSlice);
            Assert.Equal(ThreadPriority.Normal, Application.backgroundLoadingPriority);
            Assert.Equal(512, QualitySettings.asyncUploadBufferSize);

            world.Round.ShipLeave();
            Assert.Equal(64, QualitySettings.asyncUploadTimeSlice);
            Assert.Equal(ThreadPriority.High, Application.backgroundLoadingPriority);
        }

        [Fact]
        public void NetcodeGuard_LogsAnExceptionFromHandleMessage_AndKeepsItFromEscaping()
        {
            using var world = new World();
            f.ClearLog();
            // The thrown exception must be logged with its message and must not leave
            // ReceiveMessage, or it would fail the test itself.
            world.Net.ReceiveMessage(() => throw new InvalidOperationException("bad packet"));
            Assert.True(f.Logged("[NetcodeGuard] Intercepted unhandled network exception during message dispatch"));
            Assert.True(f.Logged("bad packet"));
        }

        [Fact]
        public void LevelLoading_RaisesPriority_FillsMissingAcks_AndClearsAStuckLoadingScreen()
        {
            using var world = new World();
            Application.backgroundLoadingPriority = ThreadPriority.Low;
            world.Manager.LoadNewLevel(1, ScriptableObject.CreateInstance<SelectableLevel>());
            Assert.Equal(ThreadPriority.High, Application.backgroundLoadingPriority);

            world.AddPlayer("Second", new Vector3(5, 0, 0));
            world.Game.connectedPlayers = 2;
            world.Manager.dungeonCompletedGenerating = true;
            // With two connected players and a finished dungeon, there are no acknowledgements at
            // 6.5 s. By 7.2 s the missing ones are filled in for ids 0 and 1.
            EngineLoop.Run(6.5f);
            Assert.Empty(world.Manager.playersFinishedGeneratingFloor);
            EngineLoop.Run(0.7f);
            Assert.Equal(new ulong[] { 0, 1 }, world.Manager.playersFinishedGeneratingFloor);

            world.Hud.LoadingScreen = world.Hud.gameObject.AddComponent<Animator>();
            world.Hud.LoadingScreen.SetBool("IsLoading", true);
            // While the ship has not landed, the loading flag is left on. Once shipHasLanded is
            // true, the next step clears it.
            EngineLoop.Step();
            Assert.True(world.Hud.LoadingScreen.GetBool("IsLoading"));
            world.Round.shipHasLanded = true;
            EngineLoop.Step();
            Assert.False(world.Hud.LoadingScreen.GetBool("IsLoading"));
        }
    }
}
