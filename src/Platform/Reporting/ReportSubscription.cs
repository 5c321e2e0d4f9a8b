using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Reporting;

/// <summary>
/// 报表订阅：把"定时跑某个报表并投递给收件人"落库为一个实体。
///
/// <para>
/// 时间、邮箱、启用状态统一收在本实体里；Cron 表达式采用 5 段式（分 时 日 月 周）。
/// </para>
/// </summary>
public class ReportSubscription : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>给人看的订阅名，"每周一早 9 点推送库存汇总到研发群"。</summary>
    public string Name { get; set; } = null!;

    /// <summary>要跑哪个报表提供者（如 device / mqtt / message）。</summary>
    public string ProviderKey { get; set; } = null!;

    /// <summary>5 段 Cron 表达式（分 时 日 月 周），如 "0 9 * * 1" 周一 09:00。</summary>
    public string CronExpression { get; set; } = null!;

    /// <summary>下发时带给 provider 的 Filter（原样 JSON 字符串，由 provider 自己解析）。</summary>
    public string? FilterText { get; set; }

    /// <summary>收件邮箱，逗号/分号/空白分隔。</summary>
    public string? Recipients { get; set; }

    /// <summary>哪个用户的身份去跑这次报表。一个订阅固定绑一个用户。</summary>
    public Guid OwnerUserId { get; set; }

    /// <summary>上次跑完时间。null 表示从未执行过。</summary>
    public DateTime? LastRunTime { get; set; }

    /// <summary>下次计划执行时间，每次跑完后写回。</summary>
    public DateTime? NextRunTime { get; set; }

    /// <summary>累计执行次数（不区分成功失败，便于看订阅是否一直在跑）。</summary>
    public int RunCount { get; set; }

    /// <summary>最近一次执行的简报（最多 512 字符）。</summary>
    public string? LastResult { get; set; }

    public bool IsEnabled { get; set; } = true;

    protected ReportSubscription() { }

    /// <summary>
    /// Performs no validation: the cron text is stored unparsed and the run fields start empty,
    /// with NextRunTime null until the first MarkRun writes it.
    /// </summary>
    public ReportSubscription(Guid id,
                              string name,
                              string providerKey,
                              string cronExpression,
                              Guid ownerUserId,
                              string? filterText = null,
                              string? recipients = null,
                              bool isEnabled = true) : base(id)
    {
        Name = name;
        ProviderKey = providerKey;
        CronExpression = cronExpression;
        OwnerUserId = ownerUserId;
        FilterText = filterText;
        Recipients = recipients;
        IsEnabled = isEnabled;
    }

    /// <summary>把 <see cref="Recipients"/> 字段切成去重后的邮箱列表，
    /// 供各调用方复用同一解析口径。</summary>
    public static IReadOnlyList<string> SplitRecipients(string? raw)
        => raw.IsNullOrWhiteSpace()
            ? Array.Empty<string>()
            : raw!.Split(new[] { ',', ';', '，', '；', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                  .Select(x => x.Trim())
                  .Where(x => x.Contains('@') && x.IndexOf('@') > 0 && x.LastIndexOf('.') > x.IndexOf('@'))
                  .Distinct(StringComparer.OrdinalIgnoreCase)
                  .ToList();

    /// <summary>
    /// Counts every run, successful or not, and caps the summary at 512 characters, so a
    /// 600-character result keeps its first 512; it expects a non-null result.
    /// </summary>
    public void MarkRun(DateTime runTime, DateTime? nextRunTime, string result)
    {
        LastRunTime = runTime;
        NextRunTime = nextRunTime;
        RunCount += 1;
        LastResult = result.Length > 512 ? result[..512] : result;
    }
}
