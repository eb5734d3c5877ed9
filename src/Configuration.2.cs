using BepInEx.Configuration;
using UnityEngine;

namespace DungeonSizeLimiter
{
    /// <summary>
    /// Static holder for every setting. Each property stays null until Init binds it, so reading
    /// any of them before Plugin.Awake runs Init throws.
    /// </summary>
    public static class Configuration
    {
        public static ConfigEntry<float> MaxDungeonSizeMultiplier { get; private set; } = null!;
        public static ConfigEntry<float> MinDungeonSizeMultiplier { get; private set; } = null!;
        public static ConfigEntry<bool> SanitizeBoxColliders { get; private set; } = null!;
        public static ConfigEntry<bool> SuppressHarmlessConsoleSpam { get; private set; } = null!;
        public static ConfigEntry<bool> AccelerateStartupTypeCache { get; private set; } = null!;
        public static ConfigEntry<bool> FixAllMoonsInTerminal { get; private set; } = null!;
        public static ConfigEntry<bool> RestoreNaturalMoonPrices { get; private set; } = null!;
        public static ConfigEntry<bool> EnableAllScrapOnAllMoons { get; private set; } = null!;
        public static ConfigEntry<bool> EnableAllMonstersOnAllMoons { get; private set; } = null!;
        public static ConfigEntry<bool> ShowAllShopItems { get; private set; } = null!;
        public static ConfigEntry<bool> MuteShipShutterVoiceLines { get; private set; } = null!;
        public static ConfigEntry<float> RandomInteriorChancePercentage { get; private set; } = null!;
        public static ConfigEntry<bool> KeepLockerItemsOnTeamWipe { get; private set; } = null!;
        public static ConfigEntry<bool> HealToFullInOrbit { get; private set; } = null!;
        public static ConfigEntry<bool> EnableWiderShipCompatibility { get; private set; } = null!;
        public static ConfigEntry<bool> PersistentShipFurnitureLayout { get; private set; } = null!;

        // Radar
        public static ConfigEntry<bool> EnableEntranceRadar { get; private set; } = null!;
        public static ConfigEntry<string> TrailColorHex { get; private set; } = null!;
        public static ConfigEntry<float> PulseDuration { get; private set; } = null!;
        public static ConfigEntry<float> PulseSpeed { get; private set; } = null!;
        public static ConfigEntry<float> TrailWidth { get; private set; } = null!;
        public static ConfigEntry<float> HeightOffset { get; private set; } = null!;
        public static ConfigEntry<string> TargetMode { get; private set; } = null!;
        /// <summary>
        /// Fallback trail colour, used until Init runs and whenever TrailColorHex cannot be parsed.
        /// Init writes it once, so editing the hex while the game runs has no effect until the next
        /// load.
        /// </summary>
        public static Color TrailColor { get; private set; } = new Color(1f, 0.42f, 0f, 1f);

        // Ladder
        public static ConfigEntry<bool> EnableTwoHandedLadders { get; private set; } = null!;
        public static ConfigEntry<bool> EnableAutoLadderClimb { get; private set; } = null!;
        public static ConfigEntry<float> LadderBoostForce { get; private set; } = null!;

        // Unarmed Combat
        public static ConfigEntry<bool> EnableUnarmedCombat { get; private set; } = null!;
        public static ConfigEntry<int> PunchDamage { get; private set; } = null!;
        public static ConfigEntry<int> KickDamage { get; private set; } = null!;
        public static ConfigEntry<float> KickKnockbackForce { get; private set; } = null!;

        // Spawns / Daytime Suppression
        public static ConfigEntry<bool> BlockOutsideEnemiesBefore4PM { get; private set; } = null!;

        // Ship Door & Furniture
        public static ConfigEntry<bool> ShipDoorInfinitePower { get; private set; } = null!;
        public static ConfigEntry<bool> ShipBlocksEnemies { get; private set; } = null!;

        // Hazards
        public static ConfigEntry<bool> RemoveQuicksand { get; private set; } = null!;

        // Rolling Giant
        public static ConfigEntry<bool> EnableRollingGiantBalance { get; private set; } = null!;
        public static ConfigEntry<float> RollingGiantSpeed { get; private set; } = null!;
        public static ConfigEntry<int> RollingGiantHealth { get; private set; } = null!;

        // Universal Monster Kill & Baseline Health Defaults
        public static ConfigEntry<bool> MakeAllMonstersKillable { get; private set; } = null!;
        public static ConfigEntry<int> JesterHealth { get; private set; } = null!;
        public static ConfigEntry<int> CoilHeadHealth { get; private set; } = null!;
        public static ConfigEntry<int> ForestGiantHealth { get; private set; } = null!;
        public static ConfigEntry<int> BarberHealth { get; private set; } = null!;
        public static ConfigEntry<int> OldBirdHealth { get; private set; } = null!;
        public static ConfigEntry<int> EarthLeviathanHealth { get; private set; } = null!;
        public static ConfigEntry<int> SlimeHealth { get; private set; } = null!;
        public static ConfigEntry<int> GhostGirlHealth { get; private set; } = null!;
        public static ConfigEntry<int> SporeLizardHealth { get; private set; } = null!;
        public static ConfigEntry<int> DefaultUnknownMonsterHealth { get; private set; } = null!;

