/*
 * Models a review ticket that moves through a fixed number of sequential steps, from step 1 up to
 * StepCount, and ends as Approved, Rejected or Withdrawn. The constructor checks text lengths and
 * the step count, then starts the ticket as Pending at step 1. Approve, Reject and Withdraw each
 * require the Pending state through EnsurePending. Each then appends a ReviewAction that records
 * the step it acted on, so Actions holds the ticket's history. Once a ticket reaches a final
 * status, every further action throws.
 */
using System;
using System.Collections.Generic;
using RenraTia.Reviews;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Reviews;

public class ReviewTicket : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    public string TicketNo { get; private set; } = default!;

    public string BizType { get; private set; } = default!;

    public string BizKey { get; private set; } = default!;

    public string Title { get; private set; } = default!;

    public string? Summary { get; private set; }

    public Guid SubmitterId { get; private set; }

    public string SubmitterName { get; private set; } = default!;

    public int StepCount { get; private set; }

    public int CurrentStep { get; private set; }

    public ReviewTicketStatus Status { get; private set; }

    public DateTime? CompletedTime { get; private set; }

    public List<ReviewStep> Steps { get; private set; } = new();

    public List<ReviewAction> Actions { get; private set; } = new();

    private ReviewTicket()
    {
    }

    public ReviewTicket(
        Guid id,
        Guid? tenantId,
        string ticketNo,
        string bizType,
        string bizKey,
        string title,
        string? summary,
        Guid submitterId,
        string submitterName,
        int stepCount) : base(id)
    {
        TenantId = tenantId;
        TicketNo = Check.NotNullOrWhiteSpace(ticketNo, nameof(ticketNo), 32);
        BizType = Check.NotNullOrWhiteSpace(bizType, nameof(bizType), 64);
        BizKey = Check.NotNullOrWhiteSpace(bizKey, nameof(bizKey), 64);
        Title = Check.NotNullOrWhiteSpace(title, nameof(title), 128);
        // A blank or whitespace-only summary is stored as null; any other summary is stored
        // trimmed.
        Summary = summary.IsNullOrWhiteSpace() ? null : summary!.Trim();
        SubmitterId = submitterId;
        SubmitterName = Check.NotNullOrWhiteSpace(submitterName, nameof(submitterName), 64);

        // Only 1 to 10 steps are accepted; a value such as 0 or 11 throws, with the maximum of 10
        // attached to the exception data.
        if (stepCount < 1 || stepCount > 10)
        {
            throw new BusinessException("RenraTia:Review:InvalidStepCount")
                .WithData("max", 10);
        }

        StepCount = stepCount;
        CurrentStep = 1;
        Status = ReviewTicketStatus.Pending;
    }

    public bool IsPending => Status == ReviewTicketStatus.Pending;

    /// <summary>指定用户是否为当前步审批人（仅 Pending 态有意义）。</summary>
    public bool IsStepApprover(Guid userId)
    {
        if (!IsPending) return false;
        // Looks for the step record whose Step equals CurrentStep; if Steps holds no such record,
        // current is null and the comparison returns false.
        var current = Steps.Find(x => x.Step == CurrentStep);
        return current?.ApproverUserId == userId;
    }

    /// <summary>通过当前步；未到最后一步时流转到下一步。</summary>
    public bool Approve(Guid actionId, Guid operatorId, string operatorName, string? remark, DateTime time)
    {
        EnsurePending("RenraTia:Review:AlreadyCompleted");

        // The action is recorded before CurrentStep advances, so it names the step that was
        // approved rather than the next one.
        Actions.Add(new ReviewAction(actionId, Id, ReviewActionType.Approve, CurrentStep, operatorId, operatorName,
            remark));

        // With StepCount 3, approvals at steps 1 and 2 move the ticket to steps 2 and 3; the
        // approval at step 3 sets Approved and stamps CompletedTime. The method always returns
        // true, and any failure surfaces as an exception.
        if (CurrentStep < StepCount)
        {
            CurrentStep += 1;
            return true;
        }

        // 最后一步通过 → 整单通过
        Status = ReviewTicketStatus.Approved;
        CompletedTime = time;
        return true;
    }

    public bool Reject(Guid actionId, Guid operatorId, string operatorName, string remark, DateTime time)
    {
        // The remark must be non-blank and at most 512 characters. This is checked before the
        // state, so a blank remark throws even on a ticket that is already completed.
        Check.NotNullOrWhiteSpace(remark, nameof(remark), 512);
        EnsurePending("RenraTia:Review:AlreadyCompleted");

        Actions.Add(new ReviewAction(actionId, Id, ReviewActionType.Reject, CurrentStep, operatorId, operatorName,
            remark));
        Status = ReviewTicketStatus.Rejected;
        CompletedTime = time;
        return true;
    }

    public bool Withdraw(Guid actionId, Guid operatorId, string operatorName, DateTime time)
    {
        EnsurePending("RenraTia:Review:CannotWithdraw");

        Actions.Add(new ReviewAction(actionId, Id, ReviewActionType.Withdraw, CurrentStep, operatorId, operatorName,
            null));
        Status = ReviewTicketStatus.Withdrawn;
        CompletedTime = time;
        return true;
    }

    /// <summary>
    /// Shared guard for all three actions. Each caller passes its own error code, and the ticket
    /// number and current status are attached to the exception data.
    /// </summary>
    private void EnsurePending(string errorCode)
    {
        if (!IsPending)
        {
            throw new BusinessException(errorCode)
                .WithData("ticketNo", TicketNo)
                .WithData("status", Status.ToString());
        }
    }
}
