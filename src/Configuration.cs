/*
 * Declares each mod setting as a static ConfigEntry and binds it to a section and key of a BepInEx
 * ConfigFile in Init, so the rest of the mod reads current values through .Value. Init binds
 * entries in a fixed order. It derives the cached TrailColor from the hex string right after that
 * entry is bound, and makes BlockOutsideEnemiesBefore4PM share the entry of
 * BlockOutsideEnemiesBeforeAfternoon. It ends by passing the same file to BindGhostSystem. A
 * default is used only when its key is absent from the file; a value already stored there wins.
 */
using System;
using Unity.Netcode;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using DungeonSizeLimiter.Ship;

namespace DungeonSizeLimiter
{
    /// <summary>
    /// Holds every setting as a static ConfigEntry. All entries stay null until Init runs, so
    /// reading .Value before that throws a NullReferenceException. Plugin.Awake calls Init after
    /// the bundle and assembly patches are installed.
    /// </summary>
    public static partial class Configuration
    {
        /// <summary>
        /// Bound in the DungeonSize section with default 1.35. Plugin.Awake prints this value with
        /// two decimals in its startup banner, so the default shows as 1.35x.
        /// </summary>
        public static ConfigEntry<float> MaxDungeonSizeMultiplier { get; private set; }
        /// <summary>
        /// Partner of MaxDungeonSizeMultiplier in the same section, default 0.8. The two are
        /// separate keys, each read on its own.
        /// </summary>
        public static ConfigEntry<float> MinDungeonSizeMultiplier { get; private set; }
        /// <summary>
        /// First of three bool switches in the Optimization section, each defaulting to true.
        /// </summary>
        public static ConfigEntry<bool> SanitizeBoxColliders { get; private set; }

        // Console spam filter for harmless Unity native warnings
        public static ConfigEntry<bool> SuppressHarmlessConsoleSpam { get; private set; }

        // Optimization: caches AccessTools type lookups to reduce startup lag.
        public static ConfigEntry<bool> AccelerateStartupTypeCache { get; private set; }

        // Core settings for full modpack support
        public static ConfigEntry<bool> FixAllMoonsInTerminal { get; private set; }
        public static ConfigEntry<bool> RestoreNaturalMoonPrices { get; private set; }
        public static ConfigEntry<bool> EnableAllScrapOnAllMoons { get; private set; }
        public static ConfigEntry<bool> EnableAllMonstersOnAllMoons { get; private set; }
        public static ConfigEntry<bool> ShowAllShopItems { get; private set; }
        public static ConfigEntry<bool> MuteShipShutterVoiceLines { get; private set; }
        /// <summary>
        /// A percentage from 0 to 100, not a 0–1 fraction: the default 5.0 means a 5% chance.
        /// MoonEventTriggerChance uses a fraction instead.
        /// </summary>
        public static ConfigEntry<float> RandomInteriorChancePercentage { get; private set; }
        public static ConfigEntry<bool> KeepLockerItemsOnTeamWipe { get; private set; }
        public static ConfigEntry<bool> HealToFullInOrbit { get; private set; }
        public static ConfigEntry<bool> EnableWiderShipCompatibility { get; private set; }
        /// <summary>
        /// Last of the five Gameplay bools bound together in Init, each defaulting to true.
        /// </summary>
        public static ConfigEntry<bool> PersistentShipFurnitureLayout { get; private set; }

