/*
 * Defines serializable records for a saved ship furniture layout: a list of entries, each naming
 * an unlockable by name and ID and holding its position and rotation as six plain floats, with
 * helpers that convert them to and from Vector3.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace DungeonSizeLimiter.Ship
{
    [Serializable]
    public class SavedFurnitureEntry
    {
        public string unlockableName;
        public int unlockableID;
        public float posX;
        public float posY;
        public float posZ;
        public float rotX;
        public float rotY;
        public float rotZ;

        public Vector3 GetPosition() => new Vector3(posX, posY, posZ);
        public Vector3 GetRotation() => new Vector3(rotX, rotY, rotZ);

        public void SetPosition(Vector3 pos)
        {
            posX = pos.x;
            posY = pos.y;
            posZ = pos.z;
        }

        public void SetRotation(Vector3 rot)
        {
            rotX = rot.x;
            rotY = rot.y;
            rotZ = rot.z;
        }
    }

    [Serializable]
    public class SavedShipLayoutData
    {
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<SavedFurnitureEntry> entries = new List<SavedFurnitureEntry>();
    }
}
