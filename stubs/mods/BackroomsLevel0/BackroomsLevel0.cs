// Stand-in for the BackroomsLevel0 mod: the two slow start-up steps the plugin defers. Each logs
// that it ran.
using UnityEngine;

namespace BackroomsLevel0
{
    public static class MaterialLibrary
    {
        public static void PrewarmTextures() => Debug.Log("[BackroomsLevel0] Prewarmed procedural textures at boot.");
    }

    public static class LobbyPrepare
    {
        public static void Postfix() => Debug.Log("[BackroomsLevel0] Discovered lobby templates at boot.");
    }
}
