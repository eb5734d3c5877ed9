/*
 * Moon event 29 for a crashed cargo pod; the class sets only its id, display name and notification
 * text, inheriting everything else from MoonEvent.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class CargoPodCrashEvent : MoonEvent
    {
        public override int EventId => 29;
        public override string EventName => "Crashed Company Cargo Pod";
        public override string NotificationText => "Unscheduled orbital delivery failure! Damaged Company pod wreckage located on terrain.";
    }
}
