/*
 * Registers the quarantine bio-hazard moon event under id 31, giving only its name and
 * notification text and no overridden start or end logic.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class BioHazardAlertEvent : MoonEvent
    {
        public override int EventId => 31;
        public override string EventName => "Quarantine Bio-Hazard Alert";
        public override string NotificationText => "Organic specimen alert: Biological scrap items tagged for priority quarantine.";
    }
}
