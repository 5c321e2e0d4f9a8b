/*
 * Limits on stored log message and exception text, and a 14-day retention period.
 */
namespace RenraTia.Platform.Logging
{
    public static class AppLogEntryConsts
    {
        public const int MessageMaxLength = 4000;
        public const int ExceptionMaxLength = 8000;
        public const int RetentionDays = 14;
    }
}
