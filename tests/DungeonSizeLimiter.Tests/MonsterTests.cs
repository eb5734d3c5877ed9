/*
 * Exercises the plugin's monster rules through a fake game world. Each test builds a World, spawns
 * enemies or enemy types with small helpers, and advances the engine a frame with EngineLoop.Step
 * before asserting. The tests cover configured health and speed, death cleanup of looping audio
 * and agents, and no contact damage from dead monsters. They also cover the time-of-day gate on
 * outside spawns with its eclipse exception, the refused Earth Leviathan and Yule types, and
 * NavMeshAgent calls on disabled or off-mesh agents. Tests that change a Configuration value
 * restore it in a finally block.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    /// <summary>
    /// In xUnit, classes in the same collection share the collection fixture and never run in
    /// parallel, which keeps the mutations of static Configuration values from overlapping between
    /// test classes.
    /// </summary>
    [Collection("Plugin")]
    public class MonsterTests
    {
        private readonly PluginFixture f;
        public MonsterTests(PluginFixture fixture) { f = fixture; }

        /// <summary>
        /// Interior point: the gate test expects an enemy here to be left alone while one at (20,
        /// 0, 0) is removed before the gate hour.
        /// </summary>
        private static readonly Vector3 Inside = new Vector3(0, -250, 0);

        /// <summary>
        /// Spawns an enemy of type T with a fresh EnemyType carrying the given name and
        /// destroyOnDeath set, placed at pos.
        /// </summary>
        private static T Enemy<T>(string name, Vector3 pos) where T : EnemyAI
        {
            T enemy = World.Spawn<T>(name);
            enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemy.enemyType.enemyName = name;
            enemy.enemyType.destroyOnDeath = true;
            // Starts at zero HP, so any health seen after a step must have been assigned by the
            // plugin from its setting.
            enemy.enemyHP = 0;
            enemy.transform.position = pos;
            return enemy;
        }

        /// <summary>
        /// Adds a child AudioSource already playing a looping clip, so a test can check that the
        /// owner's death stops and mutes it.
        /// </summary>
        private static AudioSource Looping(Component owner, string child)
        {
            var go = new GameObject(child);
            go.transform.SetParent(owner.transform, false);
            var audio = go.AddComponent<AudioSource>();
            // AudioClip.Create arguments are length in samples, channel count, frequency and a
            // non-streamed flag; only a playable clip is needed here.
            audio.clip = AudioClip.Create(child, 10, 1, 44100, false);
            audio.loop = true;
            audio.Play();
            return audio;
        }

        [Fact]
        public void KillableMonsters_GetSettingHp_TakeHits_DieWithCleanup_AndHarmNobodyDead()
        {
            using var world = new World();
            world.Land();
            world.Local.transform.position = Inside;
            JesterAI jester = Enemy<JesterAI>("Jester", Inside + Vector3.forward * 5);
            jester.farAudio = Looping(jester, "Music");
            EnemyAI crawler = Enemy<EnemyAI>("Crawler", Inside + Vector3.right * 5);
            CentipedeAI flea = Enemy<CentipedeAI>("Snare flea", Inside - Vector3.right * 5);
            // One frame lets all three spawned enemies be processed before their health is read.
            EngineLoop.Step();

            Assert.Equal(Configuration.JesterHealth.Value, jester.enemyHP);
            Assert.True(jester.enemyType.canDie);
            jester.HitEnemy(1, world.Local, false, -1);
            Assert.Equal(Configuration.JesterHealth.Value - 1, jester.enemyHP);
            // Hitting for exactly the remaining HP brings it to zero, which must count as death.
            jester.HitEnemy(jester.enemyHP, world.Local, false, -1);
            Assert.True(jester.isEnemyDead);
            Assert.False(jester.farAudio.isPlaying);
            Assert.Equal(0f, jester.farAudio.volume);
            // Unity's overloaded != treats destroyed objects as null, so this shows the jester
            // survives its death even though destroyOnDeath was set true.
            Assert.True(jester != null);

            // An override that takes HP itself after base.HitEnemy is not hit a second time.
            int fleaHp = flea.enemyHP;
            flea.HitEnemy(1, world.Local, false, -1);
            Assert.Equal(fleaHp - 1, flea.enemyHP);

            // The jester is dead by now, so its contact must leave the player at full health,
            // while the living crawler takes 30, from 100 to 70.
            jester.OnCollideWithPlayer(world.Local.thisController);
            Assert.Equal(100, world.Local.health);
            crawler.OnCollideWithPlayer(world.Local.thisController);
            Assert.Equal(70, world.Local.health);
        }

        /// <summary>
        /// Empty EnemyAI subclass named RollingGiantAI, giving this test an enemy of that type.
        /// </summary>
        private class RollingGiantAI : EnemyAI { }

        [Fact]
        public void RollingGiant_GetsItsHealth_IsSpeedCapped_AndFallsSilentOnDeath()
        {
            using var world = new World();
            world.Land();
            var giant = Enemy<RollingGiantAI>("Rolling Giant", Inside);
            giant.agent = giant.gameObject.AddComponent<NavMeshAgent>();
            // Set before the step so the assert below can only pass if the speed is replaced by
            // RollingGiantSpeed.
            giant.agent.speed = 40f;
            AudioSource rolling = Looping(giant, "RollingSFX");
            EngineLoop.Step();

            Assert.Equal(Configuration.RollingGiantHealth.Value, giant.enemyHP);
            Assert.Equal(Configuration.RollingGiantSpeed.Value, giant.agent.speed);

            giant.HitEnemy(giant.enemyHP, world.Local, false, -1);
            Assert.True(giant.isEnemyDead);
            Assert.False(rolling.isPlaying);
            Assert.Equal(0f, rolling.volume);
            // Death also turns off the navigation agent, not just the sound.
            Assert.False(giant.agent.enabled);
        }

        /// <summary>
        /// Builds an EnemyType whose prefab holds a NetworkObject and an EnemyAI pointing back at
        /// the type, so SpawnEnemyGameObject has a networked object to create.
        /// </summary>
        private static EnemyType Type(string name, bool outside)
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = name;
            type.isOutsideEnemy = outside;
            var prefab = new GameObject(name + "Prefab");
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<EnemyAI>().enemyType = type;
            // The template stays inactive so its components get no Unity callbacks while it sits
            // in the scene.
            prefab.SetActive(false);
            type.enemyPrefab = prefab;
            return type;
        }

        /// <summary>
        /// True only when the returned NetworkObjectReference resolves to an object, that is, when
        /// the spawn was allowed.
        /// </summary>
        private static bool Spawned(World world, EnemyType type, Vector3 pos)
            => world.Manager.SpawnEnemyGameObject(pos, 0f, -1, type).TryGet(out NetworkObject _);

        private static bool SpawnedOutside(World world) => world.Manager.SpawnRandomOutsideEnemy(new[] { new GameObject("OutsideAINode") }, 0f);

        [Fact]
        public void OutsideEnemies_WaitForTheGateHour_UnlessEclipsed_AndInsideOnesAreLeftAlone()
        {
            using var world = new World();
            world.Land();
            world.Manager.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            EnemyType dog = Type("Eyeless dog", true);
            world.Manager.currentLevel.OutsideEnemies.Add(new SpawnableEnemyWithRarity(dog, 100));
            // At 0.1 of the day the gate hour has not come, so outside spawning is refused.
            world.Clock.normalizedTimeOfDay = 0.1f;

            Assert.False(SpawnedOutside(world));
            EnemyAI early = Enemy<EnemyAI>("Stray", new Vector3(20, 0, 0));
            EnemyAI inside = Enemy<EnemyAI>("Lurker", Inside);
            EngineLoop.Step();
            // After one step the outside enemy spawned early is gone, while the one at Inside
            // stays alive.
            Assert.True(early == null);
            Assert.True(inside != null && !inside.isEnemyDead);

            world.Manager.currentLevel.currentWeather = LevelWeatherType.Eclipsed;
            Assert.True(SpawnedOutside(world));
            // Weather is reset so the 0.6 check below depends on the hour alone.
            world.Manager.currentLevel.currentWeather = LevelWeatherType.None;

            world.Clock.normalizedTimeOfDay = 0.6f;
            Assert.True(SpawnedOutside(world));
            EnemyAI late = Enemy<EnemyAI>("Late", new Vector3(20, 0, 0));
            EngineLoop.Step();
            Assert.True(late != null && !late.isEnemyDead);
        }

        [Fact]
        public void EarthWorm_IsRefusedUnlessAllowed_AndYuleAlways()
        {
            using var world = new World();
            world.Land();
            // Past the gate hour outside spawns are allowed, so the worm is refused for its type
            // rather than the time.
            world.Clock.normalizedTimeOfDay = 0.6f;
            EnemyType worm = Type("Earth Leviathan SandWorm", true);
            EnemyType yule = Type("Yule", false);

            Assert.False(Spawned(world, worm, Vector3.zero));
            Assert.False(Spawned(world, yule, Inside));
            Configuration.DisableEarthTitanWorm.Value = false;
            try
            {
                Assert.True(Spawned(world, worm, Vector3.zero));
                Assert.False(Spawned(world, yule, Inside));
            }
            finally
            {
                // Restores the default the other tests expect, since Configuration values are
                // shared by the whole collection.
                Configuration.DisableEarthTitanWorm.Value = true;
            }
        }

        [Fact]
        public void NavMeshGuards_RefuseDisabledAndOffMeshAgents()
        {
            using var world = new World();
            var agent = new GameObject("Agent").AddComponent<NavMeshAgent>();
            var target = new Vector3(5, 0, 5);

            // A disabled agent must refuse SetDestination and leave its destination at zero.
            agent.enabled = false;
            Assert.False(agent.SetDestination(target));
            Assert.Equal(Vector3.zero, agent.destination);

            agent.enabled = true;
            // An enabled agent off the NavMesh must refuse path calculation too.
            agent.isOnNavMesh = false;
            Assert.False(agent.CalculatePath(target, new NavMeshPath()));

            agent.isOnNavMesh = true;
            Assert.True(agent.SetDestination(target));
            Assert.Equal(target, agent.destination);
        }
    }
}
