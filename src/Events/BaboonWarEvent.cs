/*
 * Defines moon event 24, the baboon hawk war, with a display name and notification text; start and
 * end behaviour come from MoonEvent.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class BaboonWarEvent : MoonEvent
    {
        public override int EventId => 24;
        public override string EventName => "Baboon Hawk Territorial War";
        public override string NotificationText => "Exterior avian primates engaged in aggressive territorial disputes.";
    }
}
