/*
 * Supplies id 20, a display name and notification text for the ghost audio moon event; it inherits
 * MoonEvent's start and end handling unchanged.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class GhostAudioEvent : MoonEvent
    {
        public override int EventId => 20;
        public override string EventName => "Ghost Audio Hallucinations";
        public override string NotificationText => "Corrupted audio feedback detected across facility radio bands. Stay with your crew.";
    }
}
