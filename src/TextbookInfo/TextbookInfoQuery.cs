/*
 * What the five textbook repositories share: the text filter test and the sorting and paging of a
 * result (System.Linq.Dynamic.Core sorting strings such as "Name desc" or "Textbook.Sort").
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace RenraTia.TextbookInfo;

internal static class TextbookInfoQuery
{
    /// <summary>True when no filter is given or the value contains it.</summary>
    public static bool Has(string? value, string? filter) =>
        string.IsNullOrWhiteSpace(filter) || (value != null && value.Contains(filter));

    /// <summary>True when the filter text is blank or any of the values contains it.</summary>
    public static bool HasText(string? filterText, params string?[] values) =>
        string.IsNullOrWhiteSpace(filterText) || values.Any(x => x != null && x.Contains(filterText));

    public static bool InRange(int? value, int? min, int? max) =>
        (min == null || value >= min) && (max == null || value <= max);

    public static List<T> Page<T>(IEnumerable<T> rows, string? sorting, string defaultSorting, int maxResultCount, int skipCount) =>
        rows.AsQueryable()
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? defaultSorting : sorting)
            .Skip(skipCount)
            .Take(maxResultCount)
            .ToList();
}
