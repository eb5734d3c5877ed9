// Stand-in for the RollingGiant mod: an enemy whose own speed steps push its agent far past the
// plugin's cap.
using UnityEngine;

namespace RollingGiant
{
    public class RollingGiantAI : EnemyAI
    {
        public void MoveAccelerate() => agent.speed += 20f;
        public void CalculateAgentSpeed() => agent.speed = 60f;
    }
}
