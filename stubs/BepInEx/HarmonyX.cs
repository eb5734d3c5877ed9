// Stand-in for the one call of HarmonyX (the Harmony that BepInEx ships) that Lib.Harmony lacks:
// the static Harmony.UnpatchID, which removes every patch made under one Harmony ID.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            public static void UnpatchID(string harmonyID) => new Harmony(harmonyID).UnpatchAll(harmonyID);
        }
    }
}
