// Stand-in for the WiderShipMod mod: the patch methods and wall builder the plugin guards. Each
// builds on the ship's inside and throws, as the mod does, while that is missing; the plugin's
// finalizers swallow it.
using System;
using UnityEngine;

namespace WiderShipMod.Patches
{
    public static class WiderShipPatches
    {
        internal static GameObject ShipInside()
            => GameObject.Find("ShipInside") ?? throw new NullReferenceException("WiderShipMod: ShipInside not found");
        public static void FinishGeneratingLevelPrefix() => ShipInside();
        public static void FinishGeneratingLevelPost() => ShipInside();
    }
}

namespace WiderShipMod.Methods
{
    public static class Walls
    {
        public static void CreateWalls() => Patches.WiderShipPatches.ShipInside();
    }
}
