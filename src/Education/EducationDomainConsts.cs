/*
 * Enums of the education area: billing types, statuses of enrolments, orders, refunds, classes,
 * lessons, terms, leaves and instructors, and the consumption-rule choices. Status values start
 * at 1. Where 0 is read as "per lesson" or "don't consume" (the consumption rules' init
 * defaults), it is a named member.
 */
namespace RenraTia.Education;

/// <summary>Course billing type; the order, refund and demo names are aliases of the same values.</summary>
public enum CourseBillingType
{
    ClassByCount = 1,
    OneOnOneByCount = 2,
    ClassByHours = 3,
    StoredValue = 4,
    Trial = 5,

    PerSession = ClassByCount,
    PerCourse = OneOnOneByCount,
    SessionPackage = ClassByCount,
    MonthlyWithSessions = OneOnOneByCount,
    Amount = StoredValue,
    ByHour = ClassByCount
}

public enum EnrollmentStatus
{
    Active = 1,
    Suspended = 2,
    Withdrawn = 3,
    Completed = 4,
    Exited = 5
}

public enum EnrollmentOrderStatus
{
    PendingPayment = 1,
    PartiallyPaid = 2,
    Paid = 3,
    Completed = 4,
    Cancelled = 5,
    PartiallyRefunded = 6,
    Refunded = 7
}

/// <summary>Where an order was placed.</summary>
public enum EnrollmentOrderSource
{
}

/// <summary>How a payment was made.</summary>
public enum EnrollmentPayMethod
{
}

public enum EnrollmentRefundStatus
{
    Pending = 1,
    Approved = 2,
    Rejected = 3,
    Refunded = 4,
    RefundFailed = 5
}

public enum EnrollmentRefundMode
{
    Amount = 1,
    Sessions = 2
}

public enum EnrollmentClosingStatus
{
    Passed = 1,
    HasIssue = 2
}

public enum AttendanceStatus
{
    Normal = 1,
    Makeup = 2,
    Absent = 3,
    Leave = 4
}

public enum ConsumptionLogType
{
    Refund = 1
}

public enum ConsumptionAdjustRequestStatus
{
    Pending = 1,
    Approved = 2,
    Rejected = 3,
    Cancelled = 4
}

/// <summary>Consumption unit: 0 counts one unit per lesson.</summary>
public enum ConsumptionDeductUnitKind
{
    ByLesson = 0,
    ByHours = 1
}

/// <summary>When consumption is deducted.</summary>
public enum ConsumptionDeductTimingKind
{
}

/// <summary>Whether an absence consumes: 0 does not.</summary>
public enum AbsencePolicyKind
{
    NoDeduct = 0,
    Consume = 1
}

/// <summary>Whether a leave consumes: 0 does not.</summary>
public enum LeavePolicyKind
{
    NoDeduct = 0,
    Consume = 1
}

/// <summary>Whether a makeup lesson consumes: 0 does not.</summary>
public enum MakeupPolicyKind
{
    NoDeduct = 0,
    Consume = 1
}

/// <summary>What happens to a balance past its validity.</summary>
public enum ExpiryPolicyKind
{
}

public enum ClassStatus
{
    Preparing = 1,
    Opening = 2,
    Closed = 3
}

public enum LessonStatus
{
    Scheduled = 1,
    Completed = 2,
    Cancelled = 3
}

public enum TermStatus
{
    Draft = 1,
    Active = 2,
    Archived = 3
}

public enum StudentLeaveStatus
{
    Pending = 1,
    Approved = 2,
    Rejected = 3,
    Cancelled = 4
}

public enum LeaveApprovalStepStatus
{
    PendingApproval = 1,
    Approved = 2,
    Rejected = 3,
    Skipped = 4
}

public enum InstructorStatus
{
    Active = 1,
    Suspended = 2,
    Resigned = 3
}

public enum InstructorTitle
{
    Senior = 1
}

public enum TeacherPayRateType
{
    PerSession = 1,
    PerHour = 2,
    PerPerson = 3
}

public enum Gender
{
    Female = 1
}
