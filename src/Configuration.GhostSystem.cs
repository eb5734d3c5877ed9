/*
 * Declares six ghost-system config entries and binds them under the GhostSystem section. Each
 * property stays null until BindGhostSystem runs, so reading one before binding gives null.
 */
using BepInEx.Configuration;

namespace DungeonSizeLimiter
{
    /// <summary>
    /// The ghost settings. Init binds them through BindGhostSystem, like every other entry.
    /// </summary>
    public static partial class Configuration
    {
        // PEAK Ghost System
        public static ConfigEntry<bool> EnablePeakGhostSystem { get; private set; } = null!;
        /// <summary>
        /// In metres per second, with a default of 9.
        /// </summary>
        public static ConfigEntry<float> GhostFlySpeed { get; private set; } = null!;
        public static ConfigEntry<float> GhostBoostMultiplier { get; private set; } = null!;
        public static ConfigEntry<bool> EnableGhostProximityVoice { get; private set; } = null!;
        /// <summary>
        /// The description gives a range of 0.0 to 1.0, but the Bind call sets no acceptable range,
        /// so any float is accepted.
        /// </summary>
        public static ConfigEntry<float> GhostVoiceVolume { get; private set; } = null!;
        public static ConfigEntry<bool> ShowGhostHudIcons { get; private set; } = null!;

        /// <summary>
        /// BepInEx's Bind returns the entry for the given section and key, taking the saved value
        /// from the config file when one exists and the default otherwise. Renaming a section or
        /// key therefore leaves an already saved value unused.
        /// </summary>
        private static void BindGhostSystem(ConfigFile cfg)
        {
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
