/*
 * Forwards warnings, errors and exceptions to the game's Log, with the mod's log prefix prepended
 * to each message.
 */
using System;
using Mafi;

namespace COISkylines {
    internal static class ModLog {
        public static void Warning(string message) {
            Log.Warning(ModConstants.LogPrefix + message);
        }

        public static void Error(string message) {
            Log.Error(ModConstants.LogPrefix + message);
        }

        public static void Exception(Exception exception, string message) {
            // A null exception is replaced so Log.Exception always receives an exception object.
            Log.Exception(exception ?? new Exception("Unknown exception."),
                ModConstants.LogPrefix + message);
        }
    }
}
