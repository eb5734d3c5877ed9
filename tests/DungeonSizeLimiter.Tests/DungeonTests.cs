/*
 * Checks the plugin's dungeon-generation patches. It covers the size clamp applied before a floor
 * is generated, the box-collider fix run in post-processing, and the finalizers that keep null
 * references in two components out of the log.
 */
using System;
using DunGen;
using UnityEngine;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    [Collection("Plugin")]
    public class DungeonTests
    {
        private readonly PluginFixture f;
        public DungeonTests(PluginFixture fixture) { f = fixture; }

        [Fact]
        public void DungeonSize_IsClampedBeforeGeneration_AndASmallOneIsLeftAlone()
        {
            using var world = new World();
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.factorySizeMultiplier = 2f;
            world.Manager.currentLevel = level;
            world.Manager.mapSizeMultiplier = 1.5f;
            world.Manager.GenerateNewFloor();
            // Level factor 2 times map size 1.5 gives 3, which is above the cap. The generator
            // length becomes 1.35, and mapSizeMultiplier is rewritten to 1.35 / 2 = 0.675.
            Assert.Equal(1.35f, world.Manager.dungeonGenerator.LengthMultiplier, 3);
            Assert.Equal(0.675f, world.Manager.mapSizeMultiplier, 3);

            level.factorySizeMultiplier = 1f;
            world.Manager.mapSizeMultiplier = 1.2f;
            world.Manager.GenerateNewFloor();
            // Here 1 × 1.2 = 1.2 is under the cap and passes through unchanged.
            Assert.Equal(1.2f, world.Manager.dungeonGenerator.LengthMultiplier, 3);

            var generator = new DungeonGenerator { LengthMultiplier = 3f };
            // Generate on a bare generator is clamped too, from 3 to 1.35.
            generator.Generate();
            Assert.Equal(1.35f, generator.LengthMultiplier, 3);
        }

        [Fact]
        public void BoxColliderSanitizer_MakesNegativeSizesPositive_UnderTheLevelRoot()
        {
            using var world = new World();
            // Builds the Systems / LevelGeneration / LevelGenerationRoot chain that the sanitizer
            // searches. The tile is inactive, so the sanitizer must also reach inactive objects.
            Transform root = new GameObject("Systems").transform;
            var generation = new GameObject("LevelGeneration").transform;
            generation.SetParent(root);
            var levelRoot = new GameObject("LevelGenerationRoot").transform;
            levelRoot.SetParent(generation);
            var tile = new GameObject("Tile");
            tile.transform.SetParent(levelRoot);
            tile.SetActive(false);
            BoxCollider box = tile.AddComponent<BoxCollider>();
            box.size = new Vector3(-2f, 3f, -1f);
            BoxCollider outside = new GameObject("Elsewhere").AddComponent<BoxCollider>();
            outside.size = new Vector3(-1f, 1f, 1f);

            world.Manager.GeneratedFloorPostProcessing();

            Assert.Equal(new Vector3(2f, 3f, 1f), box.size);
            // A collider outside that chain keeps its negative size.
            Assert.Equal(new Vector3(-1f, 1f, 1f), outside.size);
        }

        [Fact]
        public void Finalizers_SwallowNullReferences_InTheMapCameraAndTheSpikeTrap()
        {
            using var world = new World();
            world.Manager.gameObject.AddComponent<ManualCameraRenderer>();
            new GameObject("Trap").AddComponent<SpikeRoofTrap>();
            // The log is cleared first, so only lines written during this one step are checked.
            f.ClearLog();
            EngineLoop.Step();
            Assert.DoesNotContain(f.Lines, l => l.Contains("NullReferenceException") || l.Contains("Object reference"));
        }
    }
}
