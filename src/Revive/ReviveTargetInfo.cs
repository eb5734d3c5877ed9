using GameNetcodeStuff;
using UnityEngine;

namespace DungeonSizeLimiter.Revive
{
    /// <summary>
    /// The dead teammate that RevivePatches.TryGetReviveTarget found in front of the local
    /// player. Body is null when the player left no body.
    /// </summary>
    public struct ReviveTargetInfo
    {
        public PlayerControllerB Player;
        public DeadBodyInfo Body;
        public Vector3 Position;
        public string Name;
        public bool IsGrabbable;
    }
}
