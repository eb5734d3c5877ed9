/*
 * Defines the radio interference moon event with id 28, overriding just its name and notification
 * text and inheriting all start and end logic.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class RadioInterferenceEvent : MoonEvent
    {
        public override int EventId => 28;
        public override string EventName => "Sub-Space Radio Interference";
        public override string NotificationText => "Ionospheric distortion causing intermittent walkie-talkie signal degradation.";
    }
}
