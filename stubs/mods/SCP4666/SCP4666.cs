// Stand-in for the SCP4666 mod: a plugin that hooks the player's death; both of its death hooks
// throw while the SnowyLib they call lacks the method they need.
using System;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;

namespace SCP4666
{
    [BepInPlugin("ProjectSCP.SCP4666", "SCP4666", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("ProjectSCP.SCP4666").Patch(AccessTools.Method(typeof(PlayerControllerB), "KillPlayer"),
                postfix: new HarmonyMethod(typeof(Items.ChildSackPatches), nameof(Items.ChildSackPatches.KillPlayerPostfix)));
        }
    }
}

namespace SCP4666.Items
{
    public static class ChildSackPatches
    {
        public static void KillPlayerPostfix() => RequireSnowyLib();
        internal static void RequireSnowyLib()
        {
            if (AccessTools.TypeByName("SnowyLib.Utils")?.GetMethod("GetPlayerFromClientId") == null)
                throw new MissingMethodException("SnowyLib.Utils", "GetPlayerFromClientId");
        }
    }

    public static class ChildSackBehavior
    {
        public static void OnPlayerDeath() => ChildSackPatches.RequireSnowyLib();
    }
}
