/*
 * Attaches a Harmony finalizer to the HandleMessage method of Netcode's NetworkMessageManager,
 * which is found by name at runtime. Any exception that method throws is logged as a warning and
 * then discarded, so the caller carries on as if dispatch had succeeded.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace DungeonSizeLimiter.Patches
{
    /// <summary>
    /// Swallows unhandled exceptions thrown while dispatching incoming network messages,
    /// so a single failing message does not freeze other players.
    /// </summary>
    [HarmonyPatch]
    public static class NetcodeQueueGuard
    {
        /// <summary>
        /// Set on the first finalizer run, so the info line is written once per process rather than
        /// on every message.
        /// </summary>
        private static bool loggedGuardHeartbeat = false;

        public static MethodBase TargetMethod()
        {
            // Tries the assembly-qualified name first and falls back to the bare type name
            // searched across loaded assemblies.
            var t = AccessTools.TypeByName("Unity.Netcode.NetworkMessageManager, Unity.Netcode.Runtime")
                 ?? AccessTools.TypeByName("Unity.Netcode.NetworkMessageManager");
            if (t == null) return null;
            return AccessTools.Method(t, "HandleMessage");
        }

        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception)
        {
            if (!loggedGuardHeartbeat)
            {
                loggedGuardHeartbeat = true;
                Plugin.Log?.LogInfo("[NetcodeGuard] Heartbeat: NetworkMessageManager incoming queue guard active.");
            }

            if (__exception != null)
            {
                Plugin.Log?.LogWarning($"[NetcodeGuard] Intercepted unhandled network exception during message dispatch (prevented player freeze & packet drop): {__exception.GetType().Name} - {__exception.Message}");
                // Returning null from a Harmony finalizer replaces the thrown exception with none,
                // so HandleMessage returns normally to its caller.
                return null; // Swallow the exception
            }
            return null;
        }
    }
}
