/*
 * Decides, sample by sample, whether a metric threshold breach should raise an alert, clear one,
 * or stay quiet. Evaluate receives only whether the current sample violates and the current time;
 * comparing a sample value with Threshold happens in the caller. The streak count, alerting flag
 * and last alert time live on the entity, so they carry over between calls only while the same
 * entity or its saved state is used.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities;

namespace RenraTia.Platform.Monitoring;

/// <summary>
/// 指标报警规则（平台级）。每次采样后按此阈值判定违规；
/// 用<b>一次性</b>(one-shot) + <b>收敛等待</b>防刷屏：连续 <see cref="ConsecutivePoints"/> 个采样点都违规
/// 才报警（滤掉瞬时毛刺），报警期间状态 <see cref="IsAlerting"/>=true 直到恢复，
/// 期间即便再次违规也<b>不重复通知</b>（一次性），并叠加冷却期 <see cref="CooldownMinutes"/> 作兜底。
/// 纯领域逻辑放在 <see cref="Evaluate"/>（在采样线程里串行调用，用普通 <c>int/bool</c> 字段，无需并发原语），
/// 便于单元测试。
/// </summary>
public class MetricAlertRule : AggregateRoot<Guid>
{
    /// <summary>规则名（如「CPU 过高」）。</summary>
    public string Name { get; protected set; } = null!;

    /// <summary>监控哪个指标。</summary>
    public MetricAlertKind MetricKind { get; protected set; }

    /// <summary>阈值。</summary>
    public double Threshold { get; protected set; }

    /// <summary>连续几个采样点违规才报警（收敛 / 去抖）。</summary>
    public int ConsecutivePoints { get; protected set; }

    /// <summary>冷却期（分钟）：报警后至少间隔多久才允许再次报警。</summary>
    public int CooldownMinutes { get; protected set; }

    /// <summary>收信人（平台级系统消息）。</summary>
    public Guid? ReceiverUserId { get; protected set; }

    /// <summary>收信邮箱（可选，逗号可分多个）；null = 不发邮件。<br/>
    /// ⚠ 明文存储。</summary>
    public string? EmailReceiver { get; protected set; }

    /// <summary>企业微信群机器人 Webhook URL（可选）；null = 不推。<br/>
    /// ⚠ 明文存储同 <see cref="EmailReceiver"/>：Webhook 即凭证（谁拿到谁能往该群发消息）。</summary>
    public string? WeComWebhook { get; protected set; }

    /// <summary>是否启用。</summary>
    public bool IsEnabled { get; protected set; }

    /// <summary>当前连续违规计数（任一未违规即归零）。</summary>
    public int ConsecutiveViolations { get; protected set; }

    /// <summary>是否正处于报警状态（采样从违规回到正常时由 <see cref="Evaluate"/> 置回 false）。</summary>
    public bool IsAlerting { get; protected set; }

    /// <summary>上次报警时间（冷却判定）。</summary>
    public DateTime? LastAlertTime { get; protected set; }

    protected MetricAlertRule() { }

    /// <summary>构造报警规则；计数/状态初始化为 0/false。</summary>
    public MetricAlertRule(Guid id, string name, MetricAlertKind metricKind, double threshold,
        int consecutivePoints = 3, int cooldownMinutes = 60, Guid? receiverUserId = null,
        bool isEnabled = true, string? emailReceiver = null, string? weComWebhook = null)
        : base(id)
    {
        // There are no range checks. A ConsecutivePoints of 0 or less lets the first violation
        // alert, and a cooldown of 0 or less does not block.
        Name = name;
        MetricKind = metricKind;
        Threshold = threshold;
        ConsecutivePoints = consecutivePoints;
        CooldownMinutes = cooldownMinutes;
        ReceiverUserId = receiverUserId;
        // Blank email or webhook values are stored as null, so 'not configured' has one
        // representation.
        EmailReceiver = emailReceiver.IsNullOrWhiteSpace() ? null : emailReceiver!.Trim();
        WeComWebhook = weComWebhook.IsNullOrWhiteSpace() ? null : weComWebhook!.Trim();
        IsEnabled = isEnabled;
    }

    /// <summary>设置可修改的配置字段。</summary>
    public MetricAlertRule SetDetails(string name, MetricAlertKind metricKind, double threshold,
        int consecutivePoints, int cooldownMinutes, Guid? receiverUserId, bool isEnabled,
        string? emailReceiver = null, string? weComWebhook = null)
    {
        // Leaves the count, the alerting flag and the last alert time untouched, so an edit made
        // mid-alert keeps the rule alerting until a normal sample arrives.
        Name = name;
        MetricKind = metricKind;
        Threshold = threshold;
        ConsecutivePoints = consecutivePoints;
        CooldownMinutes = cooldownMinutes;
        ReceiverUserId = receiverUserId;
        EmailReceiver = emailReceiver.IsNullOrWhiteSpace() ? null : emailReceiver!.Trim();
        WeComWebhook = weComWebhook.IsNullOrWhiteSpace() ? null : weComWebhook!.Trim();
        IsEnabled = isEnabled;

        return this;
    }

    /// <summary>依据当前采样是否违规判定是否需要"开始/恢复"报警；去抖 + 一次性 + 冷却在此一次性判定。
    /// 必须在采样线程里串行调用（普通 <c>int/bool</c> 字段，无锁）。
    /// <list type="bullet">
    ///   <item>违规且未在 alerting 且 计数&lt;阈值 → <see cref="MetricAlertDecision.None"/>（还在收敛）</item>
    ///   <item>违规且在 alerting → None（一次性，不重复通知）</item>
    ///   <item>违规且计数≥阈值 且 不 alerting 且 距上次报警&lt;冷却期 → None（冷却兜底）</item>
    ///   <item>违规且计数≥阈值 且 不 alerting 且 冷却满足 → Alert（置 alerting=true）</item>
    ///   <item>未违规且 alerting → Recover（计数归零，置 alerting=false）</item>
    ///   <item>未违规且未 alerting → None</item>
    /// </list>
    /// </summary>
    public MetricAlertDecision Evaluate(bool isViolation, DateTime now)
    {
        if (!isViolation)
        {
            // Any normal sample resets the streak, so three violations broken up by one normal
            // sample never reach a threshold of 3.
            ConsecutiveViolations = 0;
            if (IsAlerting)
            {
                IsAlerting = false;
                return MetricAlertDecision.Recover;
            }

            return MetricAlertDecision.None;
        }

        // The count keeps growing during an alert and during cooldown, so once cooldown has
        // passed, a still-violating sample alerts at once.
        ConsecutiveViolations++;

        // 一次性：已在报警中，绝不重复通知
        if (IsAlerting)
        {
            return MetricAlertDecision.None;
        }

        // With ConsecutivePoints 3, samples violating at 10:00, 10:01 and 10:02 return None, None,
        // then Alert.
        if (ConsecutiveViolations < ConsecutivePoints)
        {
            return MetricAlertDecision.None;
        }

        // Take a 60-minute cooldown: an alert at 10:02, recovery at 10:05, and new violations from
        // 10:06. Every sample before 11:02 returns None, and the first violating sample at or
        // after 11:02 alerts, since 60 < 60 is false.
        if (LastAlertTime.HasValue && (now - LastAlertTime.Value).TotalMinutes < CooldownMinutes)
        {
            return MetricAlertDecision.None;
        }

        // LastAlertTime is set only when an alert is raised, not on recovery, so cooldown counts
        // from the start of the last alert.
        IsAlerting = true;
        LastAlertTime = now;
        return MetricAlertDecision.Alert;
    }
}
