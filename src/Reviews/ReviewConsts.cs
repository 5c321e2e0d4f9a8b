/*
 * The states of a review ticket and the kinds of action recorded on it. InReview is the name the
 * duplicate-ticket guard uses for the open state, Pending.
 */
namespace RenraTia.Reviews;

public enum ReviewTicketStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Withdrawn = 3,

    /// <summary>Same as <see cref="Pending"/>.</summary>
    InReview = Pending
}

public enum ReviewActionType
{
    Submit = 0,
    Approve = 1,
    Reject = 2,
    Withdraw = 3
}
