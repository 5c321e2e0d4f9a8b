/*
 * One approver slot of a review ticket, numbered from 1, whose approver user may be absent. A step
 * below 1 throws the same InvalidStepCount error used for bad step counts. The private constructor
 * serves ORM loading.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities;

namespace RenraTia.Reviews;

/// <summary>
/// 审核步骤定义（ApproverUserId 可空）。
/// </summary>
public class ReviewStep : Entity<Guid>
{
    public Guid TicketId { get; private set; }
    public int Step { get; private set; }
    public Guid? ApproverUserId { get; private set; }
    public string? ApproverName { get; private set; }

    private ReviewStep() { }

    public ReviewStep(
        Guid id,
        Guid ticketId,
        int step,
        Guid? approverUserId,
        string? approverName) : base(id)
    {
        TicketId = ticketId;
        if (step < 1)
        {
            throw new BusinessException("RenraTia:Review:InvalidStepCount")
                .WithData("max", 10);
        }

        Step = step;
        ApproverUserId = approverUserId;
        ApproverName = approverName;
    }
}
