/*
 * Picks, from full in-memory collections of publishers, subjects, textbooks, volumes and units,
 * the part that one publish run should push. The choice depends on a scope type and an optional
 * comma-separated id list. Expand first parses the id list with ParseScopeIds, then chooses
 * textbooks by scope, and derives the rest from that textbook set. Volumes and units follow their
 * TextbookId, publishers follow the chosen textbooks' PublishingHouseId, and subjects follow
 * either the scope ids or the textbooks. Every returned list is sorted by Id ascending, so
 * repeated runs over the same data give the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenraTia.TextbookInfo;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 把"推送范围（全部 / 按科目 / 按教材，含 ScopeValue）"展开成一份具体的内容范围：
/// 出版社 / 科目 / 教材 / 册 / 单元的列表，以及教材 Id 与科目 Id 集合，均按 Id 升序排列。
/// 展开器是纯函数 —— I/O（从主站读 Subject/Textbook/Volume/...）留在调用方。
/// </summary>
public static class ContentPublishScopeExpander
{
    /// <summary>
    /// 把推送范围展开成一份 ContentScopeExpansion：从传入的完整出版社 / 科目 / 教材 / 册 / 单元集合中，
    /// 按 <paramref name="scopeType"/> + <paramref name="scopeValue"/> 选出本次要推送的部分。
    /// 按科目或按教材推送时，ScopeValue 为空会抛出 ArgumentException。
    /// </summary>
    public static ContentScopeExpansion Expand(
        ContentPublishScopeType scopeType,
        string? scopeValue,
        IReadOnlyCollection<PublishingHouse> allPublishingHouses,
        IReadOnlyCollection<Subject> allSubjects,
        IReadOnlyCollection<Textbook> allTextbooks,
        IReadOnlyCollection<Volume> allVolumes,
        IReadOnlyCollection<Unit> allUnits)
    {
        // Parsing happens before the switch, so a malformed scope value throws even for the All
        // scope, which otherwise ignores the ids.
        var scopeIds = ParseScopeIds(scopeValue);

        switch (scopeType)
        {
            case ContentPublishScopeType.All:
                {
                    // 全量推送：所有出版社 + 所有科目 + 所有教材 + 这些教材下的册与单元
                    var textbooks = allTextbooks.OrderBy(t => t.Id).ToList();
                    // In the All scope, publishers and subjects are not narrowed to those the
                    // textbooks reference: every one passed in is pushed, even one with no
                    // textbook.
                    var textbookIds = textbooks.Select(t => t.Id).ToList();
                    return new ContentScopeExpansion
                    {
                        PublishingHouses = allPublishingHouses.OrderBy(p => p.Id).ToList(),
                        Subjects = allSubjects.OrderBy(s => s.Id).ToList(),
                        Textbooks = textbooks,
                        Volumes = allVolumes.Where(v => textbookIds.Contains(v.TextbookId)).OrderBy(v => v.Id).ToList(),
                        Units = allUnits.Where(u => textbookIds.Contains(u.TextbookId)).OrderBy(u => u.Id).ToList(),
                        TextbookIds = textbookIds.ToArray(),
                        SubjectIds = allSubjects.OrderBy(s => s.Id).Select(s => s.Id).ToArray()
                    };
                }

            case ContentPublishScopeType.Subject:
                {
                    // This check catches null, whitespace and values such as ",," that parse to no
                    // ids at all.
                    if (scopeIds.Count == 0)
                    {
                        throw new ArgumentException("按科目推送时 ScopeValue 不能为空。", nameof(scopeValue));
                    }

                    // Scope ids are matched against each textbook's SubjectId. A subject id that
                    // no textbook uses still appears in Subjects and SubjectIds if it exists in
                    // allSubjects, but it adds no textbooks. Example: scopeValue "2,5" with
                    // textbook A (subject 2, house 1) and textbook B (subject 3, house 4) gives
                    // Textbooks [A], PublishingHouses [1] and Subjects [2, 5].
                    var textbooks = allTextbooks.Where(t => scopeIds.Contains(t.SubjectId)).OrderBy(t => t.Id).ToList();
                    var textbookIds = textbooks.Select(t => t.Id).ToList();
                    // Publishers are limited to those referenced by at least one chosen textbook,
                    // so a publisher with no textbook in scope is not pushed.
                    var houseIds = textbooks.Select(t => t.PublishingHouseId).Distinct().ToList();

                    return new ContentScopeExpansion
                    {
                        PublishingHouses = allPublishingHouses.Where(p => houseIds.Contains(p.Id)).OrderBy(p => p.Id).ToList(),
                        Subjects = allSubjects.Where(s => scopeIds.Contains(s.Id)).OrderBy(s => s.Id).ToList(),
                        Textbooks = textbooks,
                        Volumes = allVolumes.Where(v => textbookIds.Contains(v.TextbookId)).OrderBy(v => v.Id).ToList(),
                        Units = allUnits.Where(u => textbookIds.Contains(u.TextbookId)).OrderBy(u => u.Id).ToList(),
                        TextbookIds = textbookIds.ToArray(),
                        SubjectIds = allSubjects.Where(s => scopeIds.Contains(s.Id)).OrderBy(s => s.Id).Select(s => s.Id).ToArray()
                    };
                }

            case ContentPublishScopeType.Textbook:
                {
                    if (scopeIds.Count == 0)
                    {
                        throw new ArgumentException("按教材推送时 ScopeValue 不能为空。", nameof(scopeValue));
                    }

                    // Scope ids are matched against the textbook's own Id. Unknown ids are dropped
                    // without error, so a list of only unknown ids yields an empty expansion.
                    var textbooks = allTextbooks.Where(t => scopeIds.Contains(t.Id)).OrderBy(t => t.Id).ToList();
                    var textbookIds = textbooks.Select(t => t.Id).ToList();
                    // Unlike the Subject scope, subjects here come from the chosen textbooks, so
                    // only subjects actually used are pushed. Example: ids "7,9", where both
                    // textbooks belong to subject 2, give Subjects [2].
                    var subjectIds = textbooks.Select(t => t.SubjectId).Distinct().ToList();
                    var houseIds = textbooks.Select(t => t.PublishingHouseId).Distinct().ToList();

                    return new ContentScopeExpansion
                    {
                        PublishingHouses = allPublishingHouses.Where(p => houseIds.Contains(p.Id)).OrderBy(p => p.Id).ToList(),
                        Subjects = allSubjects.Where(s => subjectIds.Contains(s.Id)).OrderBy(s => s.Id).ToList(),
                        Textbooks = textbooks,
                        Volumes = allVolumes.Where(v => textbookIds.Contains(v.TextbookId)).OrderBy(v => v.Id).ToList(),
                        Units = allUnits.Where(u => textbookIds.Contains(u.TextbookId)).OrderBy(u => u.Id).ToList(),
                        TextbookIds = textbookIds.ToArray(),
                        SubjectIds = allSubjects.Where(s => subjectIds.Contains(s.Id)).OrderBy(s => s.Id).Select(s => s.Id).ToArray()
                    };
                }

            // Any value outside the three handled cases, including an integer cast to the enum, is
            // rejected.
            default:
                throw new ArgumentException($"未知的推送范围类型：{scopeType}", nameof(scopeType));
        }
    }

    /// <summary>
    /// 把 "1,3,7" 形式的 ScopeValue 解析成 Id 列表（会 trim、跳过空项）。
    /// 出现无法解析成 Id 的项时，抛出 ArgumentException。
    /// 空白（null/""/纯空白）返回空列表。
    /// </summary>
    public static List<int> ParseScopeIds(string? scopeValue)
    {
        var ids = new List<int>();

        // Blank input returns an empty list rather than throwing, and Expand decides whether
        // emptiness is an error for the scope.
        if (string.IsNullOrWhiteSpace(scopeValue))
        {
            return ids;
        }

        // ScopeValue 形如 "1,3,7"：空项跳过，非数字项视为数据错误，直接抛出，而不是悄悄错推送。
        foreach (var raw in scopeValue.Split(','))
        {
            var trimmed = raw.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            // int.TryParse accepts a leading sign, so "-3" becomes an id. A number outside the int
            // range fails to parse and throws like any other bad entry.
            if (!int.TryParse(trimmed, out var id))
            {
                throw new ArgumentException(
                    $"推送范围值包含无法解析的 Id：\"{trimmed}\"（scopeValue=\"{scopeValue}\"）。",
                    nameof(scopeValue));
            }

            // Duplicate ids are kept; the Contains filters in Expand make them harmless.
            ids.Add(id);
        }

        return ids;
    }
}
