/*
 * Declares a moon event with ID 22, a display name and notification text, and overrides nothing
 * else.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class HygrodereSurgeEvent : MoonEvent
    {
        public override int EventId => 22;
        public override string EventName => "Hygrodere Expansion Surge";
        public override string NotificationText => "Viscous bio-sludge runoff active in lower complex foundations.";
    }
}
