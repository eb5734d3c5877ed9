/*
 * Declares the corporate extraction bounty moon event with id 31's neighbour value 26, overriding
 * only the name and notification text properties.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class CorporateBountyEvent : MoonEvent
    {
        public override int EventId => 26;
        public override string EventName => "Corporate Extraction Bounty";
        public override string NotificationText => "URGENT COMPANY ORDER: All mechanical apparatus and electronic components award 2x bounty!";
    }
}
