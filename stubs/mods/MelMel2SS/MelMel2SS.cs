// Stand-in for the 2StoryShip mod (MelMel2SS): its ship and material fields, and the patch
// methods the plugin guards, which fail while the ship or the window materials are missing.
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MelMel2SS
{
    public static class Plugin
    {
        public static AssetBundle bundle;
        public static bool enabledWiderShip;
    }

    public static class Setup
    {
        public static GameObject melShip;
        internal static void RequireShip()
        {
            if (melShip == null) throw new NullReferenceException("2StoryShip: ship not found");
        }
    }

    public static class HarmonyPatches
    {
        public static Material[] matRef;
        public static void RemoveNav0() => Setup.RequireShip();
    }

    public static class NavPatches
    {
        public static void RemoveNav1() => Setup.RequireShip();
    }

    public static class ShipWindowPatch
    {
        public static Material invis;
        public static Material glass;
        private static void RequireMaterials()
        {
            if (invis == null) throw new NullReferenceException("2StoryShip: invisible window material missing");
        }
        public static void PostShipWindowsAwake() => RequireMaterials();
        public static void PostCreateFloor() => RequireMaterials();
        public static void PostCreateWindow() => RequireMaterials();
        public static void PostCreateRight() => RequireMaterials();
    }
}

public static class TSScfg
{
    public static ConfigEntry<int> shipLayout;
}
