/*
 * Decides, from attendance status, lesson length, billing type and unit price, whether one lesson
 * consumes balance and how much. Policies are set through init properties, and Evaluate only reads
 * them. One instance can therefore serve many lessons, returning a fresh ConsumptionDecision each
 * time.
 */
using System;

namespace RenraTia.Education;

/// <summary>
/// 消课规则（纯函数）：按考勤状态 × 课堂时长 × 报名计费类型决定是否消课及消课量。
/// 无状态、无副作用，可脱离容器与数据库单测构造验证；规则来自租户消课规则项，由应用层组装。
/// 业务规则3：课时类型（线下个性化）按 30/45/60/90 分钟折算课时数。
/// </summary>
public sealed class ConsumptionRules
{
    /// <summary>计费单位：按课次 / 按课时。</summary>
    public ConsumptionDeductUnitKind DeductUnit { get; init; }

    /// <summary>课折算标准（分钟/课时），默认 45 分钟。</summary>
    public int UnitMinutes { get; init; } = 45;

    /// <summary>扣课时点（当前仅课堂正常结束后扣，预约/签到扣属远期增强）。</summary>
    public ConsumptionDeductTimingKind DeductTiming { get; init; }

    /// <summary>缺勤是否消课。</summary>
    public AbsencePolicyKind Absence { get; init; }

    /// <summary>请假是否消课（业务规则1：默认不消课）。</summary>
    public LeavePolicyKind Leave { get; init; }

    /// <summary>补课是否消课（默认不消课）。</summary>
    public MakeupPolicyKind Makeup { get; init; }

    /// <summary>课余额不足预警阈值（课次/课时单位）。</summary>
    public int BalanceAlertThreshold { get; init; } = 3;

    /// <summary>课次有效期策略（过期本阶段只提示）。</summary>
    public ExpiryPolicyKind Expiry { get; init; }

    /// <summary>手动调课是否必须审批通过后才改余额（业务规则4：手动新增课记录必须审批通过后才消课）。</summary>
    public bool ManualAdjustRequiresApproval { get; init; } = true;

    /// <summary>
    /// 决策：给定考勤状态、课堂分钟数、报名计费类型与单价，返回本次是否消课及消课量；
    /// 课时类型不走此规则（业务规则3：报名时消课量已算好），返回不消课。
    /// </summary>
    public ConsumptionDecision Evaluate(
        AttendanceStatus status,
        int lessonMinutes,
        CourseBillingType billingType,
        decimal unitPrice)
    {
        var decision = new ConsumptionDecision();
        // ClassByHours returns the default decision, so Consume is false and both quantities are
        // 0.
        if (billingType == CourseBillingType.ClassByHours)
        {
            return decision;
        }

        // A unit below 1 falls back to 45 minutes, which keeps the division below from using zero.
        var unit = UnitMinutes < 1 ? 45 : UnitMinutes;
        // By hours, minutes round up to whole units with a minimum of 1: 100 minutes at 45 gives
        // ceil(2.22) = 3, and 0 minutes still gives 1. By sessions, every lesson counts as 1.
        var units = DeductUnit == ConsumptionDeductUnitKind.ByHours
            ? Math.Max(1, (int)Math.Ceiling(lessonMinutes / (double)unit))
            : 1;

        // Normal attendance always consumes. Makeup, absence and leave consume only when their
        // policy is Consume, and any other status consumes nothing.
        var consumeUnits = status switch
        {
            AttendanceStatus.Normal => units,
            AttendanceStatus.Makeup => Makeup == MakeupPolicyKind.Consume ? units : 0,
            AttendanceStatus.Absent => Absence == AbsencePolicyKind.Consume ? units : 0,
            AttendanceStatus.Leave => Leave == LeavePolicyKind.Consume ? units : 0,
            _ => 0
        };

        if (consumeUnits <= 0)
        {
            return decision;
        }

        decision.Consume = true;
        decision.Sessions = consumeUnits;

        // The amount is units times price, rounded away from zero: 3 × 33.335 = 100.005 becomes
        // 100.01. It is filled in for every billing type that reaches this line.
        decision.Amount = decimal.Round(consumeUnits * unitPrice, 2, MidpointRounding.AwayFromZero);

        return decision;
    }
}

/// <summary>一次消课判定结果。</summary>
public sealed class ConsumptionDecision
{
    public bool Consume { get; set; }

    /// <summary>课次类型消减课次（计课次 & 课时类型消减课次；按课时类型下由课次折算得出）。</summary>
    public int Sessions { get; set; }

    /// <summary>储值类型消减金额（单次上课固定扣费）。</summary>
    public decimal Amount { get; set; }
}
