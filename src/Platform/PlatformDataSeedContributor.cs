/*
 * Seeds default reference data into one database per SeedAsync call. Every seed method checks a
 * key and then inserts, so repeated runs only add what is missing. Positions and message templates
 * go into every database. Languages, jobs, the welcome notice, the CPU rule and editions are added
 * only when the context has no tenant. Each insert saves at once, so a later existence check in
 * the same run sees rows written earlier. After the template inserts, two follow-up passes fill in
 * blank secondary channels on named templates, which also reaches templates stored by earlier
 * runs.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using RenraTia.Localization;
using RenraTia.Platform.Messaging;
using RenraTia.Platform.Monitoring;
using RenraTia.Platform.Saas;
using Microsoft.Extensions.Options;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Localization;
using Volo.Abp.Timing;

namespace RenraTia.Platform;

/// <summary>
/// 平台数据种子。
/// 岗位、模板为全局数据；定时任务等主机能力只在宿主库执行一次，不进入租户库。
/// </summary>
public class PlatformDataSeedContributor : IDataSeedContributor, ITransientDependency
{
    /// <summary>
    /// Each repository serves exactly one seed method. All of them, with the generator, clock and
    /// options below, come from the container because the class is registered as a transient
    /// dependency.
    /// </summary>
    private readonly IRepository<Position, Guid> _positionRepository;
    private readonly IRepository<ScheduledJob, Guid> _jobRepository;
    private readonly IRepository<SysNotice, Guid> _noticeRepository;
    private readonly IRepository<MessageTemplate, Guid> _messageTemplateRepository;
    private readonly IRepository<TenantEdition, Guid> _editionRepository;
    private readonly IRepository<AppLanguage, Guid> _languageRepository;
    private readonly IRepository<MetricAlertRule, Guid> _metricAlertRuleRepository;
    /// <summary>
    /// Every seeded entity gets its id from this generator, so ids follow whatever IGuidGenerator
    /// the application registers.
    /// </summary>
    private readonly IGuidGenerator _guidGenerator;
    /// <summary>
    /// Supplies the current time for two values: a job's first NextRunTime and the welcome notice's
    /// publish time.
    /// </summary>
    private readonly IClock _clock;
    private readonly AbpLocalizationOptions _localizationOptions;

    public PlatformDataSeedContributor(
        IRepository<Position, Guid> positionRepository,
        IRepository<ScheduledJob, Guid> jobRepository,
        IRepository<SysNotice, Guid> noticeRepository,
        IRepository<MessageTemplate, Guid> messageTemplateRepository,
        IRepository<TenantEdition, Guid> editionRepository,
        IRepository<AppLanguage, Guid> languageRepository,
        IRepository<MetricAlertRule, Guid> metricAlertRuleRepository,
        IGuidGenerator guidGenerator,
        IClock clock,
        IOptions<AbpLocalizationOptions> localizationOptions)
    {
        _positionRepository = positionRepository;
        _jobRepository = jobRepository;
        _noticeRepository = noticeRepository;
        _messageTemplateRepository = messageTemplateRepository;
        _editionRepository = editionRepository;
        _languageRepository = languageRepository;
        _metricAlertRuleRepository = metricAlertRuleRepository;
        _guidGenerator = guidGenerator;
        _clock = clock;
        // Options are read once here, so SeedLanguagesAsync sees the language list as it stood
        // when this instance was created.
        _localizationOptions = localizationOptions.Value;
    }

    /// <summary>
    /// The two shared seeds run before the tenant check, so a tenant database receives only
    /// positions and templates. The host-only steps have no data dependency on each other, because
    /// each one checks and writes only its own table.
    /// </summary>
    public async Task SeedAsync(DataSeedContext context)
    {
        // 岗位、报读消息模板是「租户可看」的全局数据，宿主与租户都要有
        await SeedPositionsAsync();
        await SeedMessageTemplatesAsync();

        // 定时任务、通知公告、告警规则、版本与语言配置是主机能力；独立租户库不携带这些宿主表
        if (context.TenantId == null)
        {
            await SeedLanguagesAsync();
            await SeedJobsAsync();
            await SeedNoticeAsync();
            await SeedMetricAlertRulesAsync();
            await SeedEditionsAsync();
        }
    }

    /// <summary>
    /// Mirrors every culture configured in AbpLocalizationOptions into the language table, keyed by
    /// CultureName. For example, with two configured cultures and one already stored, one row is
    /// inserted. The stored row is left untouched even if its display name now differs.
    /// </summary>
    private async Task SeedLanguagesAsync()
    {
        foreach (var language in _localizationOptions.Languages)
        {
            if (await _languageRepository.AnyAsync(x => x.CultureName == language.CultureName))
            {
                continue;
            }

            // The last constructor argument is always passed as true for seeded languages. Rows
            // that already exist keep whatever value they hold.
            await _languageRepository.InsertAsync(
                new AppLanguage(
                    _guidGenerator.Create(),
                    language.CultureName,
                    language.DisplayName,
                    true),
                autoSave: true);
        }
    }

    /// <summary>
    /// Four positions are keyed by Code. The third tuple item becomes the sort value, so they sort
    /// 1 to 4 from SUPER_ADMIN to STUDENT.
    /// </summary>
    private async Task SeedPositionsAsync()
    {
        var seeds = new[]
        {
            ("SUPER_ADMIN", "超级管理员", 1, "平台最高权限岗位"),
            ("TENANT_ADMIN", "租户管理员", 2, "租户内管理岗"),
            ("INSTRUCTOR", "教师", 3, "教学岗"),
            ("STUDENT", "学生", 4, "学员岗")
        };
        foreach (var (code, name, sort, remark) in seeds)
        {
            // The match is on Code only. A position whose name, sort or remark was edited still
            // counts as present and is never reset.
            if (await _positionRepository.AnyAsync(x => x.Code == code))
            {
                continue;
            }

            await _positionRepository.InsertAsync(new Position(_guidGenerator.Create(), code, name, null, sort, remark, true), autoSave: true);
        }
    }

    /// <summary>
    /// Registers host-side jobs by JobKey. The cron text is stored as given and is also used to
    /// compute the first run time.
    /// </summary>
    private async Task SeedJobsAsync()
    {
        var seeds = new[]
        {
            ("示例日志任务", "demo-log", "*/10 * * * *", "每 10 分钟写一条心跳日志，用于验证调度链路"),
            ("过期通知清理", "notice-cleanup", "0 3 * * *", "每天 03:00 清理 90 天前的草稿通知"),
            ("API 调用日志清理", "api-call-log-cleanup", "30 4 * * *", "每天 04:30 清理 30 天前的开放平台调用日志"),
            ("订阅到期巡检", "subscription-expiry-scan", "0 9 * * *", "每天 09:00 提醒即将到期租户，并把到期未续费的订阅降级到免费版"),
            ("租户库健康巡检", "tenant-database-health", "*/30 * * * *", "每 30 分钟逐库探测租户独立库连通性，落健康快照；失败只标记该库不改开通状态"),
            ("月度账单生成", "subscription-monthly-bill", "0 9 1 * *", "每月 1 日 09:00 汇总上个月已收款订单，生成租户账单并发送通知"),
            ("消息 Outbox 扫描", "message-outbox-scan", "* * * * *", "每分钟把待投递的消息按批次发出；失败的消息按退避策略自动重试"),
            ("导出文件清理", "export-job-cleanup", "15 3 * * *", "每天 03:15 删除超过保留期的导出文件，任务记录保留并标记为已过期"),
            ("报读订单超时关单", "enrollment-order-close", "*/5 * * * *", "每 5 分钟扫描超时未支付的报读订单并关闭，释放班级容量坑位（P11-1，幂等）"),
            ("报读订单支付对账", "enrollment-order-reconcile", "*/5 * * * *", "每 5 分钟对创建超过 10 分钟的待支付报读订单主动查单，查到已支付走统一收款入口补建学籍（P11-2，回调丢失兜底，幂等）"),
            ("报读日终对账", "enrollment-daily-closing", "10 0 * * *", "每天 00:10 结算前一日：应收/实收/退款汇总 + 订单台账、收款流水、退款单三方勾稽，差异留痕（P11-4，幂等）"),
            ("报表订阅调度", "report-subscription", "* * * * *", "每分钟扫一次到期报表订阅：入队导出任务并给订阅人发站内信/邮件（P16-2，跨租户，幂等）"),
            ("资源指标采样", "metric-sampling", "*/5 * * * *", "每 5 分钟采样当前进程的 CPU/内存/GC/线程/数据库连接与体积，保留 7 天（P16-4，多实例按来源进程分别记录）"),
            ("指标阈值告警", "metric-alert", "*/5 * * * *", "每 5 分钟取最新采样评估告警规则：连续 N 点超阈值发站内信（可配邮件/企业微信次要通道），恢复时通知，冷却期内不重复（P17-1/P17-3）"),
            ("登录会话超时收尾", "login-session-timeout", "*/10 * * * *", "每 10 分钟把超过无活动阈值的未关闭登录会话按最后活动时间收尾（幂等）")
        };
        foreach (var (name, key, cron, description) in seeds)
        {
            // JobKey is the only identity checked. Changing a job's name, cron or description in
            // the array does not affect a stored row with the same key.
            if (await _jobRepository.AnyAsync(x => x.JobKey == key))
            {
                continue;
            }

            var job = new ScheduledJob(_guidGenerator.Create(), name, key, cron, description, true);
            // If CronSchedule.TryParse rejects the expression, the job is still inserted with
            // NextRunTime null. Otherwise the next occurrence after the clock's current time is
            // stored. For example, "0 3 * * *" seeded at 14:00 gives 03:00 the next day under the
            // usual five-field cron reading.
            job.NextRunTime = CronSchedule.TryParse(cron, out var schedule, out _) ? schedule.GetNextOccurrence(_clock.Now) : null;
            await _jobRepository.InsertAsync(job, autoSave: true);
        }
    }

    /// <summary>
    /// An existing notice of any kind blocks this step. The welcome notice therefore appears only
    /// in a host database whose notice table is empty.
    /// </summary>
    private async Task SeedNoticeAsync()
    {
        if (await _noticeRepository.AnyAsync())
        {
            return;
        }

        var notice = new SysNotice(
            _guidGenerator.Create(),
            "欢迎使用 RenraTia",
            "RenraTia 是基于 ABP 的多租户教学平台基础框架：已内置教材体系、数据字典、岗位、通知公告、文件管理、定时任务、数据权限与系统监控。",
            NoticeType.Notice,
            true);
        // Publish runs before the insert, so the row is saved once, already in its published
        // state, with the seeding time as its publish time.
        notice.Publish(_clock.Now);
        await _noticeRepository.InsertAsync(notice, autoSave: true);
    }

    /// <summary>
    /// 预置的报名/下单触达模板。旧环境缺失的模板会按 Code 补齐，已维护过的模板不覆盖。
    /// </summary>
    private async Task SeedMessageTemplatesAsync()
    {
        // Each tuple is (code, name, channel, subject, body, remark), and SMS entries pass a null
        // subject. Placeholders use double braces, and the remark lists the variables a sender
        // must supply, so an edit to a body should keep the two in step.
        var seeds = new[]
        {
            ("Account.Welcome", "账号开通欢迎", MessageChannel.Email, "欢迎加入 RenraTia，{{ userName }}",
                "<p>您好 {{ userName }}：</p><p>您的 RenraTia 账号已开通，登录账号为 <b>{{ email }}</b>。</p><p>请及时修改初始密码。</p>",
                "新用户开通时发送；变量：userName、email"),
            ("Account.VerifyCode", "登录验证码（短信）", MessageChannel.Sms, null,
                "您的验证码是 {{ code }}，{{ expireMinutes }} 分钟内有效，请勿泄露。",
                "短信验证码；变量：code、expireMinutes"),
            ("System.Alert", "系统告警（企业微信）", MessageChannel.WeCom, "RenraTia 系统告警",
                "**{{ level }}**\n> 时间：{{ time }}\n> 内容：{{ message }}",
                "运维告警推送；变量：level、time、message"),
            ("Monitor.MetricAlert", "指标阈值告警（站内信）", MessageChannel.InApp, "【{{ level }}】{{ title }}",
                "<p>{{ detail }}</p><p style=\"color:#888\">来自指标阈值告警（P17-1）；可在系统监控 → 告警规则中调整。</p>",
                "服务监控指标连续 N 点超阈值时触发；变量：level（告警/已恢复）、title、detail"),
            ("Notice.Broadcast", "站内信广播", MessageChannel.InApp, "{{ title }}", "{{ content }}", "站内信；变量：title、content"),
            ("Education.BalanceAlert",
                "课时余额催费提醒（短信）", MessageChannel.Sms, null,
                "家长您好，学员 {{ studentName }} 的「{{ className }}」剩余课时仅 {{ remainingSessions }} 次（预警线 {{ threshold }}），请及时续费以免影响上课。",
                "教务余额预警：剩余课次 ≤ 租户阈值时发送给主监护人手机；变量：studentName、className、remainingSessions、threshold"),
            ("Education.LessonReview",
                "课后点评通知（短信）", MessageChannel.Sms, null,
                "家长您好，学员 {{ studentName }} 的「{{ className }}」课节 {{ lessonNo }} 已收到课后点评（{{ rating }} 星）：{{ content }}",
                "课后点评保存后发送给主监护人手机（P9-5）；变量：studentName、className、lessonNo、rating、content"),
            ("Subscription.Expiring", "套餐即将到期提醒", MessageChannel.InApp, "{{ tenantName }} 的套餐即将到期",
                "您当前的套餐 <b>{{ editionName }}</b> 将于 <b>{{ endTime }}</b> 到期，剩余 {{ remainingDays }} 天。<br/>到期未续费时系统会自动降级为免费版：账号与历史数据保留，但超出免费额度的功能将被限制。请及时续费。",
                "订阅到期前 7/3/1/0 天发送给租户管理员；变量：tenantName、editionName、endTime、remainingDays"),
            ("Subscription.Expired", "套餐到期降级通知", MessageChannel.InApp, "{{ tenantName }} 的套餐已到期",
                "套餐 <b>{{ editionName }}</b> 已于 {{ endTime }} 到期，系统已自动降级为 <b>{{ fallbackEditionName }}</b>。<br/>账号与历史数据均已保留，续费后立即恢复原套餐能力。",
                "订阅到期自动降级后发送；变量：tenantName、editionName、endTime、fallbackEditionName"),
            ("Subscription.MonthlyBill", "月度消费账单", MessageChannel.InApp, "{{ tenantName }} {{ periodMonth }} 账单",
                "账期：<b>{{ periodMonth }}</b><br/>当月订单 <b>{{ orderCount }}</b> 笔，实收合计 <b>¥{{ paidAmount }}</b><br/>当前套餐：<b>{{ editionName }}</b>，有效期至 {{ endTime }}<br/><span style=\"color:#888\">订单号：{{ orderNos }}</span>",
                "每月 1 日按上个月已收款订单生成并发送；变量：tenantName、periodMonth、orderCount、paidAmount、editionName、endTime、orderNos"),
            ("Invoice.Issued", "发票已开具通知", MessageChannel.InApp, "{{ tenantName }} 的发票已开具",
                "开票申请 <b>{{ requestNo }}</b> 已开具。<br/>开票金额：<b>¥{{ amount }}</b><br/>发票号码：<b>{{ invoiceNo }}</b><br/>开具日期：{{ issuedTime }}<br/>快递：{{ expressCompany }} {{ expressNo }}<br/><span style=\"color:#888\">电子发票可在「我的发票」中下载。</span>",
                "平台开具发票后发送给租户管理员；变量：tenantName、requestNo、amount、invoiceNo、issuedTime、expressCompany、expressNo"),
            ("Invoice.Rejected", "开票申请被驳回通知", MessageChannel.InApp, "{{ tenantName }} 的开票申请被驳回",
                "开票申请 <b>{{ requestNo }}</b>（金额 ¥{{ amount }}）未通过审核。<br/>驳回原因：{{ reason }}<br/><span style=\"color:#888\">请修改开票资料后重新提交，被驳回的订单已自动释放。</span>",
                "平台驳回开票申请后发送给租户管理员；变量：tenantName、requestNo、amount、reason"),
            ("Export.Completed", "导出任务完成通知", MessageChannel.InApp, "{{ providerName }} 导出完成",
                "<p>{{ providerName }} 的导出任务已完成，共 <b>{{ rowCount }}</b> 行。</p><p>文件：{{ fileName }}</p><p>请到「导出中心」下载，文件保留 7 天。</p>",
                "异步导出任务完成或失败后发送给提交人；变量：providerName、fileName、rowCount、success、errorMessage"),
            ("Review.Submitted", "审批待办通知", MessageChannel.InApp, "有新的审批单待您处理",
                "<p>{{ title }}</p><p>提交人：{{ submitter }}，审批进度：第 {{ step }} 级。</p><p>请到「审批中心」处理。</p>",
                "审批单提交/推进到指定审批人时发送；变量：ticketNo、bizType、title、submitter、step"),
            ("Review.Approved", "审批通过通知", MessageChannel.InApp, "您的审批单已通过",
                "<p>{{ title }}</p><p>审批单 {{ ticketNo }} 已全部通过（终审：{{ operator }}）。</p>",
                "审批单终审通过后发送给提交人；变量：ticketNo、bizType、title、operator、reason"),
            ("Review.Rejected", "审批驳回通知", MessageChannel.InApp, "您的审批单被驳回",
                "<p>{{ title }}</p><p>审批单 {{ ticketNo }} 被驳回（{{ operator }}）。</p><p>驳回原因：{{ reason }}</p>",
                "审批单驳回后发送给提交人；变量：ticketNo、bizType、title、operator、reason"),
            ("Enrollment.PaymentSucceeded", "缴费成功通知", MessageChannel.InApp, "缴费成功：{{ orderNo }}",
                "<p>{{ studentName }} 家长您好：</p><p>订单 <b>{{ orderNo }}</b> 本次收款 <b>¥{{ amount }}</b> 已到账。</p><p>累计实收 ¥{{ paidAmount }} / 应收 ¥{{ payableAmount }}，{{ status }}。</p><p><span style=\"color:#888\">可在「我的订单」查看收款明细。</span></p>",
                "报读订单收款成功（含分次收款）后发送给门户下单家长（P11-4）；变量：studentName、orderNo、amount、paidAmount、payableAmount、status"),
            ("Enrollment.RefundSucceeded", "退款到账通知", MessageChannel.InApp, "退款到账：{{ refundNo }}",
                "<p>{{ studentName }} 家长您好：</p><p>订单 <b>{{ orderNo }}</b> 的退款 <b>¥{{ amount }}</b> 已办理完成（退款单 {{ refundNo }}）。</p><p>回收课次：{{ sessions }}；订单累计退款 ¥{{ refundedAmount }} / 实收 ¥{{ paidAmount }}。</p><p><span style=\"color:#888\">到账时间以支付渠道为准，通常 1-3 个工作日。</span></p>",
                "报读退款审批通过并完成退款后发送给门户下单家长（P11-4）；变量：studentName、orderNo、refundNo、amount、sessions、refundedAmount、paidAmount")
        };
        // Code is the only existence key. A template already stored under that code keeps its
        // body, subject and channel even if the array text has changed.
        foreach (var (code, name, channel, subject, body, remark) in seeds)
        {
            if (await _messageTemplateRepository.AnyAsync(x => x.Code == code))
            {
                continue;
            }

            // The constructor takes body before subject, the reverse of the tuple order. Both are
            // strings, so swapping these two arguments would store the subject as the body without
            // any compile error.
            await _messageTemplateRepository.InsertAsync(new MessageTemplate(
                _guidGenerator.Create(), code, name, channel, body, subject, remark, isActive: true), autoSave: true);
        }

        // 旧环境种子补强：课后点评 / 课时余额短信补 InApp 次要通道（仅在尚未配置时补齐，已维护过的模板不覆盖）。
        await EnsureInAppSecondaryAsync("Education.LessonReview");
        // These passes run after the insert loop, so a template created earlier in this same run
        // is also reached when its SecondaryChannels is blank. A non-blank value is left as it is.
        await EnsureInAppSecondaryAsync("Education.BalanceAlert");

        // 旧环境种子补强：指标阈值告警补邮件/企业微信次要通道（运维告警常用通路）。
        await EnsureSecondaryChannelsAsync("Monitor.MetricAlert", "Email,WeCom");
    }

    /// <summary>
    /// Sets "InApp" on every template with this code whose SecondaryChannels is null, empty or
    /// whitespace. GetListAsync returns all matches, so several templates sharing one code are all
    /// handled. The effect equals EnsureSecondaryChannelsAsync(code, "InApp").
    /// </summary>
    private async Task EnsureInAppSecondaryAsync(string code)
    {
        var templates = await _messageTemplateRepository.GetListAsync(x => x.Code == code);
        foreach (var t in templates)
        {
            if (string.IsNullOrWhiteSpace(t.SecondaryChannels))
            {
                t.SetSecondaryChannels("InApp");
                await _messageTemplateRepository.UpdateAsync(t, autoSave: true);
            }
        }
    }

    /// <summary>
    /// Applies the same blank-only rule with a list chosen by the caller. The string goes to
    /// SetSecondaryChannels unchanged, in the comma-separated form used by the call above.
    /// </summary>
    private async Task EnsureSecondaryChannelsAsync(string code, string secondaryChannels)
    {
        var templates = await _messageTemplateRepository.GetListAsync(x => x.Code == code);
        foreach (var t in templates)
        {
            if (string.IsNullOrWhiteSpace(t.SecondaryChannels))
            {
                t.SetSecondaryChannels(secondaryChannels);
                await _messageTemplateRepository.UpdateAsync(t, autoSave: true);
            }
        }
    }

    /// <summary>
    /// 预置租户版本。旧环境缺失的版本会补齐，已有的不覆盖。
    /// </summary>
    private async Task SeedEditionsAsync()
    {
        // All three editions are built, each drawing a new GUID, before any existence check. An
        // edition whose Code already exists is simply discarded and its id is never stored. Prices
        // are decimal literals (0m, 299m, 999m), and displayOrder runs 1 to 3.
        var editions = new[]
        {
            new TenantEdition(_guidGenerator.Create(), "free", "免费版", 5, 512, 2, 3, 0m, 0,
                "适合试用：5 个账号、512MB 存储、3 个部门", true, displayOrder: 1),
            new TenantEdition(_guidGenerator.Create(), "pro", "专业版", 100, 10240, 50, 50, 299m, 14,
                "适合单个校区：100 个账号、10GB 存储、14 天试用", true, displayOrder: 2),
            new TenantEdition(_guidGenerator.Create(), "enterprise", "旗舰版", 0, 0, 0, 0, 999m, 30,
                "不限账号与存储、30 天试用、专属支持", true, displayOrder: 3)
        };
        foreach (var edition in editions)
        {
            // Matching is by Code (free, pro, enterprise). Changes to a price, a limit or a remark
            // here never reach an edition that is already stored.
            if (await _editionRepository.AnyAsync(x => x.Code == edition.Code))
            {
                continue;
            }

            await _editionRepository.InsertAsync(edition, autoSave: true);
        }
    }

    /// <summary>
    /// The rule's name is its existence key. If the stored rule is renamed, the next host seed run
    /// inserts another rule under this name.
    /// </summary>
    private async Task SeedMetricAlertRulesAsync()
    {
        if (await _metricAlertRuleRepository.AnyAsync(x => x.Name == "CPU 持续过高"))
        {
            return;
        }

        // The Cpu kind is paired with a threshold of 85 passed as a double. The other arguments
        // are positional, so their order must match the MetricAlertRule constructor exactly.
        var rule = new MetricAlertRule(
            _guidGenerator.Create(),
            "CPU 持续过高",
            MetricAlertKind.Cpu,
            85d,
            3,
            60,
            null,
            true,
            null,
            null);

        await _metricAlertRuleRepository.InsertAsync(rule, autoSave: true);
    }
}
