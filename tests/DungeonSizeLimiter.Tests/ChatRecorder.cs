/*
 * Captures every chat line this peer sends, so tests can assert on the network events that the
 * plugin sends as chat text. Install empties the list on every call but applies the patch only
 * once. The prefix returns void, so the original send still runs after it is recorded.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace DungeonSizeLimiter.Tests
{
    /// <summary>Records what this peer sends to chat, by a Harmony prefix on AddTextToChatOnServer.</summary>
    public static class ChatRecorder
    {
        public static readonly List<string> Sent = new List<string>();
        private static bool installed;

        public static void Install()
        {
            Sent.Clear();
            // A second patch would record each message twice.
            if (installed) return;
            installed = true;
            new Harmony("tests.chatrecorder").Patch(AccessTools.Method(typeof(HUDManager), nameof(HUDManager.AddTextToChatOnServer)),
                prefix: new HarmonyMethod(typeof(ChatRecorder), nameof(Record)));
        }

        private static void Record(string chatMessage) => Sent.Add(chatMessage);
    }
}
