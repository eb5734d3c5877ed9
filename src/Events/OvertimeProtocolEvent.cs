/*
 * Emergency overtime moon event, id 32; the class provides only its display name and notification
 * text, relying on MoonEvent for all behaviour.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class OvertimeProtocolEvent : MoonEvent
    {
        public override int EventId => 32;
        public override string EventName => "Emergency Overtime Protocol";
        public override string NotificationText => "Autopilot recall suspended! Crew permitted emergency extended scavenging past midnight.";
    }
}
