/*
 * Turns a send request into one or more stored log records, each with an immediate delivery
 * attempt. SendAsync resolves the template through FindTemplateAsync, renders the subject and body
 * once, and inserts the primary log. It hands that log to the outbox processor, then repeats
 * insert-and-deliver for each secondary channel using the same rendered text. Each log is saved
 * before delivery, so a delivery exception is only logged here and the record stays in the store.
 * The returned result describes the primary log alone.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// Resolves a template, renders it and dispatches the message through the underlying channel.
/// </summary>
public class MessageDispatcher : IMessageDispatcher, ITransientDependency
{
    private readonly IRepository<MessageTemplate, Guid> _templateRepository;
    private readonly IRepository<MessageLog, Guid> _logRepository;
    private readonly IMessageOutboxProcessor _outboxProcessor;
    private readonly IMessageTemplateRenderer _renderer;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IDataFilter _dataFilter;
    private readonly ICurrentTenant _currentTenant;
    private readonly ILogger<MessageDispatcher> _logger;

    public MessageDispatcher(
        IRepository<MessageTemplate, Guid> templateRepository,
        IRepository<MessageLog, Guid> logRepository,
        IMessageOutboxProcessor outboxProcessor,
        IMessageTemplateRenderer renderer,
        IGuidGenerator guidGenerator,
        IDataFilter dataFilter,
        ICurrentTenant currentTenant,
        ILogger<MessageDispatcher> logger)
    {
        _templateRepository = templateRepository;
        _logRepository = logRepository;
        _outboxProcessor = outboxProcessor;
        _renderer = renderer;
        _guidGenerator = guidGenerator;
        _dataFilter = dataFilter;
        _currentTenant = currentTenant;
        _logger = logger;
    }

    /// <summary>
    /// Throws for a blank code, an unknown code or an inactive template, all before anything is
    /// written. After that it does not throw for delivery problems. Status and ErrorMessage are
    /// read from the log as DeliverAsync left it, or as the initial Pending if the processor itself
    /// threw.
    /// </summary>
    public async Task<MessageSendResult> SendAsync(MessageSendRequest request)
    {
        Check.NotNullOrWhiteSpace(request.TemplateCode, nameof(request.TemplateCode));

        var template = await FindTemplateAsync(request.TemplateCode);
        if (template is null)
        {
            throw new BusinessException("RenraTia:MessageTemplateNotFound")
                .WithData("Code", request.TemplateCode);
        }

        if (!template.IsActive)
        {
            throw new BusinessException("RenraTia:MessageTemplateInactive")
                .WithData("Code", request.TemplateCode);
        }

        // An explicit channel on the request overrides the template's channel. The secondary list
        // skips both the template's own Channel and this value.
        var channel = request.Channel ?? template.Channel;
        // 主题也走模板渲染（含 {{...}} 占位符）；未提供主题则用模板默认主题
        var subject = string.IsNullOrWhiteSpace(request.SubjectOverride ?? template.Subject)
            ? null
            : _renderer.Render(request.SubjectOverride ?? template.Subject!, request.Model);
        // The body uses the same model as the subject. A whitespace-only SubjectOverride is not
        // skipped in favour of the template subject, because ?? only falls back on null, so it
        // yields a null subject.
        var content = _renderer.Render(template.Content, request.Model);

        // A null receiver is stored as an empty string, and the new log starts in Pending status.
        var log = new MessageLog(
            _guidGenerator.Create(),
            template.Code,
            channel,
            request.Receiver ?? string.Empty,
            subject,
            content);

        // Saved with autoSave before delivery, so the record exists even when delivery throws and
        // LogId in the result always points at a stored row.
        await _logRepository.InsertAsync(log, autoSave: true);

        var result = new MessageSendResult
        {
            LogId = log.Id,
            Channel = channel
        };

        // Delivery exceptions are caught so a broken channel cannot fail the caller's request or
        // prevent the secondary copies below.
        try
        {
            await _outboxProcessor.DeliverAsync(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "消息投递处理器异常，消息 {LogId} 将由后台任务重试。", log.Id);
        }

        result.Status = log.Status;
        result.ErrorMessage = log.ErrorMessage;

        // Secondary copies run after the primary outcome has been copied into the result, so their
        // outcomes never change the returned status.
        await DispatchSecondaryChannelsAsync(template, channel, request, subject, content);

        return result;
    }

    /// <summary>
    /// 将同一条渲染内容按模板配置的次要通道逐条入队、投递；每个通道独立一条发送记录，
    /// 互不影响。
    /// </summary>
    private async Task DispatchSecondaryChannelsAsync(
        MessageTemplate template,
        MessageChannel primaryChannel,
        MessageSendRequest request,
        string? subject,
        string content)
    {
        // The list is already de-duplicated and excludes the template's primary channel; the
        // channel the primary copy went to is left out too, so each entry produces at most one
        // extra log.
        var secondaryChannels = template.GetSecondaryChannelList().Where(x => x != primaryChannel).ToList();
        if (secondaryChannels.Count == 0)
        {
            return;
        }

        foreach (var secondaryChannel in secondaryChannels)
        {
            // A channel without a usable receiver gets a warning and no log record at all, unlike
            // the primary send, which always writes one.
            var receiver = MessageSecondaryReceiverResolver.Resolve(secondaryChannel, request);
            if (receiver is null)
            {
                _logger.LogWarning("模板 {Code} 配置了次要通道 {Channel}，但未提供可用的接收方，已跳过。",
                    template.Code, secondaryChannel);
                continue;
            }

            var secondaryLog = new MessageLog(
                _guidGenerator.Create(),
                template.Code,
                secondaryChannel,
                receiver,
                subject,
                content);

            // Each copy gets its own log, saved before its own delivery attempt, so a failing copy
            // does not stop the next iteration.
            await _logRepository.InsertAsync(secondaryLog, autoSave: true);

            try
            {
                await _outboxProcessor.DeliverAsync(secondaryLog);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "次要通道 {Channel} 投递异常，消息 {LogId} 将由后台任务重试。",
                    secondaryChannel, secondaryLog.Id);
            }
        }
    }

    /// <summary>
    /// Template lookup respects multi-tenancy. A tenant's own template wins over the host template.
    /// </summary>
    private async Task<MessageTemplate?> FindTemplateAsync(string code)
    {
        // Tenant filtering is off so host rows (TenantId null) are visible from inside a tenant.
        // The two FirstOrDefault calls then prefer the current tenant's row and fall back to the
        // host row. Example: with rows for tenants A and B and the host, tenant A gets its own
        // row, while tenant C gets the host row. Rows of other tenants are loaded but never
        // chosen.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var templates = await _templateRepository.GetListAsync(x => x.Code == code);

            return templates.FirstOrDefault(x => x.TenantId == _currentTenant.Id)
                   ?? templates.FirstOrDefault(x => x.TenantId == null);
        }
    }
}
