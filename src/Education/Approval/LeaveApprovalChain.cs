/*
 * The leave approval chain as stored in the JSON setting RenraTia.LeaveApproval.ChainJson: an
 * on/off switch and the ordered steps, each with a name and an optional approver role.
 */
using System.Collections.Generic;

namespace RenraTia.Education.Approval;

/// <summary>Leave approval chain (JSON).</summary>
public class LeaveApprovalChain
{
    public bool IsEnabled { get; set; }

    public List<LeaveApprovalStepConfig>? Steps { get; set; }
}

/// <summary>One configured step of the chain.</summary>
public class LeaveApprovalStepConfig
{
    public string Name { get; set; } = default!;

    public string? RoleName { get; set; }

    public bool IsEnabled { get; set; }
}
