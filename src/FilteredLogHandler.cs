using System;
using UnityEngine;

namespace DungeonSizeLimiter
{
    /// <summary>
    /// Wraps the engine's log handler and drops the harmless BoxCollider negative scale/size
    /// warnings while SuppressHarmlessConsoleSpam is on. Everything else, errors included, goes on
    /// to the wrapped handler unchanged.
    /// </summary>
    public class FilteredLogHandler : ILogHandler
    {
        private readonly ILogHandler inner;

        public FilteredLogHandler(ILogHandler inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// Also used by the BepInEx UnityLogSource prefix, so both log paths apply the same rule.
        /// Only warnings are dropped; an error that mentions BoxCollider still shows.
        /// </summary>
        public static bool ShouldSuppressMessage(LogType type, string message)
        {
            if (Configuration.SuppressHarmlessConsoleSpam == null || !Configuration.SuppressHarmlessConsoleSpam.Value) return false;
            if (type != LogType.Warning || string.IsNullOrEmpty(message)) return false;
            return message.IndexOf("BoxCollider", StringComparison.OrdinalIgnoreCase) >= 0
                && (message.IndexOf("negative scale", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("negative size", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public void LogFormat(LogType logType, UnityEngine.Object context, string format, params object[] args)
        {
            try
            {
                string message = args == null || args.Length == 0 ? format : string.Format(format, args);
                if (ShouldSuppressMessage(logType, message)) return;
            }
            catch (FormatException) { }
            inner.LogFormat(logType, context, format, args);
        }

        public void LogException(Exception exception, UnityEngine.Object context)
        {
            inner.LogException(exception, context);
        }
    }
}
