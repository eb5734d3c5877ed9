using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using HarmonyLib;

namespace DungeonSizeLimiter.Ship
{
    /// <summary>
    /// Plain public fields of float and int rather than Vector3, so the layout can be serialized as
    /// plain numbers and saved across sessions.
    /// </summary>
    [Serializable]
    public class SavedFurnitureEntry
    {
        public string unlockableName = null!;
        public int    unlockableID;
        public float  posX, posY, posZ;
        public float  rotX, rotY, rotZ;

        public Vector3 GetPosition() => new(posX, posY, posZ);
        /// <summary>
        /// Holds Euler angles in degrees, not a quaternion.
        /// </summary>
        public Vector3 GetRotation() => new(rotX, rotY, rotZ);
        public void    SetPosition(Vector3 pos) { posX = pos.x; posY = pos.y; posZ = pos.z; }
        public void    SetRotation(Vector3 rot) { rotX = rot.x; rotY = rot.y; rotZ = rot.z; }
    }

    [Serializable]
    public class SavedShipLayoutData
    {
        public List<SavedFurnitureEntry> entries = new();
    }
}