        // Facility Entrance Radar Trail settings
        public static ConfigEntry<bool> EnableEntranceRadar { get; private set; }
        /// <summary>
        /// Holds the raw string exactly as written in the file. TrailColor holds the parsed Color
        /// that Init derives from it.
        /// </summary>
        public static ConfigEntry<string> TrailColorHex { get; private set; }
        /// <summary>
        /// A plain Color rather than a ConfigEntry, so it is never written to the file. Its
        /// initializer is the same orange that Init falls back to, so it holds a usable color even
        /// before Init runs, unlike the ConfigEntry properties.
        /// </summary>
        public static Color TrailColor { get; private set; } = new Color(1f, 0.42f, 0f, 1f);
        /// <summary>
        /// Seconds, default 2.5. PulseSpeed, TrailWidth and HeightOffset are floats in the same
        /// EntranceRadar section with defaults 45, 0.24 and 0.25.
        /// </summary>
        public static ConfigEntry<float> PulseDuration { get; private set; }
        public static ConfigEntry<float> PulseSpeed { get; private set; }
        public static ConfigEntry<float> TrailWidth { get; private set; }
        public static ConfigEntry<float> HeightOffset { get; private set; }
        /// <summary>
        /// A free-form string, not an enum. The description names 'MainEntrance' and
        /// 'NearestEntrance', but the bind attaches no list of acceptable values, so any text the
        /// file holds is returned as-is.
        /// </summary>
        public static ConfigEntry<string> TargetMode { get; private set; }

        // Two-Handed Ladders & HL1 Auto-Ladder Controls
        public static ConfigEntry<bool> EnableTwoHandedLadders { get; private set; }
        public static ConfigEntry<bool> EnableAutoLadderClimb { get; private set; }
        /// <summary>
        /// Float, default 4.5, bound in the Ladders section with the two ladder bools.
        /// </summary>
        public static ConfigEntry<float> LadderBoostForce { get; private set; }

        // Unarmed Combat Controls (Spartan Kick & Punch)
        public static ConfigEntry<bool> EnableUnarmedCombat { get; private set; }
        /// <summary>
        /// Integer damage, default 1 for both punch and kick. KickKnockbackForce is a separate
        /// float, default 8.5.
        /// </summary>
        public static ConfigEntry<int> PunchDamage { get; private set; }
        public static ConfigEntry<int> KickDamage { get; private set; }
        public static ConfigEntry<float> KickKnockbackForce { get; private set; }
        public static ConfigEntry<bool> EnableEnemyRagdollKnockdown { get; private set; }

        // Daytime & Outside Enemy Spawn Controls
        public static ConfigEntry<bool> BlockOutsideEnemiesBeforeAfternoon { get; private set; }
        /// <summary>
        /// An hour on a 24-hour clock, default 15. The bind sets no range, so any int in the file
        /// is returned unchanged.
        /// </summary>
        public static ConfigEntry<int> EnemySpawnGateHour { get; private set; }
        // Alias of BlockOutsideEnemiesBeforeAfternoon
        public static ConfigEntry<bool> BlockOutsideEnemiesBefore4PM { get; private set; }

        // Ship Door & PowerTimer Controls
        public static ConfigEntry<bool> ShipDoorInfinitePower { get; private set; }

        // Ship NavMesh Carving & Enemy Barrier Controls
        public static ConfigEntry<bool> ShipBlocksEnemies { get; private set; }

        // Quicksand & Mud Trap Controls
        public static ConfigEntry<bool> RemoveQuicksand { get; private set; }

        // Rolling Giant Balance Controls
        public static ConfigEntry<bool> EnableRollingGiantBalance { get; private set; }
        /// <summary>
        /// Metres per second per its description, default 3.2. RollingGiantHealth is an int
        /// defaulting to 5.
        /// </summary>
        public static ConfigEntry<float> RollingGiantSpeed { get; private set; }
        public static ConfigEntry<int> RollingGiantHealth { get; private set; }

        // Killable Monsters Configuration
        public static ConfigEntry<bool> MakeAllMonstersKillable { get; private set; }
        /// <summary>
        /// Each named monster gets its own int key in the Monsters section, with defaults from 20
        /// (OldBirdHealth) and 15 (EarthLeviathanHealth) down to 3 (GhostGirlHealth,
        /// SporeLizardHealth).
        /// </summary>
        public static ConfigEntry<int> JesterHealth { get; private set; }
        public static ConfigEntry<int> CoilHeadHealth { get; private set; }
        public static ConfigEntry<int> ForestGiantHealth { get; private set; }
        public static ConfigEntry<int> BarberHealth { get; private set; }
        public static ConfigEntry<int> OldBirdHealth { get; private set; }
        public static ConfigEntry<int> EarthLeviathanHealth { get; private set; }
        public static ConfigEntry<int> SlimeHealth { get; private set; }
        public static ConfigEntry<int> GhostGirlHealth { get; private set; }
        public static ConfigEntry<int> SporeLizardHealth { get; private set; }
        /// <summary>
        /// Default 4. Per its description, this is the baseline for monsters not covered by the
        /// named entries above.
        /// </summary>
        public static ConfigEntry<int> DefaultUnknownMonsterHealth { get; private set; }

