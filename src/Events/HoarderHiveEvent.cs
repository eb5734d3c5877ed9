/*
 * Declares the hoarder bug hive moon event as id 19, with a name and notification text and no
 * start or end overrides.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class HoarderHiveEvent : MoonEvent
    {
        public override int EventId => 19;
        public override string EventName => "Hoarder Bug Hive Swarm";
        public override string NotificationText => "High insectoid chatter registered in facility ducts. Scavenger hive gathering.";
    }
}
