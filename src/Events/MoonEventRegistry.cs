using System.Collections.Generic;

namespace DungeonSizeLimiter.Events
{
    /// <summary>
    /// Holds one instance of every moon event, in id order, and picks one by weight.
    /// </summary>
    public static class MoonEventRegistry
    {
        public static readonly List<MoonEvent> RegisteredEvents = new List<MoonEvent>
        {
            new ApexPredatorEvent(),
            new HoarderHiveEvent(),
            new GhostAudioEvent(),
            new GnatCloudEvent(),
            new HygrodereSurgeEvent(),
            new SnareFleaNestingEvent(),
            new BaboonWarEvent(),
            new TemporalDilationEvent(),
            new CorporateBountyEvent(),
            new TurretGlitchEvent(),
            new RadioInterferenceEvent(),
            new CargoPodCrashEvent(),
            new ScrapMagnetDroneEvent(),
            new BioHazardAlertEvent(),
            new OvertimeProtocolEvent()
        };

        /// <summary>
        /// Draws one number from rng, so the same seeded rng always picks the same event. Events
        /// with a weight of 0 or less are never picked.
        /// </summary>
        public static MoonEvent GetRandomWeightedEvent(System.Random rng)
        {
            int total = 0;
            foreach (MoonEvent ev in RegisteredEvents)
            {
                if (ev.Weight > 0) total += ev.Weight;
            }
            if (total <= 0) return null;

            int pick = rng.Next(total);
            foreach (MoonEvent ev in RegisteredEvents)
            {
                if (ev.Weight <= 0) continue;
                if (pick < ev.Weight) return ev;
                pick -= ev.Weight;
            }
            return null;
        }

        public static MoonEvent GetEventById(int eventId)
        {
            foreach (MoonEvent ev in RegisteredEvents)
            {
                if (ev.EventId == eventId) return ev;
            }
            return null;
        }
    }
}
