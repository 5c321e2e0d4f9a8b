/*
 * Records one step of one leave request's approval run, with its name and role copied from a chain
 * step configuration. Each step starts pending and ends in exactly one of Approved, Rejected or
 * Skipped. Approve and Reject record who decided and when through Decide, while Skip records only
 * a reason.
 */
using System;
using RenraTia.Education.Approval;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 请假审批步骤（审批链快照）。新建时为待审批状态。
/// 租户级（IMultiTenant）。
/// </summary>
public class LeaveApprovalStep : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid LeaveId { get; private set; }

    /// <summary>从 0 开始的步骤序号。</summary>
    public int StepIndex { get; private set; }

    public string StepName { get; private set; }

    /// <summary>审批人角色。</summary>
    public string? RoleName { get; private set; }

    public LeaveApprovalStepStatus Status { get; private set; }
    public Guid? ApproverUserId { get; private set; }
    public string? ApproverUserName { get; private set; }
    public DateTime? DecideTime { get; private set; }
    public string? Remark { get; private set; }

    private LeaveApprovalStep() { }

    public LeaveApprovalStep(
        Guid id,
        Guid? tenantId,
        Guid leaveId,
        int stepIndex,
        LeaveApprovalStepConfig config)
        : base(id)
    {
        TenantId = tenantId;
        this.LeaveId = leaveId;
        this.StepIndex = stepIndex;
        // config.Name must be non-blank and at most 32 characters; the chain store's Normalize
        // already keeps stored names within that limit.
        this.StepName = Check.NotNullOrWhiteSpace(config.Name, nameof(config.Name), maxLength: 32);
        this.RoleName = string.IsNullOrWhiteSpace(config.RoleName) ? null : config.RoleName.Trim();
        this.Status = LeaveApprovalStepStatus.PendingApproval;
    }

    // ========== 状态机 ==========

    public void Approve(Guid approverUserId, string approverUserName, string? remark, DateTime time)
    {
        this.EnsurePending();
        this.Status = LeaveApprovalStepStatus.Approved;
        this.Decide(approverUserId, approverUserName, remark, time);
    }

    public void Reject(Guid approverUserId, string approverUserName, string? remark, DateTime time)
    {
        // The reason check runs before the pending check. So a blank remark on an already decided
        // step reports the missing reason rather than the wrong status.
        if (string.IsNullOrWhiteSpace(remark))
        {
            throw new BusinessException("RenraTia:Education:LeaveRejectReasonRequired");
        }

        this.EnsurePending();
        this.Status = LeaveApprovalStepStatus.Rejected;
        this.Decide(approverUserId, approverUserName, remark, time);
    }

    /// <summary>
    /// 跳过尚未决定的步骤。仅待审批状态生效，终态幂等。
    /// 不记录 ApproverUser，仅 Status=Skipped + 说明 Remark。
    /// </summary>
    public void Skip(string? reason)
    {
        // Decided or already skipped steps are left unchanged. Calling Skip on every remaining
        // step of a run is therefore harmless even after some steps were decided.
        if (this.Status != LeaveApprovalStepStatus.PendingApproval) return;
        this.Status = LeaveApprovalStepStatus.Skipped;
        this.Remark = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
    }

    private void Decide(Guid approverUserId, string approverUserName, string? remark, DateTime time)
    {
        this.ApproverUserId = approverUserId;
        this.ApproverUserName = approverUserName;
        this.DecideTime = time;
        // A blank remark is stored as null; the approver name is stored as given.
        this.Remark = string.IsNullOrWhiteSpace(remark) ? null : remark.Trim();
    }

    private void EnsurePending()
    {
        if (this.Status != LeaveApprovalStepStatus.PendingApproval)
        {
            // The step name and current status are attached to the exception data for the error
            // message.
            throw new BusinessException("RenraTia:Education:LeaveStepNotPending")
                .WithData("stepName", this.StepName)
                .WithData("status", this.Status.ToString());
        }
    }
}
