/*
 * Declares moon event 23 for snare flea nesting; only the id, name and notification text are set,
 * and nothing else is overridden.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class SnareFleaNestingEvent : MoonEvent
    {
        public override int EventId => 23;
        public override string EventName => "Snare Flea Ceiling Nesting";
        public override string NotificationText => "Ceiling acoustic vibrations detected near main entrance corridors. Look up!";
    }
}