        // Giant Earth Worm Disable
        public static ConfigEntry<bool> DisableEarthTitanWorm { get; private set; }

        // 4 -> 6 Inventory Slot Expansion
        public static ConfigEntry<bool> SixInventorySlots { get; private set; }

        // CPR & Revival Configuration
        public static ConfigEntry<float> CPRHoldDuration { get; private set; }
        /// <summary>
        /// Bool in the Revive section, default true. CPRHoldDuration beside it is a float in
        /// seconds, default 3.0.
        /// </summary>
        public static ConfigEntry<bool> AllowReviveConsumedPlayers { get; private set; }

        // Dynamic Quota Deadline Days
        public static ConfigEntry<bool> EnableDynamicQuotaDays { get; private set; }
        /// <summary>
        /// Both quota-day entries are ints with defaults 3 and 7. Neither carries an
        /// acceptable-value range, so Value returns whatever int the file holds.
        /// </summary>
        public static ConfigEntry<int> MinQuotaDays { get; private set; }
        public static ConfigEntry<int> MaxQuotaDays { get; private set; }

        // Team-Wipe Ship Scrap Protection
        public static ConfigEntry<bool> PreserveShipScrapOnSquadWipe { get; private set; }

        // Dynamic Moon Events Configs
        public static ConfigEntry<bool> EnableDynamicMoonEvents { get; private set; }
        /// <summary>
        /// A fraction from 0.0 to 1.0: the default 0.65 means 65%. RandomInteriorChancePercentage,
        /// by contrast, counts in percent.
        /// </summary>
        public static ConfigEntry<float> MoonEventTriggerChance { get; private set; }

        /// <summary>
        /// Each Bind call creates its key with the given default and description, or returns the
        /// value already stored in the file. Every property is reassigned here, so a second call
        /// replaces all entries with ones from the new file. Plugin.Awake relies on this when it
        /// falls back to the default config.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Section and key together identify the entry. Renaming either makes BepInEx treat it
            // as a new key with its default, so a user's existing setting under the old name is no
            // longer read.
            MaxDungeonSizeMultiplier = cfg.Bind(
                "DungeonSize",
                "MaxDungeonSizeMultiplier",
                1.35f,
                "Maximum allowed dungeon size multiplier across ALL moons and interiors.");

            // Default 0.8 sits below the 1.35 default maximum; nothing in this bind ties the two
            // keys together.
            MinDungeonSizeMultiplier = cfg.Bind(
                "DungeonSize",
                "MinDungeonSizeMultiplier",
                0.8f,
                "Minimum allowed dungeon size multiplier.");

            SanitizeBoxColliders = cfg.Bind(
                "Optimization",
                "SanitizeBoxColliders",
                true,
                "Automatically fixes negative-scaled BoxColliders in custom dungeon prefabs to prevent Unity collision warnings.");

            SuppressHarmlessConsoleSpam = cfg.Bind(
                "Optimization",
                "SuppressHarmlessConsoleSpam",
                true,
                "Silences harmless Unity asset warnings while keeping genuine errors visible.");

            // Same Optimization section and bool/true pattern as the two switches above.
            AccelerateStartupTypeCache = cfg.Bind(
                "Optimization",
                "AccelerateStartupTypeCache",
                true,
                "Caches Harmony AccessTools.GetTypesFromAssembly results in memory so 110+ mods do not lag startup.");

