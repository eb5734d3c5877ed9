// Stand-in for the LCR2 mod: a plugin that, under its own Harmony ID, swaps the level being
// loaded for its own single moon.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace lcr2
{
    [BepInPlugin("polic72.LCR2", "LCR2", "1.0.0")]
    public class lcr2 : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("polic72.LCR2").Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.LoadNewLevel)),
                postfix: new HarmonyMethod(typeof(lcr2), nameof(SwapLevel)));
        }

        private static void SwapLevel(RoundManager __instance, SelectableLevel newLevel)
        {
            __instance.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            __instance.currentLevel.PlanetName = "LCR2";
        }
    }
}
