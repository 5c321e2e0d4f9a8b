/*
 * Seeds demonstration data into one tenant: an organization-unit branch, three confirmed accounts
 * with roles, a teacher profile, a student with a bound guardian, a course with an opened class,
 * ten lessons and one enrollment. SeedAsync first passes a series of gates: the education feature,
 * a tenant context, a configuration switch, the tenant existing and a case-insensitive name
 * whitelist. Only then does it switch the ambient tenant and call the Ensure helpers in dependency
 * order, each passing on the ids the next one needs. Every helper looks up its record by a fixed
 * key first and creates it only when the lookup finds nothing, so a second run adds nothing new.
 * The one exception is the lessons, which are topped up to ten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Education;
using RenraTia.Platform.Numbering;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Data;

/// <summary>
/// 演示数据种子（ABP DataSeed 约定）—— 演示租户的业务数据，可重复执行、幂等。
/// 只在演示租户（配置 DemoSeed:Tenants 白名单）生效，且需开启 DemoSeed:Enabled。
/// 账号约定（自动邮箱确认）：
/// demo.campus（校区管理员）/ demo.teacher（教师）/ demo.student（学员-家长）。
/// </summary>
public class DemoDataSeedContributor : IDataSeedContributor, ITransientDependency
{
    /// <summary>
    /// The display names and user names below are also the lookup keys used on a rerun. Renaming
    /// one makes the next run create a second record instead of finding the first.
    /// </summary>
    private const string CampusOuName = "演示校区";
    private const string TeachingGroupOuName = "演示教学组";
    private const string DemoPassword = "Demo@2026";

    private const string TeacherUserName = "demo.teacher";
    private const string StudentUserName = "demo.student";
    private const string CampusAdminUserName = "demo.campus";
    private const string DemoStudentName = "演示学员";
    private const string DemoCourseName = "演示课程 · 剑桥英语 KET";
    private const string DemoClassName = "演示班 · 2026 秋季 A 班";

    private readonly IConfiguration _configuration;
    private readonly ICurrentTenant _currentTenant;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IClock _clock;
    private readonly ITenantRepository _tenantRepository;
    private readonly IUnitOfWorkManager _uowManager;
    private readonly IRepository<OrganizationUnit, Guid> _ouRepository;
    private readonly OrganizationUnitManager _ouManager;
    private readonly IdentityUserManager _userManager;
    private readonly IRepository<Instructor, Guid> _instructorRepository;
    private readonly IRepository<Student, Guid> _studentRepository;
    private readonly IRepository<Guardian, Guid> _guardianRepository;
    private readonly IRepository<Course, Guid> _courseRepository;
    private readonly IRepository<CourseClass, Guid> _classRepository;
    private readonly IRepository<Lesson, Guid> _lessonRepository;
    private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
    private readonly INumberingService _numberingService;

    public DemoDataSeedContributor(
        IConfiguration configuration,
        ICurrentTenant currentTenant,
        IGuidGenerator guidGenerator,
        IClock clock,
        ITenantRepository tenantRepository,
        IUnitOfWorkManager uowManager,
        IRepository<OrganizationUnit, Guid> ouRepository,
        OrganizationUnitManager ouManager,
        IdentityUserManager userManager,
        IRepository<Instructor, Guid> instructorRepository,
        IRepository<Student, Guid> studentRepository,
        IRepository<Guardian, Guid> guardianRepository,
        IRepository<Course, Guid> courseRepository,
        IRepository<CourseClass, Guid> classRepository,
        IRepository<Lesson, Guid> lessonRepository,
        IRepository<ClassEnrollment, Guid> enrollmentRepository,
        INumberingService numberingService)
    {
        _configuration = configuration;
        _currentTenant = currentTenant;
        _guidGenerator = guidGenerator;
        _clock = clock;
        _tenantRepository = tenantRepository;
        _uowManager = uowManager;
        _ouRepository = ouRepository;
        _ouManager = ouManager;
        _userManager = userManager;
        _instructorRepository = instructorRepository;
        _studentRepository = studentRepository;
        _guardianRepository = guardianRepository;
        _courseRepository = courseRepository;
        _classRepository = classRepository;
        _lessonRepository = lessonRepository;
        _enrollmentRepository = enrollmentRepository;
        _numberingService = numberingService;
    }

    /// <summary>
    /// The gates run from cheapest to costliest and each one returns silently, so a skipped tenant
    /// leaves no trace beyond the absence of data.
    /// </summary>
    public async Task SeedAsync(DataSeedContext context)
    {
        // 教务能力整体关闭时不播演示数据
        if (!RenraTiaEducationFeature.Enabled)
        {
            return;
        }

        // A host-side seed call has no TenantId, so demo data is only ever written inside a
        // tenant.
        if (!context.TenantId.HasValue)
        {
            return;
        }

        // 演示数据开关
        if (!_configuration.GetValue<bool>("DemoSeed:Enabled"))
        {
            return;
        }

        // This lookup runs before the tenant switch below, in whatever tenant scope the caller is
        // using.
        var tenant = await _tenantRepository.FindAsync(context.TenantId.Value);
        if (tenant == null)
        {
            return;
        }

        // 只播配置白名单中的演示租户（DemoSeed:Tenants）
        var allowedTenants = _configuration.GetSection("DemoSeed:Tenants").Get<string[]>() ?? Array.Empty<string>();
        // A missing DemoSeed:Tenants section becomes an empty array, so nothing is seeded. The
        // match ignores case, so a whitelist entry "demo" accepts a tenant named "Demo".
        if (!allowedTenants.Contains(tenant.Name, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // Every repository query and every _currentTenant.Id used by the helpers depends on this
        // switch. It is disposed when SeedAsync returns.
        using var _ = _currentTenant.Change(context.TenantId, null);

        // 1) 组织架构：演示校区 + 演示教学组
        var campus = await EnsureCampusAsync(context.TenantId.Value);

        // 2) 三个演示账号（校区管理员 / 教师 / 学员-家长）+ OU 归属
        var teacher = await EnsureUserAsync(TeacherUserName, "演示", "教师", "13800000001", "instructor", campus.Id);
        var student = await EnsureUserAsync(StudentUserName, "演示", "学员", "13800000002", "student", campus.Id);
        var campusAdmin = await EnsureUserAsync(CampusAdminUserName, "演示", "校区管理员", "13800000003", "campus-admin", campus.Id);

        // 3) 教师专属档案（按 UserId 幂等）
        await EnsureInstructorProfileAsync(teacher);

        // 4) 学员档案（姓名幂等）+ 监护人（手机幂等）绑定学员账号
        var demoStudent = await EnsureStudentAsync(student.Id, campus.Id);
        // Must follow EnsureStudentAsync, because the guardian is keyed on the student's Id.
        await EnsureGuardianAsync(demoStudent, student.Id);

        // 5) 演示课程 + 演示班（开班）
        var demoClass = await EnsureCourseAndClassAsync(teacher, campus.Id);

        // 6) 10 节排课记录（幂等补齐）
        await EnsureLessonsAsync(demoClass);

        // 7) 班级报名
        await EnsureEnrollmentAsync(demoStudent, demoClass);
    }

    /// <summary>
    /// 演示校区 OU（租户作用域内）：上级 → 演示校区 → 演示教学组。按展示名幂等；
    /// 上级优先取顶层「总部」，否则取任一顶层 OU，都没有则建在根下。
    /// </summary>
    private async Task<OrganizationUnit> EnsureCampusAsync(Guid tenantId)
    {
        // The campus is found by display name alone, anywhere in the tenant's unit tree, not by
        // its parent.
        var campus = await _ouRepository.FirstOrDefaultAsync(x => x.DisplayName == CampusOuName);
        if (campus != null)
        {
            // An existing campus returns at once, without checking whether its teaching group
            // exists.
            return campus;
        }

        // The parent is a top-level unit named "总部" if there is one, otherwise any top-level unit.
        // If neither exists, hq is null and the campus becomes a root unit.
        var hq = await _ouRepository.FirstOrDefaultAsync(x => x.ParentId == null && x.DisplayName == "总部")
                 ?? await _ouRepository.FirstOrDefaultAsync(x => x.ParentId == null);
        campus = new OrganizationUnit(_guidGenerator.Create(), CampusOuName, hq?.Id, tenantId);
        await _ouManager.CreateAsync(campus);
        await _ouRepository.InsertAsync(campus, autoSave: true);

        // The teaching group is created as a child of the campus, so it needs the campus Id
        // assigned above.
        var group = new OrganizationUnit(_guidGenerator.Create(), TeachingGroupOuName, campus.Id, tenantId);
        await _ouManager.CreateAsync(group);
        await _ouRepository.InsertAsync(group, autoSave: true);

        return campus;
    }

    /// <summary>
    /// 演示账号（按用户名幂等）：建号（自动邮箱确认）→ 板块角色 → 入校区 OU。
    /// </summary>
    private async Task<IdentityUser> EnsureUserAsync(
        string userName,
        string name,
        string surname,
        string phoneNumber,
        string roleName,
        Guid organizationUnitId)
    {
        // Users are found by user name inside the current tenant. An existing account keeps its
        // name, phone and password, and only its role and unit membership are topped up.
        var user = await _userManager.FindByNameAsync(userName);
        if (user == null)
        {
            user = new IdentityUser(_guidGenerator.Create(), userName, userName + "@renratia.demo", _currentTenant.Id)
            {
                Name = name,
                Surname = surname
            };
            user.SetPhoneNumber(phoneNumber, confirmed: true);
            user.SetEmailConfirmed(true);
            // A failed create throws through EnsureSucceeded and ends the seed run. No later step
            // runs.
            EnsureSucceeded(await _userManager.CreateAsync(user, DemoPassword), "创建演示账号 " + userName + " 失败");

            // 先保存新账号，再做角色 / OU 分配
            await _uowManager.Current.SaveChangesAsync();
        }

        // The role is granted only when missing, so reruns do not add duplicate role links. Any
        // failure result, such as one for a role that does not exist in the tenant, throws and
        // stops the seed.
        if (!await _userManager.IsInRoleAsync(user, roleName))
        {
            EnsureSucceeded(await _userManager.AddToRoleAsync(user, roleName),
                $"给 {userName} 授予角色 {roleName} 失败");
        }

        // Membership is checked against the user's OrganizationUnits collection before adding, so
        // the campus link is added only once.
        if (!user.OrganizationUnits.Any(x => x.OrganizationUnitId == organizationUnitId))
        {
            await _userManager.AddToOrganizationUnitAsync(user.Id, organizationUnitId);
        }

        return user;
    }

    /// <summary>
    /// Turns a failed IdentityResult into a BusinessException whose message lists every error as
    /// Code=Description joined by "; ". An example is "RenraTia:DemoSeedFailed: &lt;message&gt;:
    /// DuplicateUserName=…".
    /// </summary>
    private static void EnsureSucceeded(IdentityResult result, string message)
    {
        if (!result.Succeeded)
        {
            throw new BusinessException("RenraTia:DemoSeedFailed: " +
                message + ": " + string.Join("; ", result.Errors.Select(e => e.Code + "=" + e.Description)));
        }
    }

    /// <summary>
    /// 教师专属档案（按 UserId 幂等）。
    /// </summary>
    private async Task EnsureInstructorProfileAsync(IdentityUser teacher)
    {
        // The profile is keyed on the teacher's UserId, not on its display name. Renaming the
        // profile does not cause a duplicate.
        var profile = await _instructorRepository.FirstOrDefaultAsync(x => x.UserId == teacher.Id);
        if (profile != null)
        {
            return;
        }

        // The new profile is tied to the teacher account through teacher.Id. All other values are
        // fixed demo values.
        var instructor = new Instructor(
            _guidGenerator.Create(),
            _currentTenant.Id,
            "演示教师",
            teacher.Id,
            InstructorTitle.Senior,
            "13800000001",
            new DateTime(2024, 9, 1),
            0,
            "演示数据（DemoDataSeedContributor 自动创建）");
        await _instructorRepository.InsertAsync(instructor, autoSave: true);
    }

    /// <summary>
    /// 学员档案（按姓名幂等），归属 <paramref name="departmentId"/>（演示校区）；已存在则补绑学员账号。
    /// </summary>
    private async Task<Student> EnsureStudentAsync(Guid userId, Guid departmentId)
    {
        // The student is found by name only. If a record with that name is linked to a different
        // account, it is re-linked to the demo student account rather than duplicated.
        var existing = await _studentRepository.FirstOrDefaultAsync(x => x.Name == DemoStudentName);
        if (existing != null)
        {
            if (existing.UserId != userId)
            {
                existing.SetUserId(userId);
                await _studentRepository.UpdateAsync(existing, autoSave: true);
            }
            return existing;
        }

        // A number is drawn from the numbering service only on this creation path, so reruns never
        // use up student numbers.
        var studentNo = await _numberingService.NextAsync("Student", "STU", 4);
        var student = new Student(
            _guidGenerator.Create(),
            _currentTenant.Id,
            studentNo,
            DemoStudentName,
            Gender.Female,
            new DateTime(2012, 5, 18),
            "13800000002",
            "demo.student@renratia.demo",
            "演示数据",
            "演示,剑桥英语",
            "演示数据（DemoDataSeedContributor 自动创建）",
            departmentId);
        // The account link is set before the insert, so the stored record is already bound.
        student.SetUserId(userId);
        await _studentRepository.InsertAsync(student, autoSave: true);
        return student;
    }

    /// <summary>监护人（按学员 + 手机幂等）绑定学员账号。</summary>
    private async Task EnsureGuardianAsync(Student student, Guid userId)
    {
        // The guardian is keyed on both the student and the fixed phone number. A guardian of the
        // same student with another phone does not match.
        var guardian = await _guardianRepository.FirstOrDefaultAsync(
            x => x.StudentId == student.Id && x.Phone == "13800000002");
        if (guardian != null)
        {
            // Only an unbound guardian is bound here. A guardian already bound to any account,
            // even a different one, is left unchanged.
            if (!guardian.UserId.HasValue)
            {
                guardian.RegenerateBindCode();
                guardian.Bind(userId, guardian.BindCode);
                await _guardianRepository.UpdateAsync(guardian, autoSave: true);
            }
            return;
        }

        guardian = new Guardian(
            _guidGenerator.Create(),
            _currentTenant.Id,
            student.Id,
            "演示家长",
            "13800000002",
            "母亲",
            true,
            "演示数据（DemoDataSeedContributor 自动创建）");
        // A fresh bind code is generated and passed straight back into Bind, so the guardian is
        // bound to the account without any outside code exchange.
        guardian.RegenerateBindCode();
        guardian.Bind(userId, guardian.BindCode);
        await _guardianRepository.InsertAsync(guardian, autoSave: true);
    }

    /// <summary>演示课程（按名幂等，按课时）+ 演示班（按名幂等，开班）。</summary>
    private async Task<CourseClass> EnsureCourseAndClassAsync(IdentityUser teacher, Guid departmentId)
    {
        // The course is found by name. An existing course is reused as it is, and its price and
        // hour values are not reapplied.
        var course = await _courseRepository.FirstOrDefaultAsync(x => x.Name == DemoCourseName);
        if (course == null)
        {
            // The course number is drawn only when a new course is created.
            var courseNo = await _numberingService.NextAsync("Course", "CRS", 4);
            course = new Course(
                _guidGenerator.Create(),
                _currentTenant.Id,
                courseNo,
                DemoCourseName,
                CourseBillingType.ByHour,
                180m,
                24,
                90,
                180,
                null,
                "英语",
                "演示数据（DemoDataSeedContributor 自动创建）");
            await _courseRepository.InsertAsync(course, autoSave: true);
        }

        // The class is found by name alone. An existing class is returned even if it belongs to
        // another course or teacher, and its dates are not moved.
        var demoClass = await _classRepository.FirstOrDefaultAsync(x => x.Name == DemoClassName);
        if (demoClass != null)
        {
            return demoClass;
        }

        // 班级起始日 = 今天往前推 28 天，结束日 = 起始日后 112 天
        var today = _clock.Now.Date;
        // For example, if today is 1 March, the start is 1 February and the end, 112 days later,
        // is 24 May, which is 84 days after today.
        var startDate = today.AddDays(-28);

        // The class number is drawn only when the class is new.
        var classNo = await _numberingService.NextAsync("CourseClass", "CLS", 4);
        demoClass = new CourseClass(
            _guidGenerator.Create(),
            _currentTenant.Id,
            classNo,
            course.Id,
            course.Name,
            DemoClassName,
            "2026 秋·第 1 期",
            20,
            "演示教室 A",
            teacher.Id,
            "演示教师",
            startDate,
            startDate.AddDays(112),
            "演示数据（DemoDataSeedContributor 自动创建）",
            departmentId);
        // Open is called before the insert, so the class is stored already opened.
        demoClass.Open();
        await _classRepository.InsertAsync(demoClass, autoSave: true);
        return demoClass;
    }

    /// <summary>
    /// 10 节排课记录（按班级幂等补齐）：以本周一为锚点前后各两周，每周周二晚 + 周六上午；
    /// 已有 10 节则跳过。
    /// </summary>
    private async Task EnsureLessonsAsync(CourseClass demoClass)
    {
        // The check counts the class's lessons rather than matching dates. Any ten lessons,
        // wherever they fall, stop further inserts.
        var existingCount = await _lessonRepository.CountAsync(x => x.ClassId == demoClass.Id);
        if (existingCount >= 10)
        {
            return;
        }

        var today = _clock.Now.Date;
        // For a Wednesday, DayOfWeek is 3, so the offset is -2 days and lands on that week's
        // Monday; a Sunday (0) goes back 6 days to the Monday before it.
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));

        var slots = new List<(DateTime Date, TimeOnly Start, TimeOnly End)>();
        // Five weeks, from two weeks before to two weeks after the anchor week, each give a
        // Tuesday 19:00–20:30 slot and a Saturday 10:00–11:30 slot. That makes ten slots, ordered
        // by week.
        for (var w = -2; w <= 2; w++)
        {
            slots.Add((monday.AddDays(w * 7 + 1), new TimeOnly(19, 0), new TimeOnly(20, 30))); // 周二
            slots.Add((monday.AddDays(w * 7 + 5), new TimeOnly(10, 0), new TimeOnly(11, 30))); // 周六
        }

        // Filling starts at the index equal to the existing count. With 3 lessons present, slots 3
        // to 9 are inserted, giving 7 new lessons. The dates are worked out again from today on
        // each run.
        for (var i = existingCount; i < slots.Count; i++)
        {
            var slot = slots[i];
            // Each new lesson draws its own number, so a partial top-up uses only as many numbers
            // as lessons it adds.
            var lessonNo = await _numberingService.NextAsync("Lesson", "LSN", 4);
            // Class name, course name, teacher and classroom are copied from the class record onto
            // each lesson rather than looked up.
            var lesson = new Lesson(
                _guidGenerator.Create(),
                _currentTenant.Id,
                lessonNo,
                demoClass.Id,
                demoClass.Name,
                demoClass.CourseName,
                null,
                demoClass.TeacherId,
                demoClass.TeacherName,
                demoClass.ClassroomName,
                slot.Date,
                slot.Start,
                slot.End,
                "演示数据（DemoDataSeedContributor 自动创建）");
            await _lessonRepository.InsertAsync(lesson, autoSave: true);
        }
    }

    /// <summary>班级报名（按学员 + 班级幂等）：按课时 24 节、金额 ¥4320，28 天前报名。</summary>
    private async Task EnsureEnrollmentAsync(Student student, CourseClass demoClass)
    {
        // The enrollment is keyed on both the student and the class, so each pair gets exactly one
        // enrollment.
        var enrollment = await _enrollmentRepository.FirstOrDefaultAsync(
            x => x.StudentId == student.Id && x.ClassId == demoClass.Id);
        if (enrollment != null)
        {
            return;
        }

        // The dates are relative to today on the run that creates the enrollment: 28 days back and
        // 152 days ahead. If today is 1 March, that is 1 February to 31 July.
        enrollment = new ClassEnrollment(
            _guidGenerator.Create(),
            _currentTenant.Id,
            student.Id,
            student.Name,
            demoClass.Id,
            demoClass.Name,
            CourseBillingType.ByHour,
            24,
            4320m,
            _clock.Now.Date.AddDays(-28),
            _clock.Now.Date.AddDays(152),
            null,
            "演示数据（DemoDataSeedContributor 自动创建）");
        // Saved immediately, so a rerun in the same process finds the enrollment and returns
        // early.
        await _enrollmentRepository.InsertAsync(enrollment, autoSave: true);
    }
}
