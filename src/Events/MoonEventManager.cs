using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace DungeonSizeLimiter.Events
{
    /// <summary>
    /// Orchestrates the selection, triggering, and cleanup of Dynamic Moon Events.
    /// </summary>
    public static class MoonEventManager
    {
        private static bool loggedHeartbeat = false;
        /// <summary>
        /// -1 means no seed processed yet; a seed of -1 is never treated as a repeat.
        /// </summary>
        private static int lastProcessedSeed = -1;

        public static MoonEvent CurrentEvent { get; private set; } = null;

        // Unique tag to mark network event messages
        public const string EVENT_MESSAGE_TAG = "DSL_MOON_EVENT:";

        public static void EnsureHeartbeat()
        {
            if (!loggedHeartbeat)
            {
                loggedHeartbeat = true;
                Plugin.Log?.LogInfo($"[MoonEvents] Diagnostic Heartbeat: Dynamic Moon Event System active ({MoonEventRegistry.RegisteredEvents.Count} registered events).");
            }
        }

        /// <summary>
        /// Called when a level is loaded on the server (e.g. upon take-off).
        /// </summary>
        public static void OnLevelLoaded(SelectableLevel level)
        {
            if (!Configuration.EnableDynamicMoonEvents.Value || level == null) return;

            EnsureHeartbeat();

            int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : -1;
            // A repeat call for the same map seed returns without re-rolling, so a running event
            // survives it.
            if (seed == lastProcessedSeed && seed != -1)
            {
                return;
            }
            lastProcessedSeed = seed;

            // Any earlier event ends even if this roll gives a normal day.
            ResetEvents();

            // Deterministic check if an event triggers on this level
            System.Random rng = new System.Random(seed + 7493);
            // The same seed always yields the same roll and the same pick; the int addition wraps
            // rather than throws near int.MaxValue.
            double roll = rng.NextDouble();
            // roll is in [0, 1): with chance 0.25 a roll of 0.20 triggers and 0.30 doesn't; a
            // chance of 1 or more always triggers.
            if (roll > Configuration.MoonEventTriggerChance.Value)
            {
                Plugin.Log?.LogInfo($"[MoonEvents] Moon '{level.PlanetName}' rolled normal day (roll {roll:F2} > chance {Configuration.MoonEventTriggerChance.Value:F2}).");
                return;
            }

            // Event triggered! Select weighted event
            MoonEvent selectedEvent = MoonEventRegistry.GetRandomWeightedEvent(rng);
            // The same rng continues from the roll, so the event pick is also fixed by the seed.
            if (selectedEvent != null)
            {
                TriggerEvent(selectedEvent, level);

                // Sync event trigger to other clients in multiplayer by grouping it with notification message
                try
                {
                    // Only the server broadcasts the event id; a failure to send is swallowed and
                    // the local event stays active.
                    if (HUDManager.Instance != null && StartOfRound.Instance != null && StartOfRound.Instance.IsServer)
                    {
                        HUDManager.Instance.AddTextToChatOnServer($"{EVENT_MESSAGE_TAG}{selectedEvent.EventId}", -1);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Intercepts chat messages to trigger synced event effects on client side.
        /// </summary>
        public static bool CheckAndInterceptNetworkEvent(string chatMessage)
        {
            // Untagged messages return false and are left alone.
            if (string.IsNullOrEmpty(chatMessage) || !chatMessage.StartsWith(EVENT_MESSAGE_TAG)) return false;

            try
            {
                string idStr = chatMessage.Substring(EVENT_MESSAGE_TAG.Length).Trim();
                if (int.TryParse(idStr, out int eventId))
                {
                    MoonEvent ev = MoonEventRegistry.GetEventById(eventId);
                    if (ev != null)
                    {
                        // Trigger event visuals and activation on client
                        if (CurrentEvent == null || CurrentEvent.EventId != eventId)
                        {
                            // An event with the same id already running, as on the host that sent
                            // it, isn't restarted.
                            var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
                            TriggerEvent(ev, level);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[MoonEvents] Failed to parse network event payload: {ex.Message}");
            }
            // Returns true for every tagged message, even when the id fails to parse or matches no
            // event.
            return true;
        }

        /// <summary>
        /// Applies the selected event.
        /// </summary>
        public static void TriggerEvent(MoonEvent ev, SelectableLevel level)
        {
            if (ev == null) return;
            
            // Ends the previous event first, so only one event is ever current; triggering the
            // same instance again ends and restarts it.
            ResetEvents();
            CurrentEvent = ev;
            ev.OnEventStart(level);

            Plugin.Log?.LogInfo($"[MoonEvents] >>> EVENT TRIGGERED: [{ev.EventId}] {ev.EventName} on '{level?.PlanetName ?? "Unknown Moon"}' <<<");

            // Show notification popup
            try
            {
                // A UI failure is only logged; the event is already active.
                MoonEventNotificationUI.Show(ev.EventName, ev.NotificationText, false);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[MoonEvents] Notice showing event UI notification: {ex.Message}");
            }
        }

        /// <summary>
        /// Executes event maintenance frame update.
        /// </summary>
        public static void Update()
        {
            if (CurrentEvent != null && CurrentEvent.IsActive)
            {
                try
                {
                    // Exceptions are logged, not rethrown; the event stays active and runs again
                    // on the next update.
                    CurrentEvent.OnEventUpdate();
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[MoonEvents] Error updating event '{CurrentEvent.EventName}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Called when returning to the ship or unloading scenes.
        /// </summary>
        public static void ResetEvents()
        {
            if (CurrentEvent != null)
            {
                try
                {
                    Plugin.Log?.LogInfo($"[MoonEvents] Cleaning up active event '{CurrentEvent.EventName}'.");
                    // A throwing OnEventEnd is ignored and CurrentEvent is still cleared.
                    CurrentEvent.OnEventEnd();
                }
                catch
                {
                }
                CurrentEvent = null;
            }
        }
    }
}
