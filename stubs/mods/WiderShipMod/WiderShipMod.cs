// Stand-in for the WiderShipMod mod: the patch methods and wall builder the plugin guards. Each
// throws, as the mod does when its ship parts are missing, which the plugin's finalizers swallow.
using System;

namespace WiderShipMod.Patches
{
    public static class WiderShipPatches
    {
        public static void FinishGeneratingLevelPrefix() => throw new NullReferenceException("WiderShipMod: ShipInside not found");
        public static void FinishGeneratingLevelPost() => throw new NullReferenceException("WiderShipMod: ShipInside not found");
    }
}

namespace WiderShipMod.Methods
{
    public static class Walls
    {
        public static void CreateWalls() => throw new NullReferenceException("WiderShipMod: wall prefab not found");
    }
}
