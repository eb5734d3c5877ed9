namespace DungeonSizeLimiter.Events
{
    /// <summary>
    /// The popup shown when a moon event starts, as a global notification on the game's HUD. The
    /// tip box is not used, because the entrance tip filter would hide events whose text mentions
    /// an entrance.
    /// </summary>
    public static class MoonEventNotificationUI
    {
        public static void Show(string title, string body, bool isWarning)
        {
            if (HUDManager.Instance == null) return;
            string header = isWarning ? $"WARNING: {title.ToUpperInvariant()}" : title.ToUpperInvariant();
            HUDManager.Instance.DisplayGlobalNotification($"{header}\n{body}");
        }
    }
}
