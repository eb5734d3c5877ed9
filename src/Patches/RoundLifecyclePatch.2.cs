using HarmonyLib;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class RoundLifecyclePatch
    {
        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        [HarmonyPostfix]
        public static void ShipLeave_Postfix()
        {
            try
            {
                // The round-end reset of radar state only applies when the radar feature is on.
                if (!Configuration.EnableEntranceRadar.Value) return;
                DungeonSizeLimiter.Radar.EntranceManager.Clear();
                DungeonSizeLimiter.Radar.PulseTrailRenderer.Instance?.StopPulse();
            }
            catch {}
        }

        [HarmonyPatch(typeof(StartOfRound), "StartGame")]
        [HarmonyPostfix]
        public static void StartGame_Postfix()
        {
            try
            {
                // Voice effects are reset before the radar check, so this reset always runs
                // regardless of the radar setting.
                DungeonSizeLimiter.Ghost.GhostManager.ResetAllPlayerVoiceEffectsCleanly();
                if (!Configuration.EnableEntranceRadar.Value) return;
                DungeonSizeLimiter.Radar.EntranceManager.Clear();
                DungeonSizeLimiter.Radar.PulseTrailRenderer.Instance?.StopPulse();
            }
            catch {}
        }

        [HarmonyPatch(typeof(StartOfRound), "openingDoorsSequence")]
        [HarmonyPostfix]
        public static void OpeningDoors_Postfix()
        {
            try
            {
                // Entrances are refreshed once the doors open; at StartGame they are only cleared.
                DungeonSizeLimiter.Ghost.GhostManager.ResetAllPlayerVoiceEffectsCleanly();
                if (!Configuration.EnableEntranceRadar.Value) return;
                DungeonSizeLimiter.Radar.EntranceManager.RefreshEntrances();
            }
            catch {}
        }
    }
}