            // --- Core Modpack Support Configs ---
            FixAllMoonsInTerminal = cfg.Bind(
                "ModpackFixes",
                "FixAllMoonsInTerminal",
                true,
                "Fixes DawnLib inverted options on LethalLevelLoader moons and CrackedTerminal scrollbar/mousewheel.");

            // Every bool bound in the ModpackFixes section defaults to true; only
            // RandomInteriorChancePercentage in that section is a float.
            RestoreNaturalMoonPrices = cfg.Bind(
                "ModpackFixes",
                "RestoreNaturalMoonPrices",
                true,
                "Neutralizes FreeMoons overrides and restores natural moon routing prices.");

            EnableAllScrapOnAllMoons = cfg.Bind(
                "ModpackFixes",
                "EnableAllScrapOnAllMoons",
                true,
                "Repairs custom scrap items with null ItemGroup entries and ensures all floor scrap can spawn.");

            EnableAllMonstersOnAllMoons = cfg.Bind(
                "ModpackFixes",
                "EnableAllMonstersOnAllMoons",
                true,
                "Ensures all valid Inside, Outside, and Daytime monsters can spawn across all moons.");

            ShowAllShopItems = cfg.Bind(
                "ModpackFixes",
                "ShowAllShopItems",
                true,
                "Makes the terminal store stock all ship decor, furniture, and suits at once instead of rotating a random 4-5 items each day.");

            // Only this entry is bound through a ConfigDescription with an AcceptableValueRange.
            // BepInEx clamps any value outside 0.0–100.0 into range, so 150 in the file reads back
            // as 100 and -3 as 0.
            RandomInteriorChancePercentage = cfg.Bind(
                "ModpackFixes",
                "RandomInteriorChancePercentage",
                5.0f, // 5% default random interior chance
                new ConfigDescription(
                    "Percentage chance (0.0% to 100.0%) for a moon's interior to be randomized by RandomInteriors. " +
                    "Set to 5.0 for a 5% chance of a random interior (95% chance to preserve the moon's lore-accurate native interior). " +
                    "Set to 0 to disable random interiors completely (100% lore). Set to 100 for purely random interiors.",
                    new AcceptableValueRange<float>(0.0f, 100.0f)));

            // The next five entries share the Gameplay section, and all are bools defaulting to
            // true.
            MuteShipShutterVoiceLines = cfg.Bind(
                "Gameplay",
                "MuteShipShutterVoiceLines",
                true,
                "Silences the ShipWindows VOX announcement voice lines ('opening/closing ship's shutters').");

            KeepLockerItemsOnTeamWipe = cfg.Bind(
                "Gameplay",
                "KeepLockerItemsOnTeamWipe",
                true,
                "Preserves scrap stored inside the ship's Storage Locker when all players die on a moon.");

            HealToFullInOrbit = cfg.Bind(
                "Gameplay",
                "HealToFullInOrbit",
                true,
                "Restores all surviving players to 100 HP upon returning to orbit.");

            EnableWiderShipCompatibility = cfg.Bind(
                "Gameplay",
                "EnableWiderShipCompatibility",
                true,
                "Fixes WiderShipMod + 2StoryShip + ShipWindows compatibility & terminal unfreeze.");

            PersistentShipFurnitureLayout = cfg.Bind(
                "Gameplay",
                "PersistentShipFurnitureLayout",
                true,
                "Persistently saves and restores the host's ship furniture and decoration layout across game resets, quota failures, and new save files.");

            // --- Facility Entrance Radar Trail Configs ---
            EnableEntranceRadar = cfg.Bind(
                "EntranceRadar",
                "EnableEntranceRadar",
                true,
                "Enables RMB scanner facility radar trail, camera-facing floating billboard icon, and bottom-right visor distance HUD.");

            // The default "#FF6A00" is the hex form of the fallback color below: 0x6A is 106, and
            // 106/255 ≈ 0.42.
            TrailColorHex = cfg.Bind(
                "EntranceRadar",
                "TrailColorHex",
                "#FF6A00",
                "Hex color code for the orange pulse trail.");

