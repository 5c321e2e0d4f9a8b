/*
 * Messaging: dispatch, delivery with retries, the outbox scan, template rendering and every
 * channel (e-mail, in-app, WeCom, SMS, WeChat MP), run through the application's own services.
 * The providers are the loopback stand-in, which each test starts on free ports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Platform;
using RenraTia.Platform.Messaging;
using RenraTia.Platform.Messaging.Sms;
using RenraTia.Platform.Messaging.WeChatMp;
using RenraTia.Stubs.Loopback;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Emailing;
using Volo.Abp.SettingManagement;
using Volo.Abp.Timing;
using Xunit;

namespace RenraTia.Tests.Messaging;

/// <summary>
/// The messaging tests share the same fixture and database, so they use unique template codes and
/// fresh tenants, and they reset every global setting or configuration key they change.
/// </summary>
[Collection(AppCollection.Name)]
public class MessagingTests
{
    private readonly RenraTiaFixture _fixture;

    public MessagingTests(RenraTiaFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Picks the first registered sender for the channel from the container's IMessageSender list.
    /// </summary>
    private IMessageSender Sender(MessageChannel channel) =>
        _fixture.Get<IEnumerable<IMessageSender>>().First(x => x.Channel == channel);

    /// <summary>
    /// The log is saved with autoSave under the current tenant, so a processor that reads it back
    /// by id in the same test finds it committed.
    /// </summary>
    private async Task<MessageLog> InsertLogAsync(MessageChannel channel, string receiver, string content)
    {
        var log = new MessageLog(Guid.NewGuid(), "Test.Log", channel, receiver, "Subject", content);
        return await _fixture.Get<IRepository<MessageLog, Guid>>().InsertAsync(log, autoSave: true);
    }

    /// <summary>Records what the outbox processor pushes for in-app messages.</summary>
    private class RecordingNotifier : IRealtimeNotifier
    {
        /// <summary>
        /// One tuple is recorded per push, in call order, so the tests can check the tenant, the
        /// user and the log id of each in-app delivery.
        /// </summary>
        public List<(Guid? TenantId, Guid UserId, RealtimeMessageNotification Notification)> Messages { get; } = new();

        public Task NotifyMessageReceivedAsync(Guid? tenantId, Guid userId, RealtimeMessageNotification notification)
        {
            Messages.Add((tenantId, userId, notification));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Export notices are not under test here, so they complete without being recorded.
        /// </summary>
        public Task NotifyExportCompletedAsync(Guid? tenantId, Guid userId, RealtimeExportNotification notification) =>
            Task.CompletedTask;
    }

    /// <summary>An in-app sender that takes a while and counts its sends per receiver.</summary>
    private class SlowSender : IMessageSender
    {
        /// <summary>
        /// A concurrent dictionary, because two scans may call SendAsync at the same time;
        /// AddOrUpdate stores 1 on the first send to a receiver and adds one on each later send.
        /// </summary>
        public ConcurrentDictionary<string, int> Sends { get; } = new();

        public MessageChannel Channel => MessageChannel.InApp;

        public Task<bool> IsConfiguredAsync() => Task.FromResult(true);

        public async Task SendAsync(MessageSendingContext context)
        {
            Sends.AddOrUpdate(context.Receiver!, 1, (_, count) => count + 1);
            // The delay keeps the first scan's batch in flight long enough for the second scan to
            // overlap it.
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// ActivatorUtilities fills the notifier parameter from the argument and resolves every other
    /// dependency from the fixture's services.
    /// </summary>
    private MessageOutboxProcessor ProcessorWith(RecordingNotifier notifier) =>
        ActivatorUtilities.CreateInstance<MessageOutboxProcessor>(_fixture.Services, notifier);

    [Fact]
    public async Task Dispatch_prefers_the_tenant_template_renders_it_and_delivers_primary_and_secondary_channels()
    {
        // A unique template code keeps logs from other tests or earlier runs out of the
        // GetListAsync filter used below.
        var code = "Test.Dispatch." + Guid.NewGuid().ToString("N");
        var templates = _fixture.Get<IRepository<MessageTemplate, Guid>>();
        // The host template with the same code is inserted outside any tenant scope; dispatching
        // inside the tenant must pick the tenant copy instead.
        await templates.InsertAsync(new MessageTemplate(Guid.NewGuid(), code, "host", MessageChannel.InApp, "host {{ name }}"), autoSave: true);
        var tenantId = Guid.NewGuid();
        var userId = Guid.NewGuid();
        using (_fixture.Tenant(tenantId))
        {
            // The secondary channel list repeats the primary InApp channel and names Sms, for
            // which the request below supplies no receiver.
            await templates.InsertAsync(new MessageTemplate(Guid.NewGuid(), code, "tenant", MessageChannel.InApp,
                "Hello {{ name }}", subject: "Hi {{ name }}", secondaryChannels: "Email, Sms, InApp"), autoSave: true);

            // The primary receiver is the user id as text; only Email gets an explicit secondary
            // receiver.
            var result = await _fixture.Get<IMessageDispatcher>().SendAsync(new MessageSendRequest
            {
                TemplateCode = code,
                Receiver = userId.ToString(),
                SecondaryReceivers = { [MessageChannel.Email] = "someone@example.com" },
                Model = { ["name"] = "Ann" }
            });

            Assert.True(result.IsSuccess);
            var logs = await _fixture.Get<IRepository<MessageLog, Guid>>().GetListAsync(x => x.TemplateCode == code);
            // InApp (primary, Success) and Email (Skipped: no SMTP settings); Sms has no usable receiver.
            Assert.Equal(2, logs.Count);
            // result.LogId identifies the primary log among the two stored logs.
            var primary = logs.Single(x => x.Id == result.LogId);
            // Both subject and body are rendered from the tenant template with name = "Ann", and
            // the log takes its TenantId from the scope.
            Assert.Equal(("Hi Ann", "Hello Ann", tenantId), (primary.Subject, primary.Content, primary.TenantId));
            Assert.Equal(MessageSendStatus.Skipped, logs.Single(x => x.Channel == MessageChannel.Email).Status);

            // The primary in-app delivery also created exactly one notice aimed at that user,
            // carrying the rendered body.
            var notice = (await _fixture.Get<IRepository<SysNotice, Guid>>().GetListAsync(x => x.TargetUserId == userId)).Single();
            Assert.Equal("Hello Ann", notice.Content);
        }

        // An unknown template code fails the dispatch with a BusinessException instead of storing
        // a log.
        await Assert.ThrowsAsync<BusinessException>(() => _fixture.Get<IMessageDispatcher>()
            .SendAsync(new MessageSendRequest { TemplateCode = "Test.Missing." + Guid.NewGuid() }));
        var inactive = "Test.Inactive." + Guid.NewGuid().ToString("N");
        // An inactive template is refused with its own error code rather than skipped.
        await templates.InsertAsync(new MessageTemplate(Guid.NewGuid(), inactive, "off", MessageChannel.InApp, "x", isActive: false), autoSave: true);
        var ex = await Assert.ThrowsAsync<BusinessException>(() => _fixture.Get<IMessageDispatcher>()
            .SendAsync(new MessageSendRequest { TemplateCode = inactive }));
        Assert.Equal("RenraTia:MessageTemplateInactive", ex.Code);
    }

    [Fact]
    public async Task Deliver_retries_after_1_2_5_10_30_minutes_then_fails()
    {
        using (_fixture.Tenant(Guid.NewGuid()))
        {
            // A blank body can't become a notice, so the in-app sender throws every time.
            var log = await InsertLogAsync(MessageChannel.InApp, Guid.NewGuid().ToString(), "");
            // The processor comes from the container here, so it uses the registered senders and
            // notifier.
            var processor = _fixture.Get<IMessageOutboxProcessor>();
            var clock = _fixture.Get<IClock>();
            foreach (var minutes in new[] { 1, 2, 5, 10, 30 })
            {
                // The clock is read before and after each attempt because the processor reads it
                // in between; the retry time must lie between before+m and after+m.
                var before = clock.Now;
                await processor.DeliverAsync(log);
                // While retries remain, a failed attempt leaves the log Pending with a new retry
                // time.
                Assert.Equal(MessageSendStatus.Pending, log.Status);
                Assert.InRange(log.NextRetryTime!.Value, before.AddMinutes(minutes), clock.Now.AddMinutes(minutes));
            }

            // A sixth failing attempt comes after the five scheduled retries: the stored log turns
            // Failed, RetryCount stays at 5, the retry time is cleared and the error text is kept.
            await processor.DeliverAsync(log);
            // The log is read back from the repository to confirm that DeliverAsync persisted the
            // outcome.
            var stored = await _fixture.Get<IRepository<MessageLog, Guid>>().GetAsync(log.Id);
            Assert.Equal((MessageSendStatus.Failed, 5, null), (stored.Status, stored.RetryCount, stored.NextRetryTime));
            Assert.NotNull(stored.ErrorMessage);
        }
    }

    [Fact]
    public async Task Deliver_skips_unconfigured_channels_and_tells_the_realtime_notifier_of_in_app_messages()
    {
        var tenantId = Guid.NewGuid();
        using (_fixture.Tenant(tenantId))
        {
            var notifier = new RecordingNotifier();
            var processor = ProcessorWith(notifier);
            // No WeChat MP settings are stored in this test, so the channel counts as unconfigured
            // and the log is marked Skipped rather than retried.
            var weChat = await InsertLogAsync(MessageChannel.WeChatMp, "openid", "x");
            await processor.DeliverAsync(weChat);
            Assert.Equal(MessageSendStatus.Skipped, weChat.Status);

            var userId = Guid.NewGuid();
            var inApp = await InsertLogAsync(MessageChannel.InApp, userId.ToString(), "body");
            await processor.DeliverAsync(inApp);
            // The status is read back from storage, so the Success is persisted and not only set
            // on the in-memory object.
            Assert.Equal(MessageSendStatus.Success, (await _fixture.Get<IRepository<MessageLog, Guid>>().GetAsync(inApp.Id)).Status);
            var pushed = Assert.Single(notifier.Messages);
            // Exactly one push is recorded, carrying the scoped tenant, the user parsed from the
            // receiver text and the log id.
            Assert.Equal((tenantId, userId, inApp.Id), (pushed.TenantId, pushed.UserId, pushed.Notification.LogId));
        }
    }

    [Fact]
    public async Task Outbox_scan_delivers_due_logs_of_every_tenant_in_their_own_tenant()
    {
        var notifier = new RecordingNotifier();
        var tenants = new[] { Guid.NewGuid(), Guid.NewGuid() };
        var logs = new List<MessageLog>();
        // The time is read once, and each log is enqueued with a retry time one second before it,
        // so every log is already due when the scan runs.
        var now = _fixture.Get<IClock>().Now;
        foreach (var tenantId in tenants)
        {
            using (_fixture.Tenant(tenantId))
            {
                var log = new MessageLog(Guid.NewGuid(), "Test.Scan", MessageChannel.InApp, Guid.NewGuid().ToString(), "s", "due");
                log.EnqueueForResend(now.AddSeconds(-1));
                logs.Add(await _fixture.Get<IRepository<MessageLog, Guid>>().InsertAsync(log, autoSave: true));
            }
        }

        using (_fixture.Tenant(tenants[0]))
        {
            // Blank content makes the in-app send fail, so this log (logs[2]) should come out with
            // a retry scheduled.
            var failing = new MessageLog(Guid.NewGuid(), "Test.Scan", MessageChannel.InApp, Guid.NewGuid().ToString(), "s", "");
            failing.EnqueueForResend(now.AddSeconds(-1));
            logs.Add(await _fixture.Get<IRepository<MessageLog, Guid>>().InsertAsync(failing, autoSave: true));
            // A log whose first delivery threw keeps no retry time; it is due once a minute has passed.
            var stuck = new MessageLog(Guid.NewGuid(), "Test.Scan", MessageChannel.InApp, Guid.NewGuid().ToString(), "s", "stuck");
            // CreationTime is set through reflection to two minutes ago, so this log (logs[3]) has
            // no retry time and is already past its one-minute wait.
            typeof(MessageLog).GetProperty(nameof(MessageLog.CreationTime))!.SetValue(stuck, now.AddMinutes(-2));
            logs.Add(await _fixture.Get<IRepository<MessageLog, Guid>>().InsertAsync(stuck, autoSave: true));
        }

        // The scan runs outside any tenant scope and must still find the due logs of both tenants.
        var result = await ProcessorWith(notifier).ProcessPendingAsync();

        // Lower bounds only, because the shared database may hold due logs from other tests.
        Assert.True(result.Scanned >= 3 && result.Delivered >= 2 && result.RetryScheduled >= 1);
        // The logs with content "due" were pushed once for each tenant and carried their own
        // tenant id, so each delivery ran inside its log's tenant.
        Assert.Equal(tenants.ToHashSet(), notifier.Messages.Where(x => x.Notification.Content == "due").Select(x => x.TenantId!.Value).ToHashSet());
        using (_fixture.Tenant(tenants[0]))
        {
            var failed = await _fixture.Get<IRepository<MessageLog, Guid>>().GetAsync(logs[2].Id);
            // The failing log stays Pending after its first failure, with RetryCount 1.
            Assert.Equal((MessageSendStatus.Pending, 1), (failed.Status, failed.RetryCount));
            Assert.Equal(MessageSendStatus.Success, (await _fixture.Get<IRepository<MessageLog, Guid>>().GetAsync(logs[3].Id)).Status);
        }

        // Two scans close together: the second waits for the first batch, so nothing is sent twice.
        var slow = new SlowSender();
        // This log is inserted outside any tenant scope, so it is a host log.
        var once = new MessageLog(Guid.NewGuid(), "Test.Scan", MessageChannel.InApp, Guid.NewGuid().ToString(), "s", "once");
        once.EnqueueForResend(now.AddSeconds(-1));
        await _fixture.Get<IRepository<MessageLog, Guid>>().InsertAsync(once, autoSave: true);
        // Each call builds a separate processor whose only sender is the slow one; the test
        // expects one send across two separate instances.
        Task<MessageOutboxScanResult> Scan() => ActivatorUtilities.CreateInstance<MessageOutboxProcessor>(
            _fixture.Services, notifier, (IEnumerable<IMessageSender>)new[] { slow }).ProcessPendingAsync();
        await Task.WhenAll(Scan(), Scan());
        // Sends is keyed by receiver, and a count of 1 shows that the overlapping scans delivered
        // the log only once.
        Assert.Equal(1, slow.Sends[once.Receiver]);
    }

    [Fact]
    public void Renderer_uses_model_keys_as_variables_and_refuses_templates_that_do_not_parse()
    {
        var renderer = _fixture.Get<IMessageTemplateRenderer>();
        // Model keys become template variables; the integer 3 renders as "3", and the undefined {{
        // missing }} renders as nothing rather than failing.
        Assert.Equal("Dear Ann, 3 lessons", renderer.Render("Dear {{ userName }}, {{ count }} lessons{{ missing }}",
            new Dictionary<string, object> { ["userName"] = "Ann", ["count"] = 3 }));

        // A template that cannot be parsed fails rendering with a syntax-error code, and the
        // parser's message is put in the exception's Data under "Error".
        var ex = Assert.Throws<BusinessException>(() => renderer.Render("{{ if }", new Dictionary<string, object>()));
        Assert.Equal("RenraTia:MessageTemplateSyntaxError", ex.Code);
        Assert.False(string.IsNullOrEmpty(ex.Data["Error"] as string));

        Assert.False(renderer.TryValidate("{{ for x in }}", out var error));
        Assert.NotNull(error);
        // A template of whitespace only is also reported as invalid.
        Assert.False(renderer.TryValidate(" ", out _));
        Assert.True(renderer.TryValidate("Hi {{ name }}", out _));
    }

    [Fact]
    public async Task Email_channel_needs_host_and_sender_and_delivers_to_the_smtp_server()
    {
        // Start listens on free ports, and await using stops the listeners when the test ends.
        await using var loopback = ProviderLoopback.Start();
        var settings = _fixture.Get<ISettingManager>();
        var sender = Sender(MessageChannel.Email);
        try
        {
            await settings.SetGlobalAsync(EmailSettingNames.Smtp.Host, "127.0.0.1");
            await settings.SetGlobalAsync(EmailSettingNames.Smtp.Port, loopback.SmtpPort.ToString());
            // A host and a port are not enough; the channel counts as configured only once a
            // default from address is also set.
            Assert.False(await sender.IsConfiguredAsync());
            await settings.SetGlobalAsync(EmailSettingNames.DefaultFromAddress, "noreply@renratia.test");
            Assert.True(await sender.IsConfiguredAsync());

            // The subject mixes non-ASCII and ASCII text, and the captured mail must carry it
            // unchanged, along with the HTML body.
            await sender.SendAsync(new MessageSendingContext { Receiver = "ann@example.com", Subject = "账单 ready", Content = "<p>Paid</p>" });

            var mail = Assert.Single(loopback.Mails);
            Assert.Equal(("noreply@renratia.test", "ann@example.com", "账单 ready", "<p>Paid</p>"),
                (mail.From, mail.To.Single(), mail.Subject, mail.Body));
        }
        finally
        {
            // The global SMTP settings are cleared afterwards because the dispatch test expects
            // Email to be Skipped for lack of SMTP settings.
            foreach (var name in new[] { EmailSettingNames.Smtp.Host, EmailSettingNames.Smtp.Port, EmailSettingNames.DefaultFromAddress })
            {
                await settings.SetGlobalAsync(name, null);
            }
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task In_app_channel_publishes_a_notice_for_the_user_or_for_everyone(bool forUser)
    {
        var userId = Guid.NewGuid();
        var subject = "Notice " + Guid.NewGuid();
        // No tenant scope is entered here, so the notice is created as host data.
        await Sender(MessageChannel.InApp).SendAsync(new MessageSendingContext
        {
            Receiver = forUser ? userId.ToString() : "not-a-user", Subject = subject, Content = "Body"
        });

        var notice = (await _fixture.Get<IRepository<SysNotice, Guid>>().GetListAsync(x => x.Title == subject)).Single();
        Assert.True(notice.IsPublished);
        Assert.Equal(NoticeType.System, notice.Type);
        // A receiver that parses as a Guid targets that user; any other text publishes the notice
        // to everyone, with no target user.
        Assert.Equal(forUser ? (NoticeTargetType.User, userId) : (NoticeTargetType.All, (Guid?)null), (notice.TargetType, notice.TargetUserId));
    }

    [Fact]
    public async Task WeCom_channel_posts_markdown_to_the_webhook_and_accepts_only_same_origin_receivers()
    {
        await using var loopback = ProviderLoopback.Start();
        var configuration = _fixture.Get<IConfiguration>();
        var sender = Sender(MessageChannel.WeCom);
        // The webhook address is read from IConfiguration when the check runs, so setting the key
        // through the indexer later turns the channel on without a restart.
        Assert.False(await sender.IsConfiguredAsync());
        try
        {
            configuration["RenraTia:WeCom:WebhookUrl"] = loopback.WeComWebhookUrl;
            Assert.True(await sender.IsConfiguredAsync());

            // The receiver "ops-team" is not an address, and the message still reaches the
            // configured webhook.
            await sender.SendAsync(new MessageSendingContext { Receiver = "ops-team", Subject = "Hi", Content = "x" });
            var request = Assert.Single(loopback.Requests);
            Assert.True(request.Accepted);
            // The markdown body is the subject in bold, a newline, then the content: "Hi" and "x"
            // give "**Hi**\nx".
            Assert.Equal("**Hi**\nx", JsonDocument.Parse(request.Body).RootElement.GetProperty("markdown").GetProperty("content").GetString());

            // Same origin but a key the webhook doesn't know: the answer's errcode fails the send.
            var wrongKey = await Assert.ThrowsAsync<BusinessException>(() => sender.SendAsync(new MessageSendingContext
                { Receiver = loopback.HttpUrl + "cgi-bin/webhook/send?key=other", Content = "x" }));
            // The webhook's answer text is kept in the exception's Data under "Response", which is
            // where the errcode appears.
            Assert.Contains("93000", wrongKey.Data["Response"] as string);

            var otherHost = await Assert.ThrowsAsync<BusinessException>(() => sender.SendAsync(new MessageSendingContext
                { Receiver = "http://other.invalid/cgi-bin/webhook/send?key=" + loopback.WeComKey, Content = "x" }));
            Assert.Equal("RenraTia:WeComError", otherHost.Code);
            // The request count stays at 2 (the first send and the wrong-key send), so a receiver
            // on another host is refused before any request is made.
            Assert.Equal(2, loopback.Requests.Count);
        }
        finally
        {
            // The key is cleared so that later tests see WeCom as unconfigured again.
            configuration["RenraTia:WeCom:WebhookUrl"] = null;
        }
    }

    [Theory]
    [InlineData("Aliyun")]
    [InlineData("Tencent")]
    [InlineData("Http")]
    public async Task Sms_channel_sends_through_the_chosen_gateway_and_fails_on_the_provider_error_answer(string provider)
    {
        await using var loopback = ProviderLoopback.Start();
        var store = _fixture.Get<SmsSettingsStore>();
        var sender = Sender(MessageChannel.Sms);
        try
        {
            var options = new SmsOptions { Provider = provider };
            await store.SaveAsync(options);
            // A provider name without credentials or an endpoint does not make the channel
            // configured.
            Assert.False(await sender.IsConfiguredAsync());

            // Every provider block is filled in, so whichever provider the case picks has complete
            // settings.
            options.Endpoint = loopback.HttpUrl;
            options.ApiKey = loopback.HttpApiKey;
            options.Aliyun = new AliyunSmsOptions
            {
                AccessKeyId = loopback.AliyunAccessKeyId, AccessKeySecret = loopback.AliyunAccessKeySecret,
                SignName = "RenraTia", TemplateCode = "SMS_1", Endpoint = loopback.HttpUrl,
                Templates = { new SmsTemplateMapping { Code = "Login", TemplateCode = "SMS_LOGIN" } }
            };
            options.Tencent = new TencentSmsOptions
            {
                SecretId = loopback.TencentSecretId, SecretKey = loopback.TencentSecretKey, SdkAppId = "1400000000",
                SignName = "RenraTia", TemplateCode = "100", Endpoint = loopback.HttpUrl
            };
            await store.SaveAsync(options);
            Assert.True(await sender.IsConfiguredAsync());

            // The template code "login" matches the Aliyun mapping whose Code is "Login" despite
            // the letter case, so Aliyun receives SMS_LOGIN, while the other providers carry the
            // content text.
            await sender.SendAsync(new MessageSendingContext { Receiver = "13800000000", Content = "Code 1234", TemplateCode = "login" });
            var request = Assert.Single(loopback.Requests);
            Assert.Equal((provider, true), (request.Provider, request.Accepted));
            Assert.Contains(provider == "Aliyun" ? "TemplateCode=SMS_LOGIN" : "Code 1234", request.Body);

            // The provider no longer accepts these credentials: its error answer fails the send.
            (loopback.AliyunAccessKeySecret, loopback.TencentSecretKey, loopback.HttpApiKey) = ("rotated", "rotated", "rotated");
            var ex = await Assert.ThrowsAsync<BusinessException>(() =>
                sender.SendAsync(new MessageSendingContext { Receiver = "13800000000", Content = "Code 1234" }));
            Assert.Equal("RenraTia:SmsGatewayError", ex.Code);
        }
        finally
        {
            // Saving null clears the stored options, so later tests fall back to configuration.
            await store.SaveAsync(null);
        }
    }

    [Fact]
    public async Task Sms_dev_gateway_captures_messages_and_the_settings_fall_back_to_configuration()
    {
        var store = _fixture.Get<SmsSettingsStore>();
        var configuration = _fixture.Get<IConfiguration>();
        // A unique file in the temp directory keeps the captured lines of separate runs apart.
        var path = Path.Combine(Path.GetTempPath(), "renratia-sms-" + Guid.NewGuid() + ".log");
        try
        {
            // Nothing stored: the RenraTia:Sms section decides.
            configuration["RenraTia:Sms:Provider"] = "Http";
            Assert.Equal("Http", (await store.GetEffectiveAsync()).Provider);
            // A provider named in configuration, with no endpoint or key, still leaves the channel
            // unconfigured.
            Assert.False(await Sender(MessageChannel.Sms).IsConfiguredAsync());

            // The dev provider writes each message as one JSON line to CapturedFilePath instead of
            // calling a gateway.
            await store.SaveAsync(new SmsOptions { Provider = "dev", CapturedFilePath = path });
            Assert.Equal("dev", (await store.FindStoredAsync())!.Provider);
            await Sender(MessageChannel.Sms).SendAsync(new MessageSendingContext { Receiver = "13800000000", Content = "Hi", TemplateCode = "T" });

            // Single reads the file's only line, so exactly one message was captured; its provider
            // field reads "Dev" even though "dev" was stored.
            var line = JsonDocument.Parse(File.ReadAllLines(path).Single()).RootElement;
            Assert.Equal(("Dev", "13800000000", "Hi"), (line.GetProperty("provider").GetString(), line.GetProperty("phone").GetString(), line.GetProperty("content").GetString()));

            await _fixture.Get<ISettingManager>().SetGlobalAsync(SmsSettingNames.OptionsJson, "{not json");
            // Malformed stored JSON makes FindStoredAsync return null rather than throw.
            Assert.Null(await store.FindStoredAsync());
        }
        finally
        {
            configuration["RenraTia:Sms:Provider"] = null;
            await store.SaveAsync(null);
            File.Delete(path);
        }
    }

    [Fact]
    public async Task WeChatMp_settings_configured_check_and_send_rules_before_the_WeChat_call()
    {
        var store = _fixture.Get<WeChatMpSettingsStore>();
        var sender = Sender(MessageChannel.WeChatMp);
        var configuration = _fixture.Get<IConfiguration>();
        try
        {
            // With nothing stored and no AppId in configuration, the channel is unconfigured.
            Assert.False(await sender.IsConfiguredAsync());
            await store.SaveAsync(new WeChatMpOptions { AppId = "wx-app", AppSecret = "secret" });
            Assert.Equal("wx-app", (await store.GetEffectiveAsync()).AppId);
            Assert.True(await sender.IsConfiguredAsync());

            // No template id, neither default nor in the content.
            var ex = await Assert.ThrowsAsync<BusinessException>(() =>
                sender.SendAsync(new MessageSendingContext { Receiver = "openid", Content = "plain", TemplateCode = "T" }));
            // Content that carries no template id, with no default id either, fails before any
            // WeChat call, and the requested template code is kept in the exception's Data.
            Assert.Equal(("RenraTia:WeChatMpNoTemplate", "T"), (ex.Code, ex.Data["TemplateCode"] as string));

            // A cached access token is used without asking WeChat for one.
            await _fixture.Get<IDistributedCache>().SetStringAsync("RenraTia:WeChatMp:AccessToken:wx-app", "cached-token");
            Assert.Equal("cached-token", await _fixture.Get<WeChatMpClient>().GetAccessTokenAsync(await store.GetEffectiveAsync()));

            var invalid = await Assert.ThrowsAsync<BusinessException>(() =>
                _fixture.Get<WeChatMpClient>().SendTemplateAsync(new WeChatMpOptions(), "openid", "tpl", "{not json"));
            Assert.Equal("RenraTia:WeChatMpInvalidData", invalid.Code);

            // A stored block with a blank AppId sends with the appsettings credentials.
            await store.SaveAsync(new WeChatMpOptions { DefaultUrl = "https://example.com" });
            configuration["RenraTia:WeChatMp:AppId"] = "wx-conf";
            configuration["RenraTia:WeChatMp:AppSecret"] = "conf-secret";
            // A stored block with a blank AppId takes its id and secret from configuration, so the
            // channel is configured again.
            Assert.True(await sender.IsConfiguredAsync());
            Assert.Equal("RenraTia:WeChatMpNoTemplate", (await Assert.ThrowsAsync<BusinessException>(() =>
                sender.SendAsync(new MessageSendingContext { Receiver = "openid", Content = "plain", TemplateCode = "T" }))).Code);
            // The AppId is cleared early so the final check runs without it.
            configuration["RenraTia:WeChatMp:AppId"] = null;

            await store.SaveAsync(null);
            Assert.Null(await store.FindStoredAsync());
            // With nothing stored and no AppId in configuration, the channel is unconfigured even
            // though AppSecret is still set.
            Assert.False(await sender.IsConfiguredAsync());
        }
        finally
        {
            configuration["RenraTia:WeChatMp:AppId"] = null;
            configuration["RenraTia:WeChatMp:AppSecret"] = null;
            await store.SaveAsync(null);
        }
    }

    [Fact]
    public void Secondary_receivers_and_channel_list_follow_the_channel_rules()
    {
        var userId = Guid.NewGuid();
        var request = new MessageSendRequest { Receiver = "+8613800000000", InAppReceiverUserId = userId };
        // For Sms the primary receiver is used because it reads as a phone number; it is not an
        // e-mail address, so Email gets null until an explicit receiver is given.
        Assert.Equal("+8613800000000", MessageSecondaryReceiverResolver.Resolve(MessageChannel.Sms, request));
        Assert.Null(MessageSecondaryReceiverResolver.Resolve(MessageChannel.Email, request));
        // InApp takes InAppReceiverUserId rather than the primary receiver.
        Assert.Equal(userId.ToString(), MessageSecondaryReceiverResolver.Resolve(MessageChannel.InApp, request));
        request.SecondaryReceivers[MessageChannel.Email] = " a@b.c ";
        // An explicit secondary receiver is trimmed before use.
        Assert.Equal("a@b.c", MessageSecondaryReceiverResolver.Resolve(MessageChannel.Email, request));
        // "138-0000" is not accepted as an SMS number, and an e-mail address is not accepted as an
        // in-app user.
        Assert.Null(MessageSecondaryReceiverResolver.Resolve(MessageChannel.Sms, new MessageSendRequest { Receiver = "138-0000" }));
        Assert.Null(MessageSecondaryReceiverResolver.Resolve(MessageChannel.InApp, new MessageSendRequest { Receiver = "a@b.c" }));

        var template = new MessageTemplate(Guid.NewGuid(), "T", "T", MessageChannel.Email, "x", secondaryChannels: " sms, Email ,SMS,Foo, wecom");
        // The list " sms, Email ,SMS,Foo, wecom" is trimmed and matched without regard to case;
        // the duplicate SMS, the unknown Foo and the primary channel Email are dropped, leaving
        // Sms and WeCom in first-seen order.
        Assert.Equal(new[] { MessageChannel.Sms, MessageChannel.WeCom }, template.GetSecondaryChannelList());
    }
}
