// Stand-in for the RollingGiant mod: an enemy whose own speed steps, a push and a speed set from
// the distance to its destination, take its agent past the plugin's cap.
using UnityEngine;

namespace RollingGiant
{
    public class RollingGiantAI : EnemyAI
    {
        public void MoveAccelerate() => agent.speed += 20f;
        public void CalculateAgentSpeed() => agent.speed = Vector3.Distance(transform.position, agent.destination) / 2f;
    }
}
