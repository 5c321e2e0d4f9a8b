/*
 * Reviews: opening a ticket through ReviewManager and deciding it step by step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Reviews;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace RenraTia.Tests.Reviews;

[Collection(AppCollection.Name)]
public class ReviewsTests
{
    private readonly RenraTiaFixture _fixture;

    public ReviewsTests(RenraTiaFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Pads each approver name with spaces so the tests can check that stored names are trimmed;
    /// each step gets a fresh approver id.
    /// </summary>
    private static (Guid?, string?)[] Steps(int count) =>
        Enumerable.Range(1, count).Select(i => ((Guid?)Guid.NewGuid(), (string?)$" approver {i} ")).ToArray();

    /// <summary>
    /// Opens a Refund ticket through ReviewManager for the given business key, with a fresh
    /// submitter id and the requested number of steps, two by default.
    /// </summary>
    private Task<ReviewTicket> OpenAsync(Guid tenantId, string bizKey, int steps = 2) =>
        _fixture.Get<ReviewManager>().CreateAsync(tenantId, "Refund", bizKey, Guid.NewGuid(), "submitter", Steps(steps));

    [Fact]
    public async Task Opening_a_ticket_numbers_it_and_records_steps_and_the_submit()
    {
        var tenantId = Guid.NewGuid();
        using (_fixture.Tenant(tenantId))
        {
            var ticket = await OpenAsync(tenantId, Guid.NewGuid().ToString("N"), 3);
            var next = await OpenAsync(tenantId, Guid.NewGuid().ToString("N"));

            // Ticket numbers are RVT followed by at least four digits, and a ticket opened later
            // in the same tenant gets a larger number.
            Assert.Matches("^RVT[0-9]{4,}$", ticket.TicketNo);
            Assert.True(long.Parse(next.TicketNo[3..]) > long.Parse(ticket.TicketNo[3..]));
            var stored = await _fixture.Get<IRepository<ReviewTicket, Guid>>().GetAsync(ticket.Id);
            // The stored ticket keeps the tenant, a title of "[Refund] " plus the business key,
            // Pending status and step 1; steps keep trimmed approver names in step order, and
            // opening records exactly one Submit action.
            Assert.Equal((tenantId, $"[Refund] {ticket.BizKey}", ReviewTicketStatus.Pending, 1), (stored.TenantId!.Value, stored.Title, stored.Status, stored.CurrentStep));
            Assert.Equal(new[] { "approver 1", "approver 2", "approver 3" }, stored.Steps.OrderBy(x => x.Step).Select(x => x.ApproverName));
            Assert.Equal(ReviewActionType.Submit, Assert.Single(stored.Actions).ActionType);
        }
    }

    [Fact]
    public async Task Step_count_and_one_open_ticket_per_business_key_across_tenants_are_enforced()
    {
        var bizKey = Guid.NewGuid().ToString("N");
        // Both 0 and 11 steps are refused with InvalidStepCount and open nothing, so the shared
        // business key is still free when tenant A uses it below.
        foreach (var count in new[] { 0, 11 })
        {
            var ex = await Assert.ThrowsAsync<BusinessException>(() => OpenAsync(Guid.NewGuid(), bizKey, count));
            Assert.Equal("RenraTia:Review:InvalidStepCount", ex.Code);
        }

        var tenantA = Guid.NewGuid();
        ReviewTicket first;
        using (_fixture.Tenant(tenantA))
        {
            first = await OpenAsync(tenantA, bizKey);
        }

        var tenantB = Guid.NewGuid();
        using (_fixture.Tenant(tenantB))
        {
            // The one-open-ticket rule spans tenants: tenant B cannot open a ticket for a key that
            // tenant A still has pending.
            var ex = await Assert.ThrowsAsync<BusinessException>(() => OpenAsync(tenantB, bizKey));
            Assert.Equal("RenraTia:Review:DuplicateOpenTicket", ex.Code);
        }

        using (_fixture.Tenant(tenantA))
        {
            // The submitter withdraws the pending ticket and it is saved under tenant A's scope,
            // which frees the key for tenant B.
            first.Withdraw(Guid.NewGuid(), first.SubmitterId, "submitter", DateTime.UtcNow);
            await _fixture.Get<IRepository<ReviewTicket, Guid>>().UpdateAsync(first, true);
        }

        using (_fixture.Tenant(tenantB))
        {
            Assert.True((await OpenAsync(tenantB, bizKey)).IsPending);
        }
    }

    [Fact]
    public async Task Deciding_a_ticket_approves_step_by_step_rejects_with_a_remark_and_refuses_once_completed()
    {
        var tenantId = Guid.NewGuid();
        using (_fixture.Tenant(tenantId))
        {
            var ticket = await OpenAsync(tenantId, Guid.NewGuid().ToString("N"));
            // IsStepApprover recognises step 1's approver; that approval moves the ticket to step
            // 2 while it stays Pending, and approving the last step sets Approved and
            // CompletedTime.
            var approver = ticket.Steps.Single(x => x.Step == 1).ApproverUserId!.Value;
            Assert.True(ticket.IsStepApprover(approver));
            ticket.Approve(Guid.NewGuid(), approver, "a1", null, DateTime.UtcNow);
            Assert.Equal((2, ReviewTicketStatus.Pending), (ticket.CurrentStep, ticket.Status));
            ticket.Approve(Guid.NewGuid(), Guid.NewGuid(), "a2", "ok", DateTime.UtcNow);
            Assert.Equal(ReviewTicketStatus.Approved, ticket.Status);
            Assert.NotNull(ticket.CompletedTime);
            // A completed ticket refuses both Reject, with AlreadyCompleted, and Withdraw, with
            // CannotWithdraw.
            Assert.Equal("RenraTia:Review:AlreadyCompleted",
                Assert.Throws<BusinessException>(() => ticket.Reject(Guid.NewGuid(), Guid.NewGuid(), "a2", "late", DateTime.UtcNow)).Code);
            Assert.Equal("RenraTia:Review:CannotWithdraw",
                Assert.Throws<BusinessException>(() => ticket.Withdraw(Guid.NewGuid(), Guid.NewGuid(), "s", DateTime.UtcNow)).Code);

            var other = await OpenAsync(tenantId, Guid.NewGuid().ToString("N"));
            // Rejecting needs a remark that is not blank; the remark is trimmed before it is
            // stored on the last action.
            Assert.ThrowsAny<ArgumentException>(() => other.Reject(Guid.NewGuid(), Guid.NewGuid(), "a1", " ", DateTime.UtcNow));
            other.Reject(Guid.NewGuid(), Guid.NewGuid(), "a1", " not complete ", DateTime.UtcNow);
            Assert.Equal(ReviewTicketStatus.Rejected, other.Status);
            Assert.Equal("not complete", other.Actions.Last().Remark);
        }
    }
}
