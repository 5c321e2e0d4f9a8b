/*
 * Education: enrolment orders, payments, refunds, finance notices, the leave approval chain, the
 * consumption decision and the entity rules they rest on, through the application's services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Education;
using RenraTia.Education.Approval;
using RenraTia.Platform.Messaging;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.SettingManagement;
using Xunit;

namespace RenraTia.Tests.Education;

/// <summary>
/// Every test that touches the store first switches to a new random tenant, so rows left by earlier
/// tests never show up in its queries. Tests that only build entities never touch the store.
/// </summary>
[Collection(AppCollection.Name)]
public class EducationTests
{
    private readonly RenraTiaFixture _fixture;

    public EducationTests(RenraTiaFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Assert.Throws matches the exact type, so a subclass of BusinessException fails the assert.
    /// Only the error code is compared, not the message.
    /// </summary>
    private static void Code(string code, Action act) =>
        Assert.Equal(code, Assert.Throws<BusinessException>(act).Code);

    private static string E(string name) => "RenraTia:Education:" + name;

    private static ClassEnrollment Enrollment(CourseBillingType type, int sessions = 0, decimal amount = 0m) =>
        new(Guid.NewGuid(), null, Guid.NewGuid(), "Stu", Guid.NewGuid(), "Class", type, sessions, amount,
            DateTime.UtcNow, null, null, null);

    // ---------- J1-J6 orders, payments, seats, refunds, finance notices ----------

    private static async Task CodeAsync(string code, Func<Task> act) =>
        Assert.Equal(code, (await Assert.ThrowsAsync<BusinessException>(act)).Code);

    /// <summary>
    /// The course and class codes are the same on every call, and some tests call this twice. These
    /// tests therefore rely on duplicate codes being accepted within a tenant.
    /// </summary>
    private async Task<CourseClass> ClassAsync(CourseBillingType type, decimal price, int? totalSessions = null)
    {
        var course = new Course(Guid.NewGuid(), null, "CRS1", "Course " + type, type, price, totalSessions, 45, null, null, null, null);
        await _fixture.Get<IRepository<Course, Guid>>().InsertAsync(course, true);
        var klass = new CourseClass(Guid.NewGuid(), null, "CLS1", course.Id, course.Name, "Class " + type, null, 30,
            null, null, null, null, null, null);
        return await _fixture.Get<IRepository<CourseClass, Guid>>().InsertAsync(klass, true);
    }

    private async Task<EnrollmentOrder> OrderAsync(Guid tenantId, Guid? guardianUserId, params EnrollmentOrderItemDraft[] drafts)
    {
        var order = await _fixture.Get<EnrollmentOrderManager>().CreateOrderAsync(tenantId, Guid.NewGuid(), "Stu", default,
            guardianUserId, drafts, DateTime.UtcNow.AddDays(1), new DateTime(2027, 1, 1), null);
        return await _fixture.Get<IRepository<EnrollmentOrder, Guid>>().InsertAsync(order, true);
    }

    private static EnrollmentOrderItemDraft D(Guid classId, int? sessions, decimal? amount) => new(classId, sessions, amount);

    /// <summary>
    /// Returns whether this payment made the order fully paid, together with the enrollments
    /// created in that same call.
    /// </summary>
    private Task<(bool BecamePaid, List<ClassEnrollment> Enrollments)> ConfirmAsync(EnrollmentOrder order, decimal amount) =>
        _fixture.Get<EnrollmentOrderManager>().ConfirmPaymentAsync(order, amount, default, "tx", null, "op", DateTime.UtcNow, null);

    /// <summary>
    /// Message logs are matched by the receiver's id in its string form plus the template code.
    /// </summary>
    private async Task<List<MessageLog>> LogsAsync(Guid receiver, string templateCode) =>
        await _fixture.Get<IRepository<MessageLog, Guid>>().GetListAsync(x => x.Receiver == receiver.ToString() && x.TemplateCode == templateCode);

    [Fact]
    public async Task Create_order_checks_classes_prices_items_and_takes_a_number()
    {
        var tenantId = Guid.NewGuid();
        using var _ = _fixture.Tenant(tenantId);
        var counted = await ClassAsync(CourseBillingType.ClassByCount, 80m, 10);
        var stored = await ClassAsync(CourseBillingType.StoredValue, 500m);

        // The counted item takes the draft's 20 sessions over the course's 10 at the unit price of
        // 80, giving 1600. The stored-value item takes the typed 300 over the list price of 500.
        // Payable: 1600 + 300 = 1900.
        var order = await OrderAsync(tenantId, null, D(counted.Id, 20, null), D(stored.Id, null, 300m));
        // With no typed amount, a stored-value item falls back to the course price, so this
        // order's payable amount is 500.
        var other = await OrderAsync(tenantId, null, D(stored.Id, null, null));
        Assert.StartsWith("EO", order.OrderNo);
        Assert.NotEqual(order.OrderNo, other.OrderNo);
        Assert.Equal((EnrollmentOrderStatus.PendingPayment, 1900m), (order.Status, order.PayableAmount));
        Assert.Equal(new[] { (20, 80m, 1600m), (0, 300m, 300m) }, order.Items.Select(x => (x.Sessions, x.UnitPrice, x.Amount)));
        Assert.Equal(500m, other.PayableAmount);

        var manager = _fixture.Get<EnrollmentOrderManager>();
        Task<EnrollmentOrder> Create(params EnrollmentOrderItemDraft[] drafts) =>
            manager.CreateOrderAsync(tenantId, Guid.NewGuid(), "Stu", default, null, drafts, DateTime.UtcNow, null, null);
        await CodeAsync(E("OrderItemsOverflow"), () => Create(Enumerable.Repeat(new EnrollmentOrderItemDraft(stored.Id, null, null), 11).ToArray()));
        await CodeAsync(E("ClassNotFound"), () => Create(new EnrollmentOrderItemDraft(Guid.NewGuid(), null, null)));
        // The class points at a random course id, so the class is found but its course is not.
        var orphan = await _fixture.Get<IRepository<CourseClass, Guid>>().InsertAsync(new CourseClass(Guid.NewGuid(), null, "CLS2",
            Guid.NewGuid(), "Gone", "Orphan", null, 10, null, null, null, null, null, null), true);
        await CodeAsync(E("CourseNotFound"), () => Create(new EnrollmentOrderItemDraft(orphan.Id, null, null)));
    }

    [Fact]
    public void Pricing_follows_the_billing_type()
    {
        (int, decimal) P(CourseBillingType type, decimal price, int? total, int? sessions, decimal? amount) =>
            EnrollmentOrderManager.ResolvePricing(new Course(Guid.NewGuid(), null, "CRS1", "Course", type, price, total, 45,
                null, null, null, null), new EnrollmentOrderItemDraft(Guid.NewGuid(), sessions, amount));

        // A session package takes the draft's 20 sessions, not the course total of 10. It ignores
        // the typed amount of 5 and keeps the course price of 80 as the unit price.
        Assert.Equal((20, 80m), P(CourseBillingType.SessionPackage, 80m, 10, 20, 5m));
        // A session package needs sessions on the draft even though the course defines a total.
        Code(E("SessionsRequired"), () => P(CourseBillingType.SessionPackage, 80m, 10, null, null));
        // Monthly-with-sessions billing falls back to the course's total of 12 when the draft has
        // no sessions.
        Assert.Equal((12, 80m), P(CourseBillingType.MonthlyWithSessions, 80m, 12, null, null));
        // A zero course price is refused for session billing even when the draft carries an
        // amount.
        Code(E("OrderPriceMissing"), () => P(CourseBillingType.SessionPackage, 0m, 10, 5, 100m));
        // A trial drops the draft's 3 sessions and uses the typed 99 as the price. It must have an
        // amount, as the next line shows.
        Assert.Equal((0, 99m), P(CourseBillingType.Trial, 50m, null, 3, 99m));
        Code(E("AmountRequired"), () => P(CourseBillingType.Trial, 50m, null, null, null));
        // Stored value without a typed amount takes the course price of 500 and drops the
        // sessions.
        Assert.Equal((0, 500m), P(CourseBillingType.StoredValue, 500m, null, 3, null));
        // ClassByHours takes the typed 300 over the course price of 500.
        Assert.Equal((0, 300m), P(CourseBillingType.ClassByHours, 500m, null, null, 300m));
        // With no typed amount and a zero course price, no price can be found.
        Code(E("OrderPriceMissing"), () => P(CourseBillingType.StoredValue, 0m, null, null, null));
    }

    [Fact]
    public async Task Payments_partial_then_full_create_enrollments_and_notify_the_guardian()
    {
        var tenantId = Guid.NewGuid();
        using var _ = _fixture.Tenant(tenantId);
        var counted = await ClassAsync(CourseBillingType.ClassByCount, 80m, 10);
        var stored = await ClassAsync(CourseBillingType.StoredValue, 300m);
        var guardian = Guid.NewGuid();
        // Payable: 10 × 80 + 300 = 1100.
        var order = await OrderAsync(tenantId, guardian, D(counted.Id, 10, null), D(stored.Id, null, null));
        var manager = _fixture.Get<EnrollmentOrderManager>();
        // Enrollments can only be created once the order is fully paid.
        await CodeAsync(E("OrderNotFullyPaid"), () => manager.CreateEnrollmentsForPaidOrderAsync(order));

        // 500 of 1100 leaves the order partly paid, so no enrollment is created yet.
        var first = await ConfirmAsync(order, 500m);
        Assert.False(first.BecamePaid);
        Assert.Empty(first.Enrollments);
        // 600 remain to be paid, so 600.01 goes one cent over.
        await CodeAsync(E("PaymentExceedsPayable"), () => ConfirmAsync(order, 600.01m));
        // Exactly the remaining 600 makes the order paid and creates its enrollments in the same
        // call.
        var second = await ConfirmAsync(order, 600m);
        Assert.True(second.BecamePaid);
        Assert.Equal((EnrollmentOrderStatus.Paid, 1100m, 2), (order.Status, order.PaidAmount, order.Payments.Count));
        // A paid order takes no further payment, however small.
        await CodeAsync(E("OrderNotPayable"), () => ConfirmAsync(order, 1m));

        var saved = await _fixture.Get<IRepository<ClassEnrollment, Guid>>().GetListAsync(x => x.OrderId == order.Id);
        // The session item seeds 10 sessions and no money. The stored-value item seeds 300 and no
        // sessions. The OrderBy relies on ClassByCount sorting before StoredValue in the enum.
        Assert.Equal(
            new[] { (counted.Id, CourseBillingType.ClassByCount, 10, 0m), (stored.Id, CourseBillingType.StoredValue, 0, 300m) },
            saved.OrderBy(x => x.BillingType).Select(x => (x.ClassId, x.BillingType, x.RemainingSessions, x.RemainingAmount)));
        Assert.All(saved, x => Assert.Equal((order.OrderNo, (DateTime?)new DateTime(2027, 1, 1), tenantId), (x.OrderNo, x.ValidTo, x.TenantId!.Value)));
        // Each order item is linked to the enrollment made for it.
        Assert.Equal(saved.Select(x => x.Id).OrderBy(x => x), order.Items.Select(x => x.EnrollmentId!.Value).OrderBy(x => x));
        // Calling again returns nothing, because every item is already marked enrolled, so no
        // duplicate enrollments are made.
        Assert.Empty(await manager.CreateEnrollmentsForPaidOrderAsync(order));

        // There is one notice per confirmed payment. The final one shows the order number and the
        // total paid with two decimals.
        var notices = await LogsAsync(guardian, EnrollmentFinanceNotifier.PaymentSucceededTemplateCode);
        Assert.Equal(2, notices.Count);
        Assert.Contains(notices, x => x.Content!.Contains(order.OrderNo) && x.Content.Contains("1100.00"));
    }

    [Fact]
    public async Task Seats_and_duplicates_count_open_orders_and_live_enrollments()
    {
        var tenantId = Guid.NewGuid();
        using var _ = _fixture.Tenant(tenantId);
        var klass = await ClassAsync(CourseBillingType.StoredValue, 100m);
        var manager = _fixture.Get<EnrollmentOrderManager>();
        // A pending order with two items for this class, plus a second order that is cancelled at
        // once.
        var order = await OrderAsync(tenantId, null, D(klass.Id, null, null), D(klass.Id, null, null));
        (await OrderAsync(tenantId, null, D(klass.Id, null, null))).Cancel("no", DateTime.UtcNow);
        // The pending order counts as one seat even with two items. The cancelled order counts as
        // none.
        Assert.Equal(1, await manager.CountOccupiedSeatsAsync(klass.Id));
        Assert.True(await manager.HasBlockingEnrollmentOrOrderAsync(order.StudentId, klass.Id));
        // The check is per student: another student is not blocked by this order.
        Assert.False(await manager.HasBlockingEnrollmentOrOrderAsync(Guid.NewGuid(), klass.Id));

        // Paying 200 (2 × 100) turns the order into two enrollments. The count is now 2, not 3, so
        // a paid order is counted through its enrollments only.
        var (_, enrollments) = await ConfirmAsync(order, 200m);
        var repository = _fixture.Get<IRepository<ClassEnrollment, Guid>>();
        Assert.Equal(2, await manager.CountOccupiedSeatsAsync(klass.Id));
        // A suspended enrollment still holds its seat, a withdrawn one frees it, so the count
        // drops to 1.
        enrollments[0].Suspend();
        enrollments[1].Withdraw();
        await repository.UpdateAsync(enrollments[0], true);
        await repository.UpdateAsync(enrollments[1], true);
        Assert.Equal(1, await manager.CountOccupiedSeatsAsync(klass.Id));
        // The suspended enrollment still blocks the student from ordering this class again.
        Assert.True(await manager.HasBlockingEnrollmentOrOrderAsync(order.StudentId, klass.Id));
        // Completing the suspended enrollment leaves nothing live, and the paid order no longer
        // blocks.
        enrollments[0].Complete();
        await repository.UpdateAsync(enrollments[0], true);
        Assert.False(await manager.HasBlockingEnrollmentOrOrderAsync(order.StudentId, klass.Id));
    }

    [Fact]
    public async Task Amount_refund_revokes_sessions_withdraws_and_runs_once()
    {
        var tenantId = Guid.NewGuid();
        using var _ = _fixture.Tenant(tenantId);
        var counted = await ClassAsync(CourseBillingType.ClassByCount, 80m, 10);
        var stored = await ClassAsync(CourseBillingType.StoredValue, 300m);
        var guardian = Guid.NewGuid();
        var order = await OrderAsync(tenantId, guardian, D(counted.Id, 10, null), D(stored.Id, null, null));
        var refunds = _fixture.Get<EnrollmentRefundManager>();
        var refundRepository = _fixture.Get<IRepository<EnrollmentRefund, Guid>>();
        Task<EnrollmentRefund> Create(EnrollmentRefundMode mode) =>
            refunds.CreateRefundAsync(tenantId, order.Id, mode, null, null, "moving", null, "op");
        // An unpaid order cannot be refunded.
        await CodeAsync(E("OrderNotRefundable"), () => Create(EnrollmentRefundMode.Amount));
        var (_, enrollments) = await ConfirmAsync(order, 1100m);
        // The refund manager loads the order by id, so the paid state must be saved first.
        await _fixture.Get<IRepository<EnrollmentOrder, Guid>>().UpdateAsync(order, true);
        // A mode value outside the enum is refused.
        await CodeAsync(E("InvalidRefundMode"), () => Create((EnrollmentRefundMode)9));
        await CodeAsync(E("OrderNotFound"), () => refunds.CreateRefundAsync(tenantId, Guid.NewGuid(), EnrollmentRefundMode.Amount, null, null, "r", null, "op"));

        // Amount mode refunds the whole 1100 paid and revokes all 10 remaining sessions.
        // CreateRefundAsync returns an unsaved refund, which the test inserts.
        var refund = await refundRepository.InsertAsync(await Create(EnrollmentRefundMode.Amount), true);
        Assert.StartsWith("ER", refund.RefundNo);
        Assert.Equal((1100m, 10, EnrollmentRefundStatus.Pending), (refund.Amount, refund.SessionsToRevoke, refund.Status));
        // While one refund is open, no second refund may be opened on the same order.
        await CodeAsync(E("RefundDuplicateOpen"), () => Create(EnrollmentRefundMode.Amount));

        // Executing twice returns true and then false, so the second call changes nothing.
        Assert.True(await refunds.ExecuteRefundAsync(refund.Id, "T1"));
        Assert.False(await refunds.ExecuteRefundAsync(refund.Id, "T1"));
        Assert.Equal(EnrollmentRefundStatus.Refunded, (await refundRepository.GetAsync(refund.Id)).Status);
        var reloaded = await _fixture.Get<IRepository<EnrollmentOrder, Guid>>().GetAsync(order.Id);
        Assert.Equal((EnrollmentOrderStatus.Refunded, 1100m), (reloaded.Status, reloaded.RefundedAmount));
        var after = await _fixture.Get<IRepository<ClassEnrollment, Guid>>().GetListAsync(x => x.OrderId == order.Id);
        // A full refund withdraws every enrollment of the order.
        Assert.All(after, x => Assert.Equal(EnrollmentStatus.Withdrawn, x.Status));
        // Sessions were revoked, so the stored-value balance is left as it is (the refund covers it in cash).
        Assert.Equal(new[] { (0, 0m), (0, 300m) }, after.OrderBy(x => x.BillingType).Select(x => (x.RemainingSessions, x.RemainingAmount)));
        // There is one log, for the counted enrollment: −10 sessions, leaving 0. The stored-value
        // enrollment gets no log.
        var logs = await _fixture.Get<IRepository<ConsumptionLog, Guid>>().GetListAsync(x => x.StudentId == order.StudentId);
        Assert.Equal((ConsumptionLogType.Refund, -10, 0), (logs.Single().Type, logs.Single().SessionsDelta, logs.Single().BalanceAfterSessions));
        Assert.Single(await LogsAsync(guardian, EnrollmentFinanceNotifier.RefundSucceededTemplateCode));
        // A fully refunded order cannot be refunded again.
        await CodeAsync(E("OrderNotRefundable"), () => Create(EnrollmentRefundMode.Amount));
    }

    [Fact]
    public async Task Sessions_refund_prices_sessions_and_guards_the_pool_and_the_paid_amount()
    {
        var tenantId = Guid.NewGuid();
        using var _ = _fixture.Tenant(tenantId);
        var counted = await ClassAsync(CourseBillingType.ClassByCount, 80m, 10);
        // 10 sessions at 80, paid in full with 800.
        var order = await OrderAsync(tenantId, null, D(counted.Id, 10, null));
        var (_, enrollments) = await ConfirmAsync(order, 800m);
        await _fixture.Get<IRepository<EnrollmentOrder, Guid>>().UpdateAsync(order, true);
        var refunds = _fixture.Get<EnrollmentRefundManager>();
        Task<EnrollmentRefund> Create(int? sessions, decimal? amount) =>
            refunds.CreateRefundAsync(tenantId, order.Id, EnrollmentRefundMode.Sessions, amount, sessions, "r", null, "op");

        // 11 sessions exceed the 10 remaining.
        await CodeAsync(E("RefundSessionsExceedRemaining"), () => Create(11, null));
        // Sessions mode needs either sessions or an amount.
        await CodeAsync(E("InvalidRefundAmount"), () => Create(null, null));
        // A typed 800.01 is one cent over the 800 paid.
        await CodeAsync(E("RefundExceedsPaid"), () => Create(0, 800.01m));
        // Given only an amount, the refund revokes no sessions.
        var typed = await Create(null, 300m);
        Assert.Equal((300m, 0), (typed.Amount, typed.SessionsToRevoke));

        // Given sessions, the amount is priced from them, 4 × 80 = 320, and the typed 999 is
        // ignored.
        var refund = await _fixture.Get<IRepository<EnrollmentRefund, Guid>>().InsertAsync(await Create(4, 999m), true);
        Assert.Equal((320m, 4), (refund.Amount, refund.SessionsToRevoke));
        Assert.True(await refunds.ExecuteRefundAsync(refund.Id, null));
        var enrollment = await _fixture.Get<IRepository<ClassEnrollment, Guid>>().GetAsync(enrollments[0].Id);
        // 10 − 4 = 6 sessions remain, and a partial refund leaves the enrollment active.
        Assert.Equal((6, EnrollmentStatus.Active), (enrollment.RemainingSessions, enrollment.Status));
        Assert.Equal((EnrollmentOrderStatus.PartiallyRefunded, 320m), (order.Status, order.RefundedAmount));
        // Only 6 sessions remain now, so 7 is refused.
        await CodeAsync(E("RefundSessionsExceedRemaining"), () => Create(7, null));

        // Over two course enrollments the requested sessions are priced as revoked, fullest first.
        var other = await ClassAsync(CourseBillingType.ClassByCount, 50m, 2);
        // 10 × 80 + 2 × 50 = 900.
        var two = await OrderAsync(tenantId, null, D(counted.Id, 10, null), D(other.Id, 2, null));
        await ConfirmAsync(two, 900m);
        await _fixture.Get<IRepository<EnrollmentOrder, Guid>>().UpdateAsync(two, true);
        // The 4 sessions are priced against the enrollment with the most sessions left (10 at 80),
        // giving 320 rather than a mix that includes the 50-priced sessions.
        Assert.Equal(320m, (await refunds.CreateRefundAsync(tenantId, two.Id, EnrollmentRefundMode.Sessions, null, 4, "r", null, "op")).Amount);
    }

    [Fact]
    public async Task Stored_value_refund_zeroes_the_balance()
    {
        var tenantId = Guid.NewGuid();
        using var _ = _fixture.Tenant(tenantId);
        var stored = await ClassAsync(CourseBillingType.StoredValue, 300m);
        var order = await OrderAsync(tenantId, null, D(stored.Id, null, null));
        // The full 300 paid becomes the starting balance.
        var (_, enrollments) = await ConfirmAsync(order, 300m);
        // Spending 100 leaves a balance of 200.
        enrollments[0].Consume(0, 100m);
        await _fixture.Get<IRepository<ClassEnrollment, Guid>>().UpdateAsync(enrollments[0], true);
        var refunds = _fixture.Get<EnrollmentRefundManager>();
        var refund = await _fixture.Get<IRepository<EnrollmentRefund, Guid>>().InsertAsync(
            await refunds.CreateRefundAsync(tenantId, order.Id, EnrollmentRefundMode.Amount, null, null, "r", null, "op"), true);
        // Amount mode refunds the full 300 paid, not the 200 left, and revokes no sessions.
        Assert.Equal((300m, 0), (refund.Amount, refund.SessionsToRevoke));
        Assert.True(await refunds.ExecuteRefundAsync(refund.Id, null));
        var enrollment = await _fixture.Get<IRepository<ClassEnrollment, Guid>>().GetAsync(enrollments[0].Id);
        Assert.Equal((0m, EnrollmentStatus.Withdrawn), (enrollment.RemainingAmount, enrollment.Status));
        var log = (await _fixture.Get<IRepository<ConsumptionLog, Guid>>().GetListAsync(x => x.EnrollmentId == enrollment.Id)).Single();
        // The log records the 200 that was actually taken off the balance, not the 300 refunded.
        Assert.Equal(-200m, log.AmountDelta);
    }

    [Fact]
    public async Task Finance_notices_skip_without_a_guardian_and_never_throw()
    {
        var tenantId = Guid.NewGuid();
        using var _ = _fixture.Tenant(tenantId);
        var notifier = _fixture.Get<EnrollmentFinanceNotifier>();
        var guardian = Guid.NewGuid();
        // The order is built in memory with a guardian and is never saved; the notifier is handed
        // it directly.
        var order = new EnrollmentOrder(Guid.NewGuid(), tenantId, "EO-N", Guid.NewGuid(), "Stu", guardian, 0m, default,
            DateTime.UtcNow, null, null);
        var refund = new EnrollmentRefund(Guid.NewGuid(), tenantId, "ER-N", order.Id, 5m, 2, "r", null, null, null);

        // The refund notice goes to the guardian as an in-app log and names the refund number.
        await notifier.NotifyRefundAsync(order, refund);
        var notice = Assert.Single(await LogsAsync(guardian, EnrollmentFinanceNotifier.RefundSucceededTemplateCode));
        Assert.Contains("ER-N", notice.Content);

        var silent = new EnrollmentOrder(Guid.NewGuid(), tenantId, "EO-S", Guid.NewGuid(), "Stu", null, 0m, default,
            DateTime.UtcNow, null, null);
        // With no guardian on the order, no message is written at all.
        await notifier.NotifyPaymentAsync(silent, 1m, false);
        Assert.Empty(await _fixture.Get<IRepository<MessageLog, Guid>>().GetListAsync(x => x.Content!.Contains("EO-S")));

        // A tenant's own inactive template makes the dispatcher throw; the notice swallows it.
        await _fixture.Get<IRepository<MessageTemplate, Guid>>().InsertAsync(new MessageTemplate(Guid.NewGuid(),
            EnrollmentFinanceNotifier.PaymentSucceededTemplateCode, "off", MessageChannel.InApp, "x", isActive: false), true);
        // The call still returns normally, and no payment log is written for the guardian.
        await notifier.NotifyPaymentAsync(order, 1m, false);
        Assert.Empty(await LogsAsync(guardian, EnrollmentFinanceNotifier.PaymentSucceededTemplateCode));
    }

    // ---------- J7-J8 leave approval chain ----------

    [Fact]
    public async Task Leave_approval_chain_defaults_to_one_step_and_saves_globally()
    {
        // The chain is stored as JSON in a global setting. The finally block clears it so that
        // other tests see the default again.
        var store = _fixture.Get<LeaveApprovalChainStore>();
        var settings = _fixture.Get<ISettingManager>();
        try
        {
            // With nothing saved, the store returns null, and the effective chain falls back to a
            // single default step with no role.
            Assert.Null(await store.GetAsync());
            Assert.Equal(("审批", (string?)null), (await store.GetEffectiveStepsAsync()).Select(x => (x.Name, x.RoleName)).Single());

            LeaveApprovalStepConfig Step(string name, string? role, bool enabled = true) => new() { Name = name, RoleName = role, IsEnabled = enabled };
            // Saving drops the null entry and the blank-named step, leaving three. Names and role
            // names are trimmed, and the disabled step is kept.
            await store.SaveAsync(new LeaveApprovalChain
            {
                IsEnabled = true,
                Steps = new() { null!, Step(" ", "x"), Step(" Head " + new string('x', 40), " head "), Step("Office", "office", false), Step("Principal", null) }
            });
            // A different, random tenant still sees the chain, because it is saved globally.
            using (_fixture.Tenant(Guid.NewGuid()))
            {
                var saved = await store.GetAsync();
                Assert.Equal(3, saved!.Steps!.Count);
                // The effective steps are "Head" plus padding, trimmed and cut to 32 characters
                // with role "head", and then "Principal" (9 characters) with no role. The disabled
                // Office step is left out.
                Assert.Equal(new[] { (32, "head"), (9, (string?)null) },
                    (await store.GetEffectiveStepsAsync()).Select(x => (x.Name.Length, x.RoleName)));
            }

            // If every step is disabled, the effective chain falls back to the single default
            // step.
            await store.SaveAsync(new LeaveApprovalChain { IsEnabled = true, Steps = new() { Step("Office", "office", false) } });
            Assert.Equal("审批", (await store.GetEffectiveStepsAsync()).Single().Name);

            // An enabled chain must have at least one step.
            await CodeAsync("RenraTia:LeaveApprovalChainEmpty", () => store.SaveAsync(new LeaveApprovalChain { IsEnabled = true }));
            // Six steps are refused even though the chain and every step are disabled.
            await CodeAsync("RenraTia:LeaveApprovalChainTooManySteps", () => store.SaveAsync(new LeaveApprovalChain
                { Steps = Enumerable.Range(1, 6).Select(i => Step("S" + i, null, false)).ToList() }));
            // Role names are compared trimmed and without regard to case, so "Teacher" and "
            // teacher" clash.
            await CodeAsync("RenraTia:LeaveApprovalDuplicateRole", () => store.SaveAsync(new LeaveApprovalChain
                { IsEnabled = true, Steps = new() { Step("A", "Teacher"), Step("B", " teacher") } }));
            // A role name of 257 characters is refused.
            await CodeAsync("RenraTia:LeaveApprovalRoleNameTooLong", () => store.SaveAsync(new LeaveApprovalChain
                { IsEnabled = true, Steps = new() { Step("A", new string('r', 257)) } }));

            // Unparseable JSON reads as no chain rather than throwing.
            await settings.SetGlobalAsync("RenraTia.LeaveApproval.ChainJson", "{not json");
            Assert.Null(await store.GetAsync());
        }
        finally
        {
            await settings.SetGlobalAsync("RenraTia.LeaveApproval.ChainJson", null);
        }
    }

    // ---------- J9 consumption decision ----------

    [Theory]
    [InlineData(AttendanceStatus.Normal, ConsumptionDeductUnitKind.ByLesson, 100, CourseBillingType.ClassByCount, true, 1, 33.34)]
    [InlineData(AttendanceStatus.Normal, ConsumptionDeductUnitKind.ByHours, 100, CourseBillingType.StoredValue, true, 3, 100.01)]
    [InlineData(AttendanceStatus.Normal, ConsumptionDeductUnitKind.ByHours, 0, CourseBillingType.ClassByCount, true, 1, 33.34)]
    [InlineData(AttendanceStatus.Makeup, ConsumptionDeductUnitKind.ByLesson, 45, CourseBillingType.ClassByCount, false, 0, 0)]
    [InlineData(AttendanceStatus.Leave, ConsumptionDeductUnitKind.ByLesson, 45, CourseBillingType.ClassByCount, false, 0, 0)]
    [InlineData(AttendanceStatus.Absent, ConsumptionDeductUnitKind.ByLesson, 45, CourseBillingType.ClassByCount, true, 1, 33.34)]
    [InlineData(AttendanceStatus.Normal, ConsumptionDeductUnitKind.ByLesson, 45, CourseBillingType.ClassByHours, false, 0, 0)]
    public void Consumption_rules_decide_by_status_unit_and_billing_type(
        AttendanceStatus status, ConsumptionDeductUnitKind unit, int minutes, CourseBillingType type,
        bool consume, int sessions, decimal amount)
    {
        // Absence consumes by policy; leave and makeup keep the non-consuming default.
        var rules = new ConsumptionRules { DeductUnit = unit, Absence = AbsencePolicyKind.Consume };
        // The unit price of 33.335 rounds to 33.34 for one unit. By hours, 100 minutes gives 3
        // units, and 3 × 33.335 = 100.005 rounds to 100.01. Zero minutes still gives 1 unit.
        // Makeup, leave and a ClassByHours class consume nothing; absence consumes under this
        // policy.
        var decision = rules.Evaluate(status, minutes, type, 33.335m);
        Assert.Equal((consume, sessions, amount), (decision.Consume, decision.Sessions, decision.Amount));
    }

    // ---------- J10 enrolment balance and status ----------

    [Fact]
    public void Enrollment_seeds_and_moves_only_its_billing_types_balance()
    {
        // A count-billed enrollment seeds only its sessions. The amount of 500 is dropped to 0.
        var count = Enrollment(CourseBillingType.ClassByCount, 1, 500m);
        Assert.Equal((1, 0m), (count.RemainingSessions, count.RemainingAmount));
        count.Consume(2, 0m); // overdraw is allowed
        Assert.Equal(-1, count.RemainingSessions);
        // Passing money to a session-billed enrollment throws an argument error, not a business
        // error.
        Assert.Throws<ArgumentOutOfRangeException>(() => count.Consume(0, 10m));
        Code(EducationDomainErrorCodes.AdjustOnlyForStoredValue, () => count.AdjustAmount(5m));
        // −1 + 6 = 5. ClearForExpiry returns what it cleared, 5 sessions and no money, and then
        // zeroes the balance.
        count.AdjustSessions(6);
        Assert.Equal((5, 0m), count.ClearForExpiry());
        Assert.Equal(0, count.RemainingSessions);

        // A stored-value enrollment drops the 3 sessions and keeps the 100.
        var stored = Enrollment(CourseBillingType.StoredValue, 3, 100m);
        Assert.Equal((0, 100m), (stored.RemainingSessions, stored.RemainingAmount));
        stored.Consume(0, 12.345m);
        // 87.65 means the 12.345 was rounded to 12.35 before subtracting. Rounding 87.655
        // afterwards gives 87.66 under either midpoint rule.
        Assert.Equal(87.65m, stored.RemainingAmount);
        Code(EducationDomainErrorCodes.AdjustOnlyForSessionBilling, () => stored.AdjustSessions(1));
        // −0.005 rounds away from zero to −0.01, so 87.65 becomes 87.64.
        stored.AdjustAmount(-0.005m);
        Assert.Equal(87.64m, stored.RemainingAmount);

        // ClassByHours accepts 24 sessions and 4320, yet holds neither: after a consume both
        // balances read zero.
        var hours = Enrollment(CourseBillingType.ClassByHours, 24, 4320m);
        hours.Consume(1, 1m);
        Assert.Equal((0, 0m), (hours.RemainingSessions, hours.RemainingAmount));

        // A zero starting balance is refused for both count billing and stored value.
        Assert.ThrowsAny<ArgumentException>(() => Enrollment(CourseBillingType.ClassByCount, 0));
        Assert.ThrowsAny<ArgumentException>(() => Enrollment(CourseBillingType.StoredValue, 0, 0m));
    }

    [Fact]
    public void Enrollment_status_transitions()
    {
        var e = Enrollment(CourseBillingType.ClassByCount, 5);
        // Resume is allowed only from Suspended.
        Code(EducationDomainErrorCodes.EnrollmentNotSuspended, e.Resume);
        e.Suspend();
        Assert.Equal(EnrollmentStatus.Suspended, e.Status);
        e.Resume();
        // Withdrawing after a resume works and stamps ExitTime.
        e.Withdraw();
        Assert.Equal(EnrollmentStatus.Withdrawn, e.Status);
        Assert.NotNull(e.ExitTime);

        var done = Enrollment(CourseBillingType.ClassByCount, 5);
        // Completing also counts as an exit: after it, consuming, suspending and withdrawing all
        // throw.
        done.Complete();
        Code(EducationDomainErrorCodes.EnrollmentAlreadyExited, () => done.Consume(1, 0m));
        Code(EducationDomainErrorCodes.EnrollmentAlreadyExited, done.Suspend);
        Code(EducationDomainErrorCodes.EnrollmentAlreadyExited, done.Withdraw);
    }

    // ---------- J11-J14 order money state, refund state, adjustment request, consumption log ----------

    private static EnrollmentOrder Order(params (CourseBillingType Type, int Sessions, decimal Price)[] items)
    {
        var order = new EnrollmentOrder(Guid.NewGuid(), null, "EO-T", Guid.NewGuid(), "Stu", null, 0m,
            default, DateTime.UtcNow.AddDays(1), null, null);
        foreach (var (type, sessions, price) in items)
        {
            order.AddItem(new EnrollmentOrderItem(Guid.NewGuid(), order.Id, Guid.NewGuid(), "Class", Guid.NewGuid(),
                "Course", type, sessions, price));
        }

        return order;
    }

    /// <summary>
    /// Returns true only when this payment makes the order fully paid.
    /// </summary>
    private static bool Pay(EnrollmentOrder order, decimal amount) =>
        order.AddPayment(Guid.NewGuid(), amount, default, "tx", null, "op", DateTime.UtcNow, null);

    [Fact]
    public void Order_items_price_by_billing_type_and_cap_at_ten()
    {
        // The session package comes to 12 × 150.50 = 1806.00. The trial's price is its amount,
        // 299.50, and its sessions are set to 0.
        var order = Order((CourseBillingType.SessionPackage, 12, 150.50m), (CourseBillingType.Trial, 7, 299.50m));
        Assert.Equal(new[] { 1806.00m, 299.50m }, order.Items.Select(x => x.Amount));
        Assert.Equal(0, order.Items[1].Sessions);
        // 1806.00 + 299.50 = 2105.50, with no discount between the list and payable amounts.
        Assert.Equal((2105.50m, 2105.50m), (order.ListAmount, order.PayableAmount));
        // A stored-value item priced at zero is refused.
        Code(E("OrderItemAmountInvalid"), () => Order((CourseBillingType.StoredValue, 0, 0m)));

        var full = Order(Enumerable.Repeat((CourseBillingType.StoredValue, 0, 1m), 10).ToArray());
        // Ten items are accepted; an eleventh is refused even when it repeats an existing item.
        Code(E("OrderItemsOverflow"), () => full.AddItem(full.Items[0]));
    }

    [Fact]
    public void Order_payments_cancel_refunds_and_item_marks()
    {
        var order = Order((CourseBillingType.StoredValue, 0, 300m));
        // A payment must be positive.
        Code(E("InvalidPaymentAmount"), () => Pay(order, 0m));
        // 100 of 300 leaves the order partly paid, with no PaidTime yet.
        Assert.False(Pay(order, 100m));
        Assert.Equal((EnrollmentOrderStatus.PartiallyPaid, (DateTime?)null), (order.Status, order.PaidTime));
        // A partly paid order can neither be cancelled nor take new items.
        Code(E("OrderNotCancellable"), () => order.Cancel("r", DateTime.UtcNow));
        Code(E("OrderNotEditable"), () => order.AddItem(order.Items[0]));
        // 200 remain to be paid, so 200.01 is refused.
        Code(E("PaymentExceedsPayable"), () => Pay(order, 200.01m));
        Assert.True(Pay(order, 200m));
        Assert.True(order.IsFullyPaid);
        Assert.NotNull(order.PaidTime);
        Code(E("OrderNotPayable"), () => Pay(order, 1m));

        // 300.01 is one cent over the 300 paid.
        Code(E("RefundExceedsPaid"), () => order.ApplyRefunded(300.01m));
        // Refunds add up: 100 makes the order partly refunded, and 200 more makes it fully
        // refunded.
        order.ApplyRefunded(100m);
        Assert.Equal(EnrollmentOrderStatus.PartiallyRefunded, order.Status);
        order.ApplyRefunded(200m);
        Assert.Equal(EnrollmentOrderStatus.Refunded, order.Status);
        // A partial refund on a partly paid order leaves it partly paid and payable.
        var partly = Order((CourseBillingType.StoredValue, 0, 300m));
        Pay(partly, 100m);
        partly.ApplyRefunded(50m);
        Assert.Equal((EnrollmentOrderStatus.PartiallyPaid, false), (partly.Status, partly.IsFullyPaid));

        var enrollmentId = Guid.NewGuid();
        // Marking the same item again keeps the first enrollment id and does not throw.
        order.MarkItemEnrolled(order.Items[0].Id, enrollmentId);
        order.MarkItemEnrolled(order.Items[0].Id, Guid.NewGuid());
        Assert.Equal(enrollmentId, order.Items[0].EnrollmentId);
        // An unknown item id is refused.
        Code(E("OrderItemNotFound"), () => order.MarkItemEnrolled(Guid.NewGuid(), enrollmentId));

        var open = Order((CourseBillingType.StoredValue, 0, 10m));
        // An order with no payment can be cancelled.
        open.Cancel("changed mind", DateTime.UtcNow);
        Assert.Equal(EnrollmentOrderStatus.Cancelled, open.Status);
    }

    [Fact]
    public void Refund_and_adjust_request_state_machines()
    {
        // The amount 10.005 rounds away from zero to 10.01, and the operator name is trimmed.
        var refund = new EnrollmentRefund(Guid.NewGuid(), null, "ER-T", Guid.NewGuid(), 10.005m, 0, "r", null, " op ", null);
        Assert.Equal((10.01m, "op"), (refund.Amount, refund.OperatorName));
        // A refund must be approved before it can be marked refunded.
        Code(E("RefundNotApproved"), () => refund.MarkRefunded(null, DateTime.UtcNow));
        Assert.True(refund.MarkApproved("T1", DateTime.UtcNow));
        // A second approval returns false instead of throwing, and keeps the first approver.
        Assert.False(refund.MarkApproved("T2", DateTime.UtcNow));
        // Once approved, a refund is no longer pending, so it cannot be rejected.
        Code(E("RefundNotPending"), () => refund.MarkRejected(null, DateTime.UtcNow));
        // An approved refund can be marked failed.
        refund.MarkFailed("gateway", DateTime.UtcNow);
        Assert.Equal(EnrollmentRefundStatus.RefundFailed, refund.Status);
        // An amount under one cent is refused.
        Assert.ThrowsAny<ArgumentException>(() =>
            new EnrollmentRefund(Guid.NewGuid(), null, "ER-T", Guid.NewGuid(), 0.004m, 0, "r", null, null, null));

        var request = new ConsumptionAdjustRequest(Guid.NewGuid(), null, "LN1", Guid.NewGuid(), Guid.NewGuid(), "Stu",
            Guid.NewGuid(), "Class", -2, 0m, null);
        // Once cancelled, approve and reject both return false instead of throwing, and the status
        // stays Cancelled.
        Assert.True(request.MarkCancelled(DateTime.UtcNow));
        Assert.False(request.MarkApproved("T", DateTime.UtcNow));
        Assert.False(request.MarkRejected("T", DateTime.UtcNow));
        Assert.Equal(ConsumptionAdjustRequestStatus.Cancelled, request.Status);

        // The lesson number is trimmed, the amount −33.335 rounds to −33.34, and the negative
        // balances (−2 and −1) are raised to zero.
        var log = new ConsumptionLog(Guid.NewGuid(), null, Guid.NewGuid(), Guid.NewGuid(), "Stu", Guid.NewGuid(), "Class",
            null, " L1 ", ConsumptionLogType.Refund, -3, -33.335m, -2, -1m, null);
        Assert.Equal(("L1", -33.34m, 0, 0m), (log.LessonNo, log.AmountDelta, log.BalanceAfterSessions, log.BalanceAfterAmount));

        // The lesson date drops its time of day, the negative consumed sessions and amount become
        // zero, and the 300-character remark is cut to 256.
        var record = new AttendanceRecord(Guid.NewGuid(), null, Guid.NewGuid(), new DateTime(2026, 3, 2, 14, 30, 0),
            Guid.NewGuid(), "Class", Guid.NewGuid(), "Stu", null, AttendanceStatus.Normal, -2, -15.5m, new string('x', 300));
        Assert.Equal((new DateTime(2026, 3, 2), 0, 0m, 256),
            (record.LessonDate, record.ConsumedSessions, record.ConsumedAmount, record.Remark!.Length));
    }

    // ---------- J16-J21 course, class, lesson, schedule rule, term, holiday ----------

    [Fact]
    public void Course_billing_terms()
    {
        // The price 99.995 rounds to 100.00 in each course built here.
        Course New(CourseBillingType type, int? sessions, int minutes = 45, int? days = null) =>
            new(Guid.NewGuid(), null, "CRS1", "Course", type, 99.995m, sessions, minutes, days, null, null, null);

        // Zero validity days is stored as no validity limit, and a new course is enabled.
        var count = New(CourseBillingType.OneOnOneByCount, 20, days: 0);
        Assert.Equal((100.00m, 20, (int?)null, true), (count.UnitPrice, count.TotalSessions, count.ValidityDays, count.IsEnabled));
        // Count billing needs a total number of sessions.
        Assert.ThrowsAny<ArgumentException>(() => New(CourseBillingType.ClassByCount, null));
        Assert.Null(New(CourseBillingType.StoredValue, 20).TotalSessions);
        // Stored value with a 10-minute lesson is refused, while 45 and 60 minutes are accepted.
        Assert.ThrowsAny<ArgumentException>(() => New(CourseBillingType.StoredValue, null, minutes: 10));
        // Switching to stored value clears the total sessions and sets the validity to 30 days and
        // the course to disabled.
        count.Update("Course", CourseBillingType.StoredValue, 10m, null, 60, 30, null, null, null, false);
        Assert.Equal((false, (int?)null, (int?)30), (count.IsEnabled, count.TotalSessions, count.ValidityDays));
    }

    [Fact]
    public void Class_and_lesson_lifecycles()
    {
        var klass = new CourseClass(Guid.NewGuid(), null, "CLS1", Guid.NewGuid(), "Course", "Class", "Spring", 30,
            null, null, null, null, null, null);
        // A capacity of 501 is refused, while 30 is accepted.
        Assert.ThrowsAny<ArgumentException>(() => klass.Update("Class", "Spring", 501, null, null, null, null, null, null));
        // Close works only on an opened class, and Open only on a preparing one.
        Code(EducationDomainErrorCodes.ClassNotOpened, klass.Close);
        klass.Open();
        Code(EducationDomainErrorCodes.ClassNotPreparing, klass.Open);
        klass.Close();
        Assert.Equal(ClassStatus.Closed, klass.Status);
        // A null term id leaves the term name unchanged. A term id with a blank name clears it.
        klass.SetTerm(null, "Autumn");
        Assert.Equal("Spring", klass.TermName);
        klass.SetTerm(Guid.NewGuid(), " ");
        Assert.Null(klass.TermName);

        var lesson = new Lesson(Guid.NewGuid(), null, "LSN1", Guid.NewGuid(), "Class", "Course", null, null, null, null,
            DateTime.Today, new TimeOnly(8, 0), new TimeOnly(9, 0), "note");
        // Restore works only on a cancelled lesson.
        Code(E("LessonNotCancelled"), lesson.Restore);
        // A blank cancel reason keeps the existing remark; a real reason replaces it.
        lesson.Cancel(" ");
        Assert.Equal("note", lesson.Remark);
        lesson.Restore();
        lesson.Cancel("teacher ill");
        Assert.Equal("teacher ill", lesson.Remark);
        lesson.Restore();
        lesson.Complete();
        // Once completed, the lesson can be neither cancelled nor completed again.
        Code(E("LessonNotPending"), () => lesson.Cancel(null));
        Code(E("LessonNotPending"), lesson.Complete);
    }

    [Theory]
    [InlineData(DayOfWeek.Monday, 8, 10, 0, null, true)]
    [InlineData(DayOfWeek.Tuesday, 8, 10, 0, null, false)]
    [InlineData(DayOfWeek.Monday, 9, 10, 0, null, false)] // back to back
    [InlineData(DayOfWeek.Monday, 8, 10, 31, null, false)] // starts after the rule ends
    [InlineData(DayOfWeek.Monday, 8, 10, -10, 0, true)] // ends on the rule's first day
    public void Schedule_rule_clash_test(DayOfWeek day, int start, int end, int fromOffset, int? toOffset, bool clash)
    {
        var from = new DateTime(2026, 3, 1);
        var rule = new ScheduleRule(Guid.NewGuid(), null, Guid.NewGuid(), "Class", "Course", null, null, null,
            DayOfWeek.Monday, new TimeOnly(7, 0), new TimeOnly(9, 0), from, from.AddDays(30), null);
        // The rule runs on Mondays 7:00–9:00 from 2026-03-01 for 30 days. Times are half-open, so
        // 9:00–10:00 does not clash. Dates include both ends, so a range that ends on 2026-03-01
        // clashes. A range starting on day 31 is past the rule's end.
        Assert.Equal(clash, rule.OverlapsWith(day, new TimeOnly(start, 0), new TimeOnly(end, 0),
            from.AddDays(fromOffset), toOffset.HasValue ? from.AddDays(toOffset.Value) : null));
        // The end time must be after the start time, and the end date may not come before the
        // start date.
        Code(E("ScheduleTimeInvalid"), () => rule.Update(null, null, null, day, new TimeOnly(9, 0), new TimeOnly(9, 0), from, null, true, null));
        Code(E("ScheduleRangeInvalid"), () => rule.Update(null, null, null, day, new TimeOnly(8, 0), new TimeOnly(9, 0), from, from.AddDays(-1), true, null));
    }

    [Fact]
    public void Term_lifecycle_and_holiday_date()
    {
        // The name is trimmed and the start date drops its 9:00 time. A term that starts and ends
        // on the same day is accepted.
        var term = new Term(Guid.NewGuid(), null, " Spring ", new DateTime(2026, 3, 1, 9, 0, 0), new DateTime(2026, 3, 1), null);
        Assert.Equal(("Spring", new DateTime(2026, 3, 1)), (term.Name, term.StartDate));
        // Overlap includes both ends: a range ending on the term's only day overlaps it, one
        // starting the next day does not.
        Assert.True(term.Overlaps(new DateTime(2026, 2, 1), new DateTime(2026, 3, 1)));
        Assert.False(term.Overlaps(new DateTime(2026, 3, 2), new DateTime(2026, 4, 1)));
        Code("RenraTia:TermDateRangeInvalid", () => term.Update("Spring", new DateTime(2026, 3, 2), new DateTime(2026, 3, 1), null));
        // Archive works only from Active, and Activate only once. An archived term cannot be
        // updated.
        Code("RenraTia:TermInvalidTransition", term.Archive);
        term.Activate();
        Code("RenraTia:TermInvalidTransition", term.Activate);
        term.Archive();
        Code("RenraTia:TermArchivedReadOnly", () => term.Update("Spring", term.StartDate, term.EndDate, null));

        // A holiday keeps only the date of the value it is given.
        Assert.Equal(new DateTime(2026, 10, 1), new EducationHoliday(Guid.NewGuid(), null, new DateTime(2026, 10, 1, 18, 0, 0), "National Day").Date);
    }

    // ---------- J22-J29 student, guardian, instructor, pay rate, leave approval, review, closing ----------

    [Fact]
    public void Student_profile_and_guardian_bind_code()
    {
        // The phone number is trimmed and cut to 20 characters, and a blank email becomes null.
        var student = new Student(Guid.NewGuid(), null, "STU1", "Stu", Gender.Female, null, " 1380000000012345678901 ", " ", null, null, null);
        Assert.Equal(("13800000000123456789", (string?)null), (student.Phone, student.Email));
        // Updating with a null phone clears it.
        student.Update("Stu", Gender.Female, null, null, null, null, null, null);
        Assert.Null(student.Phone);

        var guardian = new Guardian(Guid.NewGuid(), null, student.Id, "Mum", "13800000000", " ", true, null);
        // A new guardian has no bind code, so no code can bind it.
        Code("RenraTia:Portal:BindCodeInvalid", () => guardian.Bind(Guid.NewGuid(), "123456"));
        guardian.RegenerateBindCode();
        var code = guardian.BindCode!;
        // A code is six digits with no leading zero. The next line picks a different valid-looking
        // code to show that a wrong code is refused.
        Assert.Matches("^[1-9][0-9]{5}$", code);
        Code("RenraTia:Portal:BindCodeInvalid", () => guardian.Bind(Guid.NewGuid(), code == "999999" ? "100000" : "999999"));
        var userId = Guid.NewGuid();
        // The code is trimmed before it is compared, and a successful bind clears it.
        guardian.Bind(userId, $" {code} ");
        Assert.Equal((userId, (string?)null), (guardian.UserId, guardian.BindCode));
        // A code works only once.
        Code("RenraTia:Portal:BindCodeInvalid", () => guardian.Bind(userId, code));
        // A new code cannot be issued while the guardian is bound; after unbinding it can.
        Code("RenraTia:Portal:AlreadyBound", guardian.RegenerateBindCode);
        guardian.Unbind();
        guardian.RegenerateBindCode();
        Assert.NotNull(guardian.BindCode);
    }

    [Fact]
    public void Instructor_status_and_subjects()
    {
        Code(E("InvalidInstructorTitle"), () => new Instructor(Guid.NewGuid(), null, "T", null, (InstructorTitle)99, null, null, 0, null));
        // An empty user id is stored as null. With no subjects set, the teacher can teach any
        // subject.
        var teacher = new Instructor(Guid.NewGuid(), null, "T", Guid.Empty, InstructorTitle.Senior, null, null, 100, null);
        Assert.Null(teacher.UserId);
        Assert.True(teacher.CanTeach(5));
        teacher.SetSubjects(new[] { 1, 3, 1 }, new[] { "Math" });
        // Duplicate ids are dropped in their first order. Subject 3 has no name given, so it is
        // shown as "#3".
        Assert.Equal(("1,3", "Math,#3"), (teacher.SubjectIds, teacher.SubjectNames));
        Assert.True(teacher.CanTeach(3));
        // Once subjects are set, only those listed can be taught.
        Assert.False(teacher.CanTeach(5));
        // 21 subjects exceed the cap.
        Code(E("TooManySubjects"), () => teacher.SetSubjects(Enumerable.Range(1, 21).ToArray(), null));

        Code(E("InstructorNotSuspended"), teacher.Resume);
        // A suspended teacher cannot be scheduled and cannot be suspended again.
        teacher.Suspend();
        Assert.False(teacher.IsSchedulable);
        Code(E("InstructorNotActive"), teacher.Suspend);
        // Resign with no date uses today; reinstating clears the date and makes the teacher
        // schedulable again.
        teacher.Resign(null);
        Assert.Equal(DateTime.Today, teacher.LeaveDate);
        Code(E("InstructorAlreadyResigned"), () => teacher.Resign(null));
        teacher.Reinstate(null);
        Assert.True(teacher.IsSchedulable);
        Assert.Null(teacher.LeaveDate);
        Code(E("InstructorNotResigned"), () => teacher.Reinstate(null));
    }

    [Fact]
    public void Teacher_pay_rate_anchors_and_fee()
    {
        TeacherPayRate New(Guid teacherId, InstructorTitle? title, Guid? courseId = null, TeacherPayRateType type = TeacherPayRateType.PerHour, decimal amount = 120m) =>
            new(Guid.NewGuid(), null, teacherId, "T", courseId, "Course", type, amount, DateTime.Today, null, title);

        // A rate needs either a teacher or a title.
        Code(E("TeacherRequired"), () => New(Guid.Empty, null));
        // A rate cannot name both a teacher and a title.
        Code(E("PayRateTeacherTitleConflict"), () => New(Guid.NewGuid(), InstructorTitle.Senior));
        // A title rate must not name a course.
        Code(E("PayRateTitleMustBeGeneral"), () => New(Guid.Empty, InstructorTitle.Senior, Guid.NewGuid()));
        Code(E("InvalidInstructorTitle"), () => New(Guid.Empty, (InstructorTitle)99));
        Code(E("InvalidPayRateType"), () => New(Guid.NewGuid(), null, type: (TeacherPayRateType)9));
        // An amount above 1,000,000 is refused.
        Assert.ThrowsAny<ArgumentException>(() => New(Guid.NewGuid(), null, amount: 1000000.01m));

        // A title rate stores an empty teacher name even though "T" is passed.
        Assert.Equal(string.Empty, New(Guid.Empty, InstructorTitle.Senior).TeacherName);
        // Per hour: 120 × 1.5 hours = 180; the head count of 8 is ignored.
        Assert.Equal(180m, New(Guid.NewGuid(), null).Calculate(1.5m, 8));
        // Per person: 35 × 8 people = 280; the hours are ignored.
        Assert.Equal(280m, New(Guid.NewGuid(), null, type: TeacherPayRateType.PerPerson, amount: 35m).Calculate(1.5m, 8));
        // Per session: 33.335 rounds to 33.34, and neither hours nor people change it.
        Assert.Equal(33.34m, New(Guid.NewGuid(), null, type: TeacherPayRateType.PerSession, amount: 33.335m).Calculate(9m, 9));
    }

    [Fact]
    public void Student_leave_with_multi_step_approval()
    {
        var leave = new StudentLeave(Guid.NewGuid(), null, Guid.NewGuid(), "Stu", Guid.NewGuid(), "Class", null,
            new DateTime(2026, 3, 2, 10, 0, 0), new DateTime(2026, 3, 3), "ill");
        // At least one approval step is required.
        Assert.Throws<ArgumentOutOfRangeException>(() => leave.StartApproval(0));
        // With three steps, two advances reach index 2, the last step. The remark is trimmed and
        // the leave stays pending.
        leave.StartApproval(3);
        leave.AdvanceStep(Guid.NewGuid(), "A", null, DateTime.UtcNow);
        leave.AdvanceStep(Guid.NewGuid(), "B", " ok ", DateTime.UtcNow);
        Assert.Equal((2, "ok", StudentLeaveStatus.Pending), (leave.CurrentStepIndex, leave.ApproverRemark, leave.Status));
        // The last step cannot be advanced past; it must be approved or rejected.
        Code(E("LeaveAlreadyLastStep"), () => leave.AdvanceStep(Guid.NewGuid(), "C", null, DateTime.UtcNow));
        // A rejection needs a reason that is not blank.
        Assert.ThrowsAny<ArgumentException>(() => leave.Reject(Guid.NewGuid(), "C", " ", DateTime.UtcNow));
        leave.Approve(Guid.NewGuid(), "C", null, DateTime.UtcNow);
        Assert.Equal(StudentLeaveStatus.Approved, leave.Status);
        // Once approved, a leave can be neither cancelled nor edited.
        Code(E("LeaveNotPending"), () => leave.Cancel(DateTime.UtcNow));
        Code(E("LeaveNotPending"), () => leave.Update(leave.FromDate, leave.ToDate, "x"));

        // The step's role name is trimmed, and a new step waits for approval.
        var step = new LeaveApprovalStep(Guid.NewGuid(), null, leave.Id, 0, new LeaveApprovalStepConfig { Name = "Head", RoleName = " head " });
        Assert.Equal(("head", LeaveApprovalStepStatus.PendingApproval), (step.RoleName, step.Status));
        // Rejecting a step needs a reason.
        Code(E("LeaveRejectReasonRequired"), () => step.Reject(Guid.NewGuid(), "H", null, DateTime.UtcNow));
        step.Approve(Guid.NewGuid(), "H", null, DateTime.UtcNow);
        Code(E("LeaveStepNotPending"), () => step.Approve(Guid.NewGuid(), "H", null, DateTime.UtcNow));
        // Skip on a step that is already approved changes nothing: the status stays Approved and
        // the remark stays null.
        step.Skip("later");
        Assert.Equal((LeaveApprovalStepStatus.Approved, (string?)null), (step.Status, step.Remark));
        // A step name longer than 32 characters is refused.
        Assert.ThrowsAny<ArgumentException>(() =>
            new LeaveApprovalStep(Guid.NewGuid(), null, leave.Id, 1, new LeaveApprovalStepConfig { Name = new string('x', 33) }));
    }

    [Fact]
    public void Lesson_review_and_daily_closing()
    {
        var review = new LessonReview(Guid.NewGuid(), null, Guid.NewGuid(), "LSN1", Guid.NewGuid(), "Class", Guid.NewGuid(),
            "Stu", null, 5, "Good", Guid.NewGuid(), "T");
        review.MarkNotified();
        // Updating keeps the notified flag.
        review.Update(4, "Better");
        Assert.True(review.GuardianNotified);
        // A text of 1001 characters is refused.
        Assert.ThrowsAny<ArgumentException>(() => review.Update(4, new string('x', 1001)));

        // The arguments are order count and amount, received count and amount, refunded count and
        // amount, issue count and summary. The date loses its time, the order count of −1 becomes
        // 0, and 1000.005 rounds to 1000.01.
        var closing = new EnrollmentDailyClosing(Guid.NewGuid(), null, new DateTime(2026, 3, 2, 23, 0, 0), -1, 10m, 2,
            1000.005m, 1, 200m, 0, " ", DateTime.UtcNow, null, " ");
        // Net is received minus refunded: 1000.01 − 200 = 800.01. With no issues, the closing
        // passes and a blank summary becomes null.
        Assert.Equal((new DateTime(2026, 3, 2), 0, 1000.01m, 800.01m, EnrollmentClosingStatus.Passed, (string?)null),
            (closing.ClosingDate, closing.OrderCount, closing.ReceivedAmount, closing.NetAmount, closing.Status, closing.IssueSummary));
        // After the refresh, net is 100 − 300 = −200. Two issues mark the closing as having
        // issues, and the 2100-character summary is cut to 2000.
        closing.Refresh(1, 10m, 1, 100m, 1, 300m, 2, new string('x', 2100), DateTime.UtcNow, null, "Op");
        Assert.Equal((-200m, EnrollmentClosingStatus.HasIssue, 2000), (closing.NetAmount, closing.Status, closing.IssueSummary!.Length));
    }
}
