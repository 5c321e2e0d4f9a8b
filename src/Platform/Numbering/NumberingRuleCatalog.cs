/*
 * The numbering rules built into the code, one per business code the code numbers (the callers'
 * own arguments), and the checks NumberingRulesStore applies to an override's prefix and length.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenraTia.Platform.Numbering;

/// <summary>编码固化的编号规则目录。</summary>
public static class NumberingRuleCatalog
{
    public const int MinSequenceLength = 3;
    public const int MaxSequenceLength = 10;
    public const int MaxPrefixLength = 8;

    /// <summary>One built-in rule.</summary>
    public record Entry(string BizCode, string Prefix, int SequenceLength, NumberingPeriod Period);

    public static IReadOnlyList<Entry> All { get; } = new[]
    {
        new Entry("EnrollmentOrder", "EO", 5, NumberingPeriod.Monthly),
        new Entry("EnrollmentRefund", "ER", 5, NumberingPeriod.Monthly),
        new Entry("SubscriptionOrder", "LN", 4, NumberingPeriod.Daily),
        new Entry("ReviewTicket", "RVT", 4, NumberingPeriod.None),
        new Entry("Student", "STU", 4, NumberingPeriod.None),
        new Entry("Course", "CRS", 4, NumberingPeriod.None),
        new Entry("CourseClass", "CLS", 4, NumberingPeriod.None),
        new Entry("Lesson", "LSN", 4, NumberingPeriod.None)
    };

    /// <summary>The built-in rule for an exact business code, or null.</summary>
    public static Entry? Find(string bizCode) => All.FirstOrDefault(x => x.BizCode == bizCode);

    /// <summary>Trimmed, 1 to 8 ASCII letters or digits.</summary>
    public static bool IsValidPrefix(string? prefix)
    {
        var trimmed = prefix?.Trim();
        return !string.IsNullOrEmpty(trimmed) && trimmed.Length <= MaxPrefixLength &&
               trimmed.All(char.IsAsciiLetterOrDigit);
    }

    public static bool IsValidSequenceLength(int length) =>
        length >= MinSequenceLength && length <= MaxSequenceLength;
}