        // PEAK Ghost System
        public static ConfigEntry<bool> EnablePeakGhostSystem { get; private set; } = null!;
        public static ConfigEntry<float> GhostFlySpeed { get; private set; } = null!;
        public static ConfigEntry<float> GhostBoostMultiplier { get; private set; } = null!;
        public static ConfigEntry<bool> EnableGhostProximityVoice { get; private set; } = null!;
        public static ConfigEntry<float> GhostVoiceVolume { get; private set; } = null!;
        public static ConfigEntry<bool> ShowGhostHudIcons { get; private set; } = null!;

        public static ConfigEntry<bool> DisableEarthTitanWorm { get; private set; } = null!;
        public static ConfigEntry<bool> SixInventorySlots { get; private set; } = null!;

        /// <summary>
        /// Binds every entry in the settings file, creating it with its default the first time.
        /// Must run before any patch or module reads a value, since all the properties start null.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Default 1.35 means an interior may be at most 35% larger than its base size.
            MaxDungeonSizeMultiplier = cfg.Bind(
                "DungeonSize",
                "MaxDungeonSizeMultiplier",
                1.35f,
                "Maximum allowed dungeon size multiplier across ALL moons and interiors.");

            // Default 0.80 means an interior is never shrunk below 80% of its base size. Nothing
            // here checks that the minimum stays below the maximum.
            MinDungeonSizeMultiplier = cfg.Bind(
                "DungeonSize",
                "MinDungeonSizeMultiplier",
                0.80f,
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

            AccelerateStartupTypeCache = cfg.Bind(
                "Optimization",
                "AccelerateStartupTypeCache",
                true,
                "Caches Harmony AccessTools.GetTypesFromAssembly results in memory so 110+ mods do not lag startup.");

            FixAllMoonsInTerminal = cfg.Bind(
                "ModpackFixes",
                "FixAllMoonsInTerminal",
                true,
                "Fixes DawnLib inverted options on LethalLevelLoader moons and CrackedTerminal scrollbar/mousewheel.");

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

            // The only entry given a range, so BepInEx clamps the value into 0 to 100. A value of
            // 5 means about 1 moon load in 20 gets a random interior.
            RandomInteriorChancePercentage = cfg.Bind(
                "ModpackFixes",
                "RandomInteriorChancePercentage",
                5.0f,
                new ConfigDescription(
                    "Percentage chance (0.0% to 100.0%) for a moon's interior to be randomized by RandomInteriors. " +
                    "Set to 5.0 for a 5% chance of a random interior (95% chance to preserve the moon's lore-accurate native interior). " +
                    "Set to 0 to disable random interiors completely (100% lore). Set to 100 for purely random interiors.",
                    new AcceptableValueRange<float>(0.0f, 100.0f)));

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

            // Radar
            EnableEntranceRadar = cfg.Bind(
                "EntranceRadar",
                "EnableEntranceRadar",
                true,
                "Enables RMB scanner facility radar trail, camera-facing floating billboard icon, and bottom-right visor distance HUD.");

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
                45.0f,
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

            // Plain string with no range, so any value other than the two listed names is passed
            // unchanged to whatever reads it.
            TargetMode = cfg.Bind(
                "EntranceRadar",
                "TargetMode",
                "MainEntrance",
                "Entrance target mode: 'MainEntrance' or 'NearestEntrance'.");

            // The hex is parsed once at bind time. An invalid string such as "orange" keeps the
            // same fallback colour as the field's initial value, so a typo never leaves the trail
            // without a colour.
            if (ColorUtility.TryParseHtmlString(TrailColorHex.Value, out Color parsed))
            {
                TrailColor = parsed;
            }
            else
            {
                // Same value as the field's initial value, #FF6A00 as floats: 0x6A / 255 is about
                // 0.42.
                TrailColor = new Color(1f, 0.42f, 0f, 1f);
            }

            // Ladder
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

            LadderBoostForce = cfg.Bind(
                "Ladders",
                "LadderBoostForce",
                4.5f,
                "Horizontal push force when jumping off a ladder with Space.");

            // Unarmed Combat
            EnableUnarmedCombat = cfg.Bind(
                "UnarmedCombat",
                "EnableUnarmedCombat",
                true,
                "Enables Spartan Kick: Press Middle Mouse Button (MMB) to kick. Stuns enemies, deals damage, and knocks them back. Locked doors can be kicked open with 1 attempt per player.");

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

            // Spawns
            BlockOutsideEnemiesBefore4PM = cfg.Bind(
                "Spawns",
                "BlockOutsideEnemiesBefore4PM",
                true,
                "Prevents all monsters from spawning outside the facility during daytime unless it is 4:00 PM or later (or weather is Eclipsed).");

            // Monsters
            DisableEarthTitanWorm = cfg.Bind(
                "Monsters",
                "DisableEarthTitanWorm",
                true,
                "Completely disables the giant SandWorm (Earth Titan) from spawning on any moon.");

            // Player Inventory
            SixInventorySlots = cfg.Bind(
                "Inventory",
                "SixInventorySlots",
                true,
                "Expands player inventory capacity from 4 slots to 6 slots with full hotbar UI integration.");

            ShipDoorInfinitePower = cfg.Bind(
                "Ship",
                "ShipDoorInfinitePower",
                true,
                "Removes the ship door power timer and overheating so the door can be opened or closed at any time.");

            ShipBlocksEnemies = cfg.Bind(
                "Ship",
                "ShipBlocksEnemies",
                true,
                "Adds solid NavMesh carving to all ship furniture so enemies cannot pass through, and prevents enemies from attacking into the closed ship.");

            // Hazards
            RemoveQuicksand = cfg.Bind(
                "Hazards",
                "RemoveQuicksand",
                true,
                "Completely removes quicksand and mud traps from generating across all vanilla and custom moons (including rainy weather pools, map prefabs, and Tartarus quicksand).");

            // Rolling Giant
            EnableRollingGiantBalance = cfg.Bind(
                "RollingGiant",
                "EnableRollingGiantBalance",
                true,
                "Makes the Rolling Giant killable (with shovels, shotguns, knives, unarmed combat) and limits its speed so players can outplay and slay it.");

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

            MakeAllMonstersKillable = cfg.Bind(
                "Monsters",
                "MakeAllMonstersKillable",
                true,
                "Makes all monsters (vanilla and modded) killable by player weapons (shovels, shotguns, knives, kicks). Allows hits on formerly invincible enemies, manages baseline HP, and cleanly stops their audio/attacks when defeated.");

            JesterHealth = cfg.Bind("Monsters", "JesterHealth", 6, "Health of the Jester (vanilla shovel deals 1 damage per swing).");
            CoilHeadHealth = cfg.Bind("Monsters", "CoilHeadHealth", 5, "Health of the Coil-Head (SpringMan).");
            ForestGiantHealth = cfg.Bind("Monsters", "ForestGiantHealth", 12, "Health of the Forest Keeper (Giant).");
            BarberHealth = cfg.Bind("Monsters", "BarberHealth", 4, "Health of the Clay Surgeon (Barber).");
            OldBirdHealth = cfg.Bind("Monsters", "OldBirdHealth", 20, "Health of the Old Bird (RadMech).");
            EarthLeviathanHealth = cfg.Bind("Monsters", "EarthLeviathanHealth", 15, "Health of the Earth Leviathan (SandWorm).");
            SlimeHealth = cfg.Bind("Monsters", "SlimeHealth", 4, "Health of the Hygrodere (Blob/Slime).");
            GhostGirlHealth = cfg.Bind("Monsters", "GhostGirlHealth", 3, "Health of the Ghost Girl (DressGirl).");
            SporeLizardHealth = cfg.Bind("Monsters", "SporeLizardHealth", 3, "Health of the Spore Lizard (Puffer).");
            // Only the named monsters above have their own entry; every other enemy with no usable
            // health falls back to this value.
            DefaultUnknownMonsterHealth = cfg.Bind("Monsters", "DefaultUnknownMonsterHealth", 4, "Baseline health assigned to any modded or unlisted monster that otherwise has 0 or unassigned HP.");

            // PEAK Ghost System
            EnablePeakGhostSystem = cfg.Bind(
                "GhostSystem",
                "EnablePeakGhostSystem",
                true,
                "Enable PEAK-style ghost system: dead players float freely as spectral ghosts, show icons/nametags through walls, and retain 3D proximity voice.");

            GhostFlySpeed = cfg.Bind(
                "GhostSystem",
                "GhostFlySpeed",
                9.0f,
                "Movement speed of dead players in ghost free-fly mode (m/s).");

            GhostBoostMultiplier = cfg.Bind(
                "GhostSystem",
                "GhostBoostMultiplier",
                2.0f,
                "Sprint multiplier when holding Shift while flying as a ghost.");

            EnableGhostProximityVoice = cfg.Bind(
                "GhostSystem",
                "EnableGhostProximityVoice",
                true,
                "Allow living players to hear dead ghosts speaking in 3D proximity space near their floating ghost.");

            GhostVoiceVolume = cfg.Bind(
                "GhostSystem",
                "GhostVoiceVolume",
                0.9f,
                "Volume of dead player ghost voices when heard by living players (0.0 to 1.0).");

            ShowGhostHudIcons = cfg.Bind(
                "GhostSystem",
                "ShowGhostHudIcons",
                true,
                "Display cute ghost billboard badges (icon + username + distance) through walls for dead teammates.");
        }
    }
}
