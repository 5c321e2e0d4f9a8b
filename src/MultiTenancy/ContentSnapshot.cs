/*
 * Carries one publish run's data from the central site: the scope that produced it, the content
 * version, the textbook and subject id arrays, and the entity lists. These mirror what
 * ContentPublishScopeExpander returns. All collections start empty rather than null, so a new
 * snapshot can be read without null checks.
 */
using System;
using System.Collections.Generic;
using RenraTia.TextbookInfo;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 主站一次推送的内容数据快照：推送范围（ScopeType + ScopeValue）、内容版本，
/// 以及本次要推送的完整出版社 / 科目 / 教材 / 册 / 单元列表。
/// </summary>
public class ContentSnapshot
{
    /// <summary>
    /// 本次推送的内容版本，默认为空字符串，不为 null。
    /// </summary>
    public string ContentVersion { get; set; } = string.Empty;

    public ContentPublishScopeType ScopeType { get; set; }

    /// <summary>
    /// 推送时使用的范围值：按科目或按教材推送时为以逗号分隔的 Id（如 "1,3,7"）。
    /// </summary>
    public string? ScopeValue { get; set; }

    /// <summary>本次推送涉及的教材 Id。</summary>
    public int[] TextbookIds { get; set; } = Array.Empty<int>();

    /// <summary>本次推送涉及的科目 Id。</summary>
    public int[] SubjectIds { get; set; } = Array.Empty<int>();

    /// <summary>
    /// 本次推送的出版社。
    /// </summary>
    public List<PublishingHouse> PublishingHouses { get; set; } = new();

    /// <summary>
    /// 本次推送的科目。
    /// </summary>
    public List<Subject> Subjects { get; set; } = new();

    /// <summary>
    /// 本次推送的教材。
    /// </summary>
    public List<Textbook> Textbooks { get; set; } = new();

    /// <summary>
    /// 本次推送的册。
    /// </summary>
    public List<Volume> Volumes { get; set; } = new();

    /// <summary>
    /// 本次推送的单元。
    /// </summary>
    public List<Unit> Units { get; set; } = new();

    /// <summary>
    /// There is no default here, so TakenAt is DateTime.MinValue until the producer assigns it.
    /// </summary>
    public DateTime TakenAt { get; set; }
}
