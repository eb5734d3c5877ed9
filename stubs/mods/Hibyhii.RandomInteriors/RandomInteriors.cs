// Stand-in for the RandomInteriors mod: the host's interior roll, which always picks a random
// interior, and the registry scan run before landing.
using UnityEngine;

namespace Hibyhii.RandomInteriors
{
    public static class SelectionManager
    {
        public static bool TryComputeAndStoreHostSelection(RoundManager roundManager, int sourceSeed, out int encodedSeed, out int globalInteriorId)
        {
            globalInteriorId = new System.Random(sourceSeed).Next(1, 10);
            encodedSeed = sourceSeed * 16 + globalInteriorId;
            return true;
        }
    }

    public static class RuntimeRegistry
    {
        public static void Scan(bool force) => Debug.Log("[RandomInteriors] Scanned interiors.");
    }
}
