using UnityEngine;

namespace DungeonSizeLimiter.Events
{
    /// <summary>
    /// Abstract base class representing a dynamic moon event.
    /// </summary>
    public abstract class MoonEvent
    {
        public abstract int EventId { get; }
        public abstract string EventName { get; }
        public abstract string NotificationText { get; }
        public virtual string Subtext => "";
        
        public virtual int Weight => 10;
        /// <summary>
        /// Set only by the base OnEventStart and OnEventEnd, so overrides must call base or
        /// MoonEventManager.Update never runs OnEventUpdate.
        /// </summary>
        public bool IsActive { get; protected set; }

        /// <summary>
        /// Called when this event starts on a specific moon level.
        /// </summary>
        public virtual void OnEventStart(SelectableLevel level)
        {
            // level can be null when the event is started from a chat message without a
            // StartOfRound.
            IsActive = true;
        }

        /// <summary>
        /// Called periodically (e.g. for entity or state maintenance).
        /// </summary>
        public virtual void OnEventUpdate()
        {
        }

        /// <summary>
        /// Called when this event ends (e.g. returning to the ship).
        /// </summary>
        public virtual void OnEventEnd()
        {
            IsActive = false;
        }
    }
}
