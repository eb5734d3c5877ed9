/*
 * Declares the Apex Predator Migration moon event, id 18, supplying only its name and notification
 * text and keeping MoonEvent's default behaviour.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class ApexPredatorEvent : MoonEvent
    {
        public override int EventId => 18;
        public override string EventName => "Apex Predator Migration";
        public override string NotificationText => "Distant territorial roaring detected. Pack predators roaming outside valleys.";
    }
}
