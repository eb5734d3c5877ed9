// Stand-in for the Tartarus moon mod: its teleporter, which has no exit until one is set, and
// its quicksand, which sinks the local player.
using UnityEngine;

namespace Tartarus
{
    public class TartarusTeleporter : MonoBehaviour
    {
        public Transform exitPoint;
        public bool FindExitPoint() => exitPoint != null;
        public void TeleportPlayer() => GameNetworkManager.Instance.localPlayerController.TeleportPlayer(exitPoint.position);
    }

    public class TartarusQuicksand : MonoBehaviour
    {
        public void OnTriggerStay(Collider other)
        {
            var player = other.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
            if (player != null) player.isSinking = true;
        }
    }
}