            PulseDuration = cfg.Bind(
                "EntranceRadar",
                "PulseDuration",
                2.5f,
                "Duration of the pulse animation in seconds.");

            PulseSpeed = cfg.Bind(
                "EntranceRadar",
                "PulseSpeed",
                45f,
                "Speed at which the pulse wave travels along the path.");

            TrailWidth = cfg.Bind(
                "EntranceRadar",
                "TrailWidth",
                0.24f,
                "Width of the trail in meters.");

            HeightOffset = cfg.Bind(
                "EntranceRadar",
                "HeightOffset",
                0.25f,
                "Vertical offset in meters above terrain.");

            // Default "MainEntrance", one of the two mode names its description lists.
            TargetMode = cfg.Bind(
                "EntranceRadar",
                "TargetMode",
                "MainEntrance",
                "Entrance target mode: 'MainEntrance' or 'NearestEntrance'.");

            // Runs right after TrailColorHex is bound, so it uses the value now in the file. A
            // valid string such as "#FF6A00" parses to roughly (1, 0.416, 0, 1). TrailColor is
            // assigned only in Init, so it reflects the file value at that moment.
            if (ColorUtility.TryParseHtmlString(TrailColorHex.Value, out Color parsedColor))
            {
                TrailColor = parsedColor;
            }
            else
            {
                // Any string that fails to parse, such as "#GG0000", leaves TrailColor at this
                // orange instead of keeping a previous value.
                TrailColor = new Color(1f, 0.42f, 0f, 1f);
            }

            // --- Two-Handed Ladder & HL1 Auto-Climb Configs ---
            EnableTwoHandedLadders = cfg.Bind(
                "Ladders",
                "EnableTwoHandedLadders",
                true,
                "Enables climbing all ladders while carrying two-handed scrap.");

            EnableAutoLadderClimb = cfg.Bind(
                "Ladders",
                "EnableAutoLadderClimb",
                true,
                "Enables Half-Life 1 style ladder climbing: walking into a ladder climbs automatically.");

            // Float, default 4.5.
            LadderBoostForce = cfg.Bind(
                "Ladders",
                "LadderBoostForce",
                4.5f,
                "Horizontal push force when jumping off a ladder with Space.");

            // --- Unarmed Combat Spartan Kick Configs ---
            EnableUnarmedCombat = cfg.Bind(
                "UnarmedCombat",
                "EnableUnarmedCombat",
                true,
                "Enables Spartan Kick: Press Middle Mouse Button (MMB) to kick. Stuns enemies, deals damage, and knocks them back. Locked doors can be kicked open with 1 attempt per player.");

            // The two damage entries are ints in the UnarmedCombat section, both defaulting to 1.
            PunchDamage = cfg.Bind(
                "UnarmedCombat",
                "PunchDamage",
                1,
                "Damage dealt by punches (vanilla shovel deals 1 damage per hit).");

            KickDamage = cfg.Bind(
                "UnarmedCombat",
                "KickDamage",
                1,
                "Damage dealt by the Brutal Half-Life kick (vanilla shovel deals 1 damage per hit).");

            KickKnockbackForce = cfg.Bind(
                "UnarmedCombat",
                "KickKnockbackForce",
                8.5f,
                "Physics impulse force applied to enemies, objects, and doors when kicked.");

            EnableEnemyRagdollKnockdown = cfg.Bind(
                "UnarmedCombat",
                "EnableEnemyRagdollKnockdown",
                true,
                "Enables dynamic physics ragdoll tumbling, knockdown stun states, and corpse collapse for all kicked or killed enemies.");

            // --- Daytime & Outside Enemy Spawn Configs ---
            BlockOutsideEnemiesBeforeAfternoon = cfg.Bind(
                "Spawns",
                "BlockOutsideEnemiesBeforeAfternoon",
                true,
                "Prevents all OUTSIDE and DAYTIME monsters from spawning outside the facility until the afternoon (1:00 PM - 3:00 PM). Inside facility enemies spawn normally.");

