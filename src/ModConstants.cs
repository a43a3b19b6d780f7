/*
 * Shared identifiers and the log message prefix for the mod.
 */
namespace COISkylines
{
    internal static class ModConstants
    {
        public const string ModId = "settlement-anarchy";
        public const string LogPrefix = "[Settlement Anarchy] ";
    }
}
