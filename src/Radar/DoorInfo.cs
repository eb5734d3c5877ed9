/*
 * Plain data holder describing one entrance: its teleport, world and navigation positions, id,
 * fire-exit and direction flags, and name.
 */
using UnityEngine;

namespace DungeonSizeLimiter.Radar
{
    public class DoorInfo
    {
        public EntranceTeleport Teleport;
        public Vector3 WorldPosition;
        public Vector3 NavPosition;
        public int EntranceId;
        public bool IsFireExit;
        public bool IsEntranceToBuilding;
        public string DoorName;
    }
}
