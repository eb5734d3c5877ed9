/*
 * Automated turret glitch moon event, id 27; the class supplies only its display name and
 * notification text and inherits all behaviour from MoonEvent.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class TurretGlitchEvent : MoonEvent
    {
        public override int EventId => 27;
        public override string EventName => "Automated Defense Turret Glitch";
        public override string NotificationText => "Security network malfunction: Automated facility turrets experiencing erratic targeting.";
    }
}
