/*
 * Sorts a five-field cron string into one of a few fixed shapes so a schedule can be shown in
 * plain words. Shapes are tested in order, and anything else falls back to the shared Custom
 * instance, including lists, ranges and a wrong field count.
 */
using System;

namespace RenraTia.Platform;

/// <summary>
/// 把 5 段式 Cron 翻译回适合非技术用户看的运行规则。无效或复杂表达式归为自定义。
/// </summary>
public sealed record CronDescription(
    CronDescriptionKind Kind,
    int Number = 0,
    int Hour = 0,
    int Minute = 0,
    DayOfWeek? Weekday = null,
    int DayOfMonth = 0)
{
    public static CronDescription Custom { get; } = new(CronDescriptionKind.Custom);

    /// <summary>
    /// Pads both parts to two digits, so Hour 8 and Minute 5 give 08:05.
    /// </summary>
    public string TimeText => $"{Hour:D2}:{Minute:D2}";

    public static CronDescription Describe(string cron)
    {
        if (string.IsNullOrWhiteSpace(cron))
        {
            return Custom;
        }

        // Runs of spaces collapse because empty entries are dropped.
        var parts = cron.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length != 5)
        {
            return Custom;
        }

        var (minute, hour, dayOfMonth, month, dayOfWeek) = (parts[0], parts[1], parts[2], parts[3], parts[4]);

        var everyDay = dayOfMonth == "*" && month == "*";
        if (minute == "*" && hour == "*" && everyDay && dayOfWeek == "*")
        {
            return new CronDescription(CronDescriptionKind.EveryMinute);
        }

        if (minute.StartsWith("*/", StringComparison.Ordinal) &&
            int.TryParse(minute.Substring(2), out var interval) &&
            interval > 0 &&
            hour == "*" &&
            everyDay &&
            dayOfWeek == "*")
        {
            return new CronDescription(CronDescriptionKind.EveryNMinutes, Number: interval);
        }

        // Needs a literal * weekday, so 0 6 * * * gives daily at 06:00, while a numeric weekday
        // falls through to the weekly check below.
        if (int.TryParse(minute, out var dailyMinute) &&
            int.TryParse(hour, out var dailyHour) &&
            everyDay &&
            dayOfWeek == "*")
        {
            return new CronDescription(CronDescriptionKind.DailyAt, Hour: dailyHour, Minute: dailyMinute);
        }

        if (int.TryParse(minute, out var weeklyMinute) &&
            int.TryParse(hour, out var weeklyHour) &&
            everyDay &&
            int.TryParse(dayOfWeek, out var dow) &&
            dow is >= 0 and <= 7)
        {
            // Cron allows both 0 and 7 for Sunday, so 7 is folded to 0; for example 30 8 * * 7
            // becomes Sunday at 08:30.
            var dayOfWeekValue = (DayOfWeek)(dow == 7 ? 0 : dow);
            return new CronDescription(CronDescriptionKind.WeeklyAt, Hour: weeklyHour, Minute: weeklyMinute, Weekday: dayOfWeekValue);
        }

        // Requires month and weekday to be *, so 0 9 15 * * gives day 15 at 09:00, while 0 9 15 6
        // * and 0 9 32 * * stay Custom.
        if (int.TryParse(minute, out var monthlyMinute) &&
            int.TryParse(hour, out var monthlyHour) &&
            dayOfWeek == "*" &&
            month == "*" &&
            int.TryParse(dayOfMonth, out var dom) &&
            dom is >= 1 and <= 31)
        {
            return new CronDescription(
                CronDescriptionKind.MonthlyOnDay,
                Hour: monthlyHour,
                Minute: monthlyMinute,
                DayOfMonth: dom);
        }

        return Custom;
    }
}
