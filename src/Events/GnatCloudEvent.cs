/*
 * Gnat cloud moon event, id 21: the class only sets its name and notification text and keeps
 * MoonEvent's default behaviour.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class GnatCloudEvent : MoonEvent
    {
        public override int EventId => 21;
        public override string EventName => "Insectoid Gnat Cloud";
        public override string NotificationText => "Dense subterranean insect swarms clustering around light sources.";
    }
}
