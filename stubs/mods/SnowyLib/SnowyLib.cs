// Stand-in for the SnowyLib library: a plugin that adds a broken postfix to
// RoundManager.FinishGeneratingLevel (its parameter is a GrabbableObject, not the RoundManager),
// and the level-finished callback that the plugin runs in its place.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SnowyLib
{
    [BepInPlugin("Snowy.SnowyLib", "SnowyLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("Snowy.SnowyLib").Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel)),
                postfix: new HarmonyMethod(typeof(OnFinishGeneratingLevelAttributePatch), nameof(OnFinishGeneratingLevelAttributePatch.RoundManager_FinishGeneratingLevel_Postfix)));
        }
    }

    public static class OnFinishGeneratingLevelAttribute
    {
        public static void OnFinishGeneratingLevel() => Debug.Log("[SnowyLib] Ran OnFinishGeneratingLevel callbacks.");
    }

    public static class OnFinishGeneratingLevelAttributePatch
    {
        public static void RoundManager_FinishGeneratingLevel_Postfix(GrabbableObject __instance)
        {
            __instance.itemProperties.isScrap = true;
            OnFinishGeneratingLevelAttribute.OnFinishGeneratingLevel();
        }
    }
}
