/*
 * Holds one written review with a rating for a single student in a single lesson, with the lesson,
 * class and student names copied in. The reviewer is fixed at creation. Update changes only the
 * rating and content. MarkNotified sets GuardianNotified, which starts false, to true.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>课后评价（一课一生一评）。</summary>
public class LessonReview : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>所属课次 Id。</summary>
    public Guid LessonId { get; private set; }
    public string LessonNo { get; private set; } = null!;
    public Guid ClassId { get; private set; }
    public string ClassName { get; private set; } = null!;
    public Guid StudentId { get; private set; }
    public string StudentName { get; private set; } = null!;
    public Guid? EnrollmentId { get; private set; }

    /// <summary>整体评分。</summary>
    public int Rating { get; private set; }

    /// <summary>文字评价内容。</summary>
    public string Content { get; private set; } = null!;

    public Guid ReviewerUserId { get; private set; }
    public string ReviewerUserName { get; private set; } = null!;
    public bool GuardianNotified { get; private set; }

    private LessonReview() { }

    /// <summary>新建课后评价。</summary>
    public LessonReview(
        Guid id,
        Guid? tenantId,
        Guid lessonId,
        string lessonNo,
        Guid classId,
        string className,
        Guid studentId,
        string studentName,
        Guid? enrollmentId,
        int rating,
        string content,
        Guid reviewerUserId,
        string reviewerUserName)
        : base(id)
    {
        TenantId = tenantId;
        LessonId = lessonId;
        LessonNo = Check.NotNullOrWhiteSpace(lessonNo, nameof(lessonNo), 32);
        ClassId = classId;
        ClassName = Check.NotNullOrWhiteSpace(className, nameof(className), 128);
        StudentId = studentId;
        StudentName = Check.NotNullOrWhiteSpace(studentName, nameof(studentName), 64);
        EnrollmentId = enrollmentId;
        Rating = rating;
        // Content must be non-blank and at most 1000 characters. It is stored without trimming,
        // and over-length input throws rather than being cut.
        Content = Check.NotNullOrWhiteSpace(content, nameof(content), 1000);
        ReviewerUserId = reviewerUserId;
        ReviewerUserName = Check.NotNullOrWhiteSpace(reviewerUserName, nameof(reviewerUserName), 64);
        GuardianNotified = false;
    }

    /// <summary>更新已有评价。</summary>
    public void Update(int rating, string content)
    {
        // Update leaves GuardianNotified unchanged, so a review already marked notified stays
        // marked after edits.
        Rating = rating;
        Content = Check.NotNullOrWhiteSpace(content, nameof(content), 1000);
    }

    /// <summary>标记已向监护人通知。</summary>
    public void MarkNotified()
    {
        // Nothing in this class sets the flag back to false, and calling this again has no further
        // effect.
        GuardianNotified = true;
    }
}
