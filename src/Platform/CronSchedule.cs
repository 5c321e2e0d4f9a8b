/*
 * Parses a five-field cron expression into explicit value sets per field, then searches forward
 * for the next matching time. TryParse is the only way to build an instance, and it runs each
 * field through ParseField. It keeps flags saying whether day-of-month and day-of-week were
 * restricted, so that GetNextOccurrence can combine the two day fields through MatchesDay. Parse
 * problems are raised as FormatException inside ParseField and are turned into an error message
 * instead of escaping.
 */
using System;
using System.Collections.Generic;

namespace RenraTia.Platform;

public sealed class CronSchedule
{
    private readonly HashSet<int> _minutes;
    private readonly HashSet<int> _hours;
    private readonly HashSet<int> _daysOfMonth;
    private readonly HashSet<int> _months;
    private readonly HashSet<int> _daysOfWeek;
    private readonly bool _dayOfMonthRestricted;
    private readonly bool _dayOfWeekRestricted;
    private readonly string _expression;

    private CronSchedule(
        string expression,
        HashSet<int> minutes,
        HashSet<int> hours,
        HashSet<int> daysOfMonth,
        HashSet<int> months,
        HashSet<int> daysOfWeek,
        bool dayOfMonthRestricted,
        bool dayOfWeekRestricted)
    {
        _expression = expression;
        _minutes = minutes;
        _hours = hours;
        _daysOfMonth = daysOfMonth;
        _months = months;
        _daysOfWeek = daysOfWeek;
        _dayOfMonthRestricted = dayOfMonthRestricted;
        _dayOfWeekRestricted = dayOfWeekRestricted;
    }

    public override string ToString() => _expression;

    public static bool TryParse(string expression, out CronSchedule schedule, out string error)
    {
        schedule = null;
        error = null;

        if (string.IsNullOrWhiteSpace(expression))
        {
            error = "Cron 表达式不能为空";
            return false;
        }

        // Splits on spaces only, dropping empty entries, so repeated spaces are tolerated.
        var parts = expression.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length != 5)
        {
            error = "Cron 表达式必须是 5 段：分 时 日 月 周";
            return false;
        }

        try
        {
            var (minutes, _) = ParseField(parts[0], 0, 59, "分");
            var (hours, _) = ParseField(parts[1], 0, 23, "时");
            var (daysOfMonth, dayOfMonthRestricted) = ParseField(parts[2], 1, 31, "日");
            var (months, _) = ParseField(parts[3], 1, 12, "月");
            var (daysOfWeek, dayOfWeekRestricted) = ParseField(parts[4], 0, 7, "周");

            // Weekday 7 is stored as 0 so it lines up with DayOfWeek.Sunday when days are
            // compared.
            if (daysOfWeek.Contains(7))
            {
                daysOfWeek.Remove(7);
                daysOfWeek.Add(0);
            }

            schedule = new CronSchedule(
                expression.Trim(), minutes, hours, daysOfMonth, months, daysOfWeek,
                dayOfMonthRestricted: dayOfMonthRestricted,
                dayOfWeekRestricted: dayOfWeekRestricted);

            return true;
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 解析单个字段。返回值第二项表示该字段是否受限（不是 "*"）。
    /// </summary>
    private static (HashSet<int> Values, bool AnyRestriction) ParseField(string field, int min, int max, string name)
    {
        var values = new HashSet<int>();
        var anyRestriction = field != "*";

        foreach (var raw in field.Split(','))
        {
            var token = raw.Trim();

            if (token.Length == 0)
            {
                throw new FormatException(name + " 字段存在空项");
            }

            // A default step of 1 fills every value in the range; a /n suffix overrides it and
            // must be a positive integer.
            var step = 1;
            var slash = token.IndexOf('/');

            if (slash >= 0)
            {
                if (!int.TryParse(token.Substring(slash + 1), out step) || step <= 0)
                {
                    throw new FormatException(name + " 字段步长非法：" + token);
                }

                token = token.Substring(0, slash);
            }

            int start, end;

            if (token == "*")
            {
                start = min;
                end = max;
            }
            else if (token.Contains('-'))
            {
                var range = token.Split('-');

                if (!int.TryParse(range[0], out start) || !int.TryParse(range[1], out end))
                {
                    throw new FormatException(name + " 字段区间非法：" + token);
                }
            }
            else
            {
                if (!int.TryParse(token, out start))
                {
                    throw new FormatException(name + " 字段含非法数值：" + token);
                }

                // A single number with a step runs to the field maximum, so minute 5/20 yields 5,
                // 25 and 45.
                end = slash >= 0 ? max : start;
            }

            // Range and order check; for example hour 22-3 is rejected because its start is
            // greater than its end.
            if (start < min || end > max || start > end)
            {
                throw new FormatException($"{name} 字段超出范围 {min}-{max}：{token}");
            }

            for (var value = start; value <= end; value += step)
            {
                values.Add(value);
            }
        }

        if (values.Count == 0)
        {
            throw new FormatException(name + " 字段没有有效取值");
        }

        return (values, anyRestriction);
    }

    /// <summary>
    /// 从 after 之后（不含）查找下一次命中时间，最多向前推进到一年内。
    /// </summary>
    public DateTime? GetNextOccurrence(DateTime after)
    {
        // Seconds are dropped and one minute is added, so the result is strictly after the input;
        // 10:07:30 starts the search at 10:08.
        var candidate = new DateTime(after.Year, after.Month, after.Day, after.Hour, after.Minute, 0, after.Kind)
            .AddMinutes(1);

        // Caps the search at 366 days, so an expression that can never match, such as 0 0 30 2 *,
        // returns null.
        var limit = candidate.AddDays(366);

        while (candidate < limit)
        {
            if (!_months.Contains(candidate.Month))
            {
                // A wrong month jumps to midnight on the first of the next month, so whole months
                // are skipped at once.
                candidate = new DateTime(candidate.Year, candidate.Month, 1, 0, 0, 0, candidate.Kind)
                    .AddMonths(1);
                continue;
            }

            if (!MatchesDay(candidate))
            {
                // A wrong day jumps to the next midnight, which resets hour and minute.
                candidate = candidate.Date.AddDays(1);
                continue;
            }

            if (!_hours.Contains(candidate.Hour))
            {
                // Hour and minute are only checked once month and day match. With 0 9 1 3 * and a
                // start in January, the search moves to March 1 and then steps hour by hour up to
                // 09:00.
                candidate = new DateTime(candidate.Year, candidate.Month, candidate.Day, candidate.Hour, 0, 0, candidate.Kind)
                    .AddHours(1);
                continue;
            }

            if (!_minutes.Contains(candidate.Minute))
            {
                candidate = candidate.AddMinutes(1);
                continue;
            }

            return candidate;
        }

        return null;
    }

    private bool MatchesDay(DateTime time)
    {
        // DayOfWeek casts Sunday to 0, which matches the folded weekday set.
        var domMatch = _daysOfMonth.Contains(time.Day);
        var dowMatch = _daysOfWeek.Contains((int)time.DayOfWeek);

        // 日 与 周 都受限时，Vixie cron 的语义是"任一命中即可"
        if (_dayOfMonthRestricted && _dayOfWeekRestricted)
        {
            return domMatch || dowMatch;
        }

        // When only one day field is restricted, that field alone decides, so 0 0 13 * * needs the
        // 13th whatever the weekday; when neither is restricted, every day matches.
        if (_dayOfMonthRestricted)
        {
            return domMatch;
        }

        if (_dayOfWeekRestricted)
        {
            return dowMatch;
        }

        return true;
    }
}
