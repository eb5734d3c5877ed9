namespace DungeonSizeLimiter.Events
{
    /// <summary>
    /// The popup shown when a moon event starts, through the game's HUD tip box.
    /// </summary>
    public static class MoonEventNotificationUI
    {
        public static void Show(string title, string body, bool isWarning)
        {
            if (HUDManager.Instance == null) return;
            HUDManager.Instance.DisplayTip(title, body, isWarning);
        }
    }
}