            EnemySpawnGateHour = cfg.Bind(
                "Spawns",
                "EnemySpawnGateHour",
                15, // 15 = 3:00 PM
                "Hour of the day (24-hour clock, 13 = 1:00 PM, 14 = 2:00 PM, 15 = 3:00 PM, 16 = 4:00 PM) before which no OUTSIDE enemies can spawn. Default is 15 (3:00 PM).");

            // Assigns the same ConfigEntry object, not a copy. Both properties read and write one
            // value stored under the single key BlockOutsideEnemiesBeforeAfternoon, and no
            // separate key is written. This must stay after that Bind, or the alias would be null.
            BlockOutsideEnemiesBefore4PM = BlockOutsideEnemiesBeforeAfternoon;

            // Uses the Monsters section, which is bound again further down for
            // MakeAllMonstersKillable and the health entries.
            DisableEarthTitanWorm = cfg.Bind(
                "Monsters",
                "DisableEarthTitanWorm",
                true,
                "Completely disables the giant SandWorm (Earth Titan) from spawning on any moon.");

            // --- 4 -> 6 Inventory Slots ---
            SixInventorySlots = cfg.Bind(
                "Inventory",
                "SixInventorySlots",
                true,
                "Expands player inventory capacity from 4 slots to 6 slots with full hotbar UI integration.");

            // --- Ship Door & PowerTimer Configs ---
            ShipDoorInfinitePower = cfg.Bind(
                "Ship",
                "ShipDoorInfinitePower",
                true,
                "Removes the ship door power timer and overheating so the door can be opened or closed at any time.");

            // Second Ship-section bool, default true.
            ShipBlocksEnemies = cfg.Bind(
                "Ship",
                "ShipBlocksEnemies",
                true,
                "Adds solid NavMesh carving to all ship furniture so enemies cannot pass through, and prevents enemies from attacking into the closed ship.");

            // --- Quicksand & Mud Trap Configs ---
            RemoveQuicksand = cfg.Bind(
                "Hazards",
                "RemoveQuicksand",
                true,
                "Completely removes quicksand and mud traps from generating across all vanilla and custom moons (including rainy weather pools, map prefabs, and Tartarus quicksand).");

            // --- Rolling Giant Balance Controls ---
            EnableRollingGiantBalance = cfg.Bind(
                "RollingGiant",
                "EnableRollingGiantBalance",
                true,
                "Makes the Rolling Giant killable (with shovels, shotguns, knives, unarmed combat) and limits its speed so players can outplay and slay it.");

            // The default 3.2 is about 53% of the 6.0 quoted as vanilla in its description (3.2 /
            // 6.0 ≈ 0.53).
            RollingGiantSpeed = cfg.Bind(
                "RollingGiant",
                "RollingGiantSpeed",
                3.2f,
                "Maximum movement speed of the Rolling Giant in m/s (vanilla default is 6.0 m/s; 3.2 m/s gives players a fair, tense chance to react).");

            RollingGiantHealth = cfg.Bind(
                "RollingGiant",
                "RollingGiantHealth",
                5,
                "Total hit points of the Rolling Giant (vanilla shovel does 1 damage, shotgun deals 5-10 damage, fists deal 1 damage).");

            // --- Killable Monsters Configs ---
            MakeAllMonstersKillable = cfg.Bind(
                "Monsters",
                "MakeAllMonstersKillable",
                true,
                "Makes all monsters (vanilla and modded) killable by player weapons (shovels, shotguns, knives, kicks). Allows hits on formerly invincible enemies, manages baseline HP, and cleanly stops their audio/attacks when defeated.");

            // Int health, default 6. Its description puts a vanilla shovel swing at 1 damage,
            // which would make six swings.
            JesterHealth = cfg.Bind(
                "Monsters",
                "JesterHealth",
                6,
                "Health of the Jester (vanilla shovel deals 1 damage per swing).");

            CoilHeadHealth = cfg.Bind(
                "Monsters",
                "CoilHeadHealth",
                5,
                "Health of the Coil-Head (SpringMan).");

