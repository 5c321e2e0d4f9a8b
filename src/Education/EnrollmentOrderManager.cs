/*
 * Coordinates sign-up orders with classes, courses and enrollments. CreateOrderAsync loads the
 * requested classes and their courses in two batched queries, draws an order number in the host
 * context, prices each draft through ResolvePricing and adds the resulting items to a new order.
 * It returns the order without saving it, and ConfirmPaymentAsync likewise changes the order only
 * in memory, so the caller must persist it. ConfirmPaymentAsync records the payment on the order
 * and, when that payment completes it, inserts enrollments for the items still without one and
 * then notifies finance. The seat count and the duplicate check both treat Active or Suspended
 * enrollments and PendingPayment or PartiallyPaid orders as holding a place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using RenraTia.Platform.Numbering;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Education;

/// <summary>
/// 报名订单领域服务：建单（班级/课程校验、单价推导、订单号）、支付确认驱动、
/// 报名生成与占位约束的集中判定。
/// </summary>
public class EnrollmentOrderManager : DomainService
{
    private readonly IGuidGenerator _guidGenerator;
    private readonly IClock _clock;
    private readonly ICurrentTenant _currentTenant;
    private readonly INumberingService _numberingService;
    private readonly IRepository<Course> _courseRepository;
    private readonly IRepository<CourseClass> _classRepository;
    private readonly IRepository<ClassEnrollment> _enrollmentRepository;
    private readonly IRepository<EnrollmentOrder> _orderRepository;
    private readonly EnrollmentFinanceNotifier _notifier;

    public EnrollmentOrderManager(
        IGuidGenerator guidGenerator,
        IClock clock,
        ICurrentTenant currentTenant,
        INumberingService numberingService,
        IRepository<Course> courseRepository,
        IRepository<CourseClass> classRepository,
        IRepository<ClassEnrollment> enrollmentRepository,
        IRepository<EnrollmentOrder> orderRepository,
        EnrollmentFinanceNotifier notifier)
    {
        _guidGenerator = guidGenerator;
        _clock = clock;
        _currentTenant = currentTenant;
        _numberingService = numberingService;
        _courseRepository = courseRepository;
        _classRepository = classRepository;
        _enrollmentRepository = enrollmentRepository;
        _orderRepository = orderRepository;
        _notifier = notifier;
    }

    /// <summary>
    /// 新建一笔待支付订单（含校验与单价/应收推导）。订单号在宿主上下文统一取号。
    /// </summary>
    public async Task<EnrollmentOrder> CreateOrderAsync(
        Guid? tenantId,
        Guid studentId,
        string studentName,
        EnrollmentOrderSource source,
        Guid? guardianUserId,
        [NotNull] IReadOnlyList<EnrollmentOrderItemDraft> drafts,
        DateTime expireTime,
        DateTime? validTo,
        string? remark,
        CancellationToken cancellationToken = default)
    {
        Check.NotNullOrWhiteSpace(studentName, nameof(studentName));
        Check.NotNull(drafts, nameof(drafts));
        // Rejects more than ten drafts up front, before any query runs; an empty list passes and
        // gives an order with no items and nothing due.
        if (drafts.Count > 10)
        {
            throw new BusinessException("RenraTia:Education:OrderItemsOverflow")
                .WithData("maxItems", 10);
        }

        // Only the query keys are de-duplicated; two drafts for the same class still produce two
        // items, because the loop below walks the drafts.
        var classIds = drafts.Select(x => x.ClassId).Distinct().ToList();
        // The lookup does not fail on unknown ids; a missing class surfaces as ClassNotFound
        // inside the loop.
        var classes = await _classRepository.GetListAsync(x => classIds.Contains(x.Id), false, cancellationToken);
        var courseIds = classes.Select(x => x.CourseId).Distinct().ToList();
        var courses = await _courseRepository.GetListAsync(x => courseIds.Contains(x.Id), false, cancellationToken);
        var courseById = courses.ToDictionary(x => x.Id);

        // 订单号切到宿主上下文统一取号。
        string orderNo;
        // Changing to a null tenant switches to the host context, and disposing the scope restores
        // the caller's tenant before the order is built.
        using (_currentTenant.Change(null))
        {
            // Draws from the "EnrollmentOrder" sequence with a monthly period, so numbering is
            // shared across tenants.
            orderNo = await _numberingService.NextAsync(
                "EnrollmentOrder",
                "EO",
                5,
                NumberingPeriod.Monthly);
        }

        // A zero discount means PayableAmount always equals ListAmount for orders built here.
        var order = new EnrollmentOrder(
            _guidGenerator.Create(),
            tenantId,
            orderNo,
            studentId,
            studentName,
            guardianUserId,
            0m,
            source,
            expireTime,
            validTo,
            remark);

        foreach (var draft in drafts)
        {
            var klass = classes.FirstOrDefault(x => x.Id == draft.ClassId)
                ?? throw new BusinessException("RenraTia:Education:ClassNotFound")
                    .WithData("classId", draft.ClassId);
            // A class whose course did not load fails with CourseNotFound naming the class's
            // CourseId.
            var course = courseById.GetOrDefault(klass.CourseId)
                ?? throw new BusinessException("RenraTia:Education:CourseNotFound")
                    .WithData("courseId", klass.CourseId);

            // Price and sessions are read from the course at this point and frozen into the item,
            // so later course changes do not alter this order.
            var pricing = ResolvePricing(course, draft);
            order.AddItem(new EnrollmentOrderItem(
                _guidGenerator.Create(),
                order.Id,
                klass.Id,
                klass.Name,
                course.Id,
                course.Name,
                course.BillingType,
                pricing.Sessions,
                pricing.UnitPrice));
        }

        return order;
    }

    /// <summary>按课程计价规则推导单价与课时（优先草稿覆盖，其次课程单价）。</summary>
    public static (int Sessions, decimal UnitPrice) ResolvePricing(Course course, EnrollmentOrderItemDraft draft)
    {
        switch (course.BillingType)
        {
            case CourseBillingType.SessionPackage:
            case CourseBillingType.MonthlyWithSessions:
                // SessionPackage needs Sessions on the draft, while MonthlyWithSessions falls back
                // to the course's TotalSessions; for example, a 20-session draft at a course price
                // of 80 yields (20, 80) and an item Amount of 1600.00.
                var sessions = draft.Sessions
                    ?? (course.BillingType == CourseBillingType.MonthlyWithSessions ? course.TotalSessions : null);
                if (!sessions.HasValue || sessions.Value < 1)
                {
                    throw new BusinessException("RenraTia:Education:SessionsRequired");
                }

                // For session billing the price always comes from the course; the draft's Amount
                // is ignored here.
                if (course.UnitPrice <= 0)
                {
                    throw new BusinessException("RenraTia:Education:OrderPriceMissing")
                        .WithData("courseName", course.Name);
                }

                return (sessions.Value, course.UnitPrice);
            case CourseBillingType.Trial:
                // 试听按笔计价：金额必须由草稿给出。
                if (draft.Amount is not > 0)
                {
                    throw new BusinessException("RenraTia:Education:AmountRequired");
                }

                return (0, draft.Amount!.Value);
            default:
                // Other billing types take the draft Amount when given, otherwise the course
                // price; both paths must end above zero.
                var unitPrice = draft.Amount ?? course.UnitPrice;
                if (unitPrice <= 0)
                {
                    throw new BusinessException("RenraTia:Education:OrderPriceMissing")
                        .WithData("courseName", course.Name);
                }

                return (0, unitPrice);
        }
    }

    /// <summary>
    /// 订单全额到账后调用：为每条尚未报名的明细生成 ClassEnrollment 并回填 Item.EnrollmentId。
    /// </summary>
    public async Task<List<ClassEnrollment>> CreateEnrollmentsForPaidOrderAsync(
        EnrollmentOrder order,
        CancellationToken cancellationToken = default)
    {
        var result = new List<ClassEnrollment>();
        // Accepts Paid, Completed and PartiallyRefunded orders, but not fully Refunded ones.
        if (!order.IsFullyPaid)
        {
            throw new BusinessException("RenraTia:Education:OrderNotFullyPaid")
                .WithData("orderNo", order.OrderNo)
                .WithData("status", order.Status.ToString());
        }

        // Skips items that already have an EnrollmentId, so calling this again after a partial
        // failure creates only the missing enrollments.
        foreach (var item in order.Items.Where(x => x.EnrollmentId is null))
        {
            // Read per item, so the enrollments of one order can carry slightly different start
            // times.
            var now = _clock.Now;
            var enrollment = new ClassEnrollment(
                _guidGenerator.Create(),
                order.TenantId,
                order.StudentId,
                order.StudentName,
                item.ClassId,
                item.ClassName,
                item.BillingType,
                item.Sessions,
                item.Amount,
                now,
                order.ValidTo,
                order.OrderNo,
                "订单 " + order.OrderNo)
            {
                OrderId = order.Id
            };
            // Saved immediately before the item is marked, so the id written back refers to a
            // stored row.
            await _enrollmentRepository.InsertAsync(enrollment, true, cancellationToken);
            order.MarkItemEnrolled(item.Id, enrollment.Id);
            result.Add(enrollment);
        }

        return result;
    }

    /// <summary>登记一笔支付并驱动状态；达到应收时自动生成报名。返回是否完成支付与生成的报名。</summary>
    public async Task<(bool BecamePaid, List<ClassEnrollment> Enrollments)> ConfirmPaymentAsync(
        EnrollmentOrder order,
        decimal amount,
        EnrollmentPayMethod method,
        string externalTransactionId,
        Guid? operatorId,
        string operatorName,
        DateTime paidTime,
        string? remark,
        CancellationToken cancellationToken = default)
    {
        // AddPayment throws before any state changes when the order cannot take the payment or
        // would be overpaid, so nothing is saved or notified in that case.
        var becamePaid = order.AddPayment(
            _guidGenerator.Create(),
            amount,
            method,
            externalTransactionId,
            operatorId,
            operatorName,
            paidTime,
            remark);
        // Enrollments are created only on the payment that completes the order; partial payments
        // return an empty list.
        var enrollments = becamePaid
            ? await CreateEnrollmentsForPaidOrderAsync(order, cancellationToken)
            : new List<ClassEnrollment>();
        // Runs for partial and completing payments alike and receives the amount as passed in to
        // this method.
        await _notifier.NotifyPaymentAsync(order, amount, becamePaid);
        return (becamePaid, enrollments);
    }

    /// <summary>班级已占名额数：在读或暂停的报名 + 待支付/部分支付的订单。</summary>
    public async Task<int> CountOccupiedSeatsAsync(Guid classId, CancellationToken cancellationToken = default)
    {
        // Counts enrollment rows, so a student with two active enrollments in the class counts
        // twice.
        var enrollmentCount = await _enrollmentRepository.CountAsync(
            e => e.ClassId == classId
                && (e.Status == EnrollmentStatus.Active || e.Status == EnrollmentStatus.Suspended),
            cancellationToken);
        // Counts orders rather than items, so an open order with two lines for the same class
        // holds one place. Once it becomes Paid it drops out here and its enrollments count above
        // instead.
        var pendingOrderCount = await _orderRepository.CountAsync(
            o => o.Items.Any(i => i.ClassId == classId)
                && (o.Status == EnrollmentOrderStatus.PendingPayment
                    || o.Status == EnrollmentOrderStatus.PartiallyPaid),
            cancellationToken);
        // For example, 18 active and 2 suspended enrollments plus 3 open orders give 23 occupied
        // places.
        return enrollmentCount + pendingOrderCount;
    }

    /// <summary>
    /// 占位下单约束：该学员在此班级已有在读/暂停报名，或已有待支付/部分支付的订单时返回 true。
    /// </summary>
    public async Task<bool> HasBlockingEnrollmentOrOrderAsync(
        Guid studentId,
        Guid classId,
        CancellationToken cancellationToken = default)
    {
        // The enrollment check runs first, and a match returns without querying orders.
        var enrollmentExists = await _enrollmentRepository.AnyAsync(
            e => e.StudentId == studentId
                && e.ClassId == classId
                && (e.Status == EnrollmentStatus.Active || e.Status == EnrollmentStatus.Suspended),
            cancellationToken);
        if (enrollmentExists)
        {
            return true;
        }

        // Any open order of this student that contains the class blocks a new one, whatever other
        // classes that order holds.
        return await _orderRepository.AnyAsync(
            o => o.StudentId == studentId
                && o.Items.Any(i => i.ClassId == classId)
                && (o.Status == EnrollmentOrderStatus.PendingPayment
                    || o.Status == EnrollmentOrderStatus.PartiallyPaid),
            cancellationToken);
    }
}
