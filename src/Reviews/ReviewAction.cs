/*
 * Record of one operation on a review ticket, such as the step-0 submit action that ReviewManager
 * adds. Its setters are private, so it does not change after construction. The operator name is
 * required and at most 64 characters, checked untrimmed. A blank remark becomes null, and other
 * remarks are trimmed.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Reviews;

/// <summary>
/// 审核判定/流转记录 ReviewAction。
/// </summary>
public class ReviewAction : CreationAuditedEntity<Guid>
{
    public Guid TicketId { get; private set; }
    public ReviewActionType ActionType { get; private set; }
    public int Step { get; private set; }
    public Guid OperatorId { get; private set; }
    public string OperatorName { get; private set; } = null!;
    public string? Remark { get; private set; }

    private ReviewAction()
    {
    }

    public ReviewAction(
        Guid id,
        Guid ticketId,
        ReviewActionType actionType,
        int step,
        Guid operatorId,
        string operatorName,
        string? remark) : base(id)
    {
        TicketId = ticketId;
        ActionType = actionType;
        Step = step;
        OperatorId = operatorId;
        OperatorName = Check.NotNullOrWhiteSpace(operatorName, nameof(operatorName),
            maxLength: 64);
        Remark = string.IsNullOrWhiteSpace(remark) ? null : remark.Trim();
    }
}
