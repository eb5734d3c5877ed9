/*
 * Moon event 25 that halves daylight progression while it is active, by setting TimeOfDay's global
 * time speed multiplier on start and restoring it on end.
 */
using UnityEngine;
using DunGen;
using Unity.Netcode;
using BepInEx.Configuration;

namespace DungeonSizeLimiter.Events
{
    public class TemporalDilationEvent : MoonEvent
    {
        public override int EventId => 25;
        public override string EventName => "Temporal Dilation Anomaly";
        public override string NotificationText => "Planetary orbital fluctuation detected. Daylight progression slowed by 50%!";

        public override void OnEventStart(SelectableLevel level)
        {
            // Base start logic runs first, and the multiplier change is skipped when no TimeOfDay
            // instance exists.
            base.OnEventStart(level);
            if (TimeOfDay.Instance != null)
            {
                // Slow time speed by setting the global multiplier to 0.5
                TimeOfDay.Instance.globalTimeSpeedMultiplier = 0.5f;
            }
        }

        public override void OnEventEnd()
        {
            base.OnEventEnd();
            if (TimeOfDay.Instance != null)
            {
                // Puts back the normal speed of 1.0, undoing the halving applied in OnEventStart.
                TimeOfDay.Instance.globalTimeSpeedMultiplier = 1.0f;
            }
        }
    }
}