            ForestGiantHealth = cfg.Bind(
                "Monsters",
                "ForestGiantHealth",
                12,
                "Health of the Forest Keeper (Giant).");

            BarberHealth = cfg.Bind(
                "Monsters",
                "BarberHealth",
                4,
                "Health of the Clay Surgeon (Barber).");

            OldBirdHealth = cfg.Bind(
                "Monsters",
                "OldBirdHealth",
                20,
                "Health of the Old Bird (RadMech).");

            EarthLeviathanHealth = cfg.Bind(
                "Monsters",
                "EarthLeviathanHealth",
                15,
                "Health of the Earth Leviathan (SandWorm).");

            SlimeHealth = cfg.Bind(
                "Monsters",
                "SlimeHealth",
                4,
                "Health of the Hygrodere (Blob/Slime).");

            GhostGirlHealth = cfg.Bind(
                "Monsters",
                "GhostGirlHealth",
                3,
                "Health of the Ghost Girl (DressGirl).");

            SporeLizardHealth = cfg.Bind(
                "Monsters",
                "SporeLizardHealth",
                3,
                "Health of the Spore Lizard (Puffer).");

            // Default 4. Its description limits it to monsters whose HP is 0 or unassigned.
            DefaultUnknownMonsterHealth = cfg.Bind(
                "Monsters",
                "DefaultUnknownMonsterHealth",
                4,
                "Baseline health assigned to any modded or unlisted monster that otherwise has 0 or unassigned HP.");

            // --- CPR & Revival Configs ---
            CPRHoldDuration = cfg.Bind(
                "Revive",
                "CPRHoldDuration",
                3.0f,
                "Duration in seconds required to hold [E] to revive a dead or consumed teammate with CPR.");

            AllowReviveConsumedPlayers = cfg.Bind(
                "Revive",
                "AllowReviveConsumedPlayers",
                true,
                "Allows reviving teammates whose corpses were consumed, eaten by monsters, decapitated, or deactivated.");

            // --- Dynamic Quota Deadline Days ---
            EnableDynamicQuotaDays = cfg.Bind(
                "Gameplay",
                "EnableDynamicQuotaDays",
                true,
                "Dynamically randomizes profit quota deadline days (between MinQuotaDays and MaxQuotaDays) seamlessly across network clients.");

            // Also in the Gameplay section, though bound later. When BepInEx saves the file it
            // groups entries by section name, not by the order they were bound.
            MinQuotaDays = cfg.Bind(
                "Gameplay",
                "MinQuotaDays",
                3,
                "Minimum number of days for the profit quota deadline (clamped between 1 and 30).");

            // Default 7, an independent key from MinQuotaDays.
            MaxQuotaDays = cfg.Bind(
                "Gameplay",
                "MaxQuotaDays",
                7,
                "Maximum number of days for the profit quota deadline (clamped between MinQuotaDays and 30).");

            // --- Team-Wipe Ship Scrap Protection ---
            PreserveShipScrapOnSquadWipe = cfg.Bind(
                "Gameplay",
                "PreserveShipScrapOnSquadWipe",
                true,
                "If the whole squad dies on a moon, all scrap safely stored inside the ship room is preserved and will NOT despawn. Loot is only lost if the entire company run fails (fired into space).");

            // --- Dynamic Moon Events Configs ---
            EnableDynamicMoonEvents = cfg.Bind(
                "MoonEvents",
                "EnableDynamicMoonEvents",
                true,
                "Enables dynamic, networked moon events and anomalies across all moons.");

            // Float default 0.65, read as a fraction per the comparison at MoonEventTriggerChance.
            MoonEventTriggerChance = cfg.Bind(
                "MoonEvents",
                "MoonEventTriggerChance",
                0.65f, // 65% chance of an event on moon landing
                "Chance (0.0 to 1.0) for a dynamic moon event to occur upon landing.");

            // Called last, after every entry above is bound, and given the same ConfigFile.
            BindGhostSystem(cfg);
        }
    }
}
