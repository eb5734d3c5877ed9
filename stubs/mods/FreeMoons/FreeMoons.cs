// Stand-in for the FreeMoons mod: a plugin that, under its own Harmony ID, makes every moon route
// free.
using BepInEx;
using HarmonyLib;

namespace SRH.Mods.LC
{
    [BepInPlugin("SlushyRH.LethalCompany.FreeMoons", "FreeMoons", "1.0.0")]
    public class FreeMoonsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("SlushyRH.LethalCompany.FreeMoons").Patch(AccessTools.Method(typeof(Terminal), "Start"),
                postfix: new HarmonyMethod(typeof(FreeMoonsPlugin), nameof(MakeMoonsFree)));
        }

        private static void MakeMoonsFree(Terminal __instance)
        {
            if (__instance.terminalNodes == null) return;
            foreach (TerminalKeyword keyword in __instance.terminalNodes.allKeywords)
                foreach (CompatibleNoun noun in keyword.compatibleNouns)
                    if (noun.result != null)
                    {
                        noun.result.itemCost = 0;
                        foreach (CompatibleNoun option in noun.result.terminalOptions)
                            if (option.result != null) option.result.itemCost = 0;
                    }
        }
    }
}
