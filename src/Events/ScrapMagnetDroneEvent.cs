/*
 * Scrap magnet drone moon event, id 30, carrying only a display name and notification text over
 * MoonEvent's defaults.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class ScrapMagnetDroneEvent : MoonEvent
    {
        public override int EventId => 30;
        public override string EventName => "Company Scrap Magnet Drone";
        public override string NotificationText => "Autonomous Company sorting drone active in planetary sector.";
    }
}
