/*
 * Delivers message logs through the sender registered for their channel and records the outcome on
 * the log. DeliverAsync is the single delivery path, used right after a send and also by
 * ProcessPendingAsync. ProcessPendingAsync collects due Pending logs across all tenants under a
 * distributed lock, then, still holding it, delivers each inside its own tenant scope and unit of
 * work. Every outcome (skip, success, scheduled retry or final failure) is written back to the log,
 * and only exceptions thrown by a sender lead to retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Microsoft.Extensions.Logging;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// 消息发件箱处理器：扫描待投递的消息日志，按重试退避策略投递。
///
/// 关键约束：每条消息必须在自己的租户上下文中处理（先跨租户扫描，再逐条切换并处理），
/// 否则后台任务无法解析到租户的通道配置，会把消息误标为已跳过。
/// </summary>
public class MessageOutboxProcessor : IMessageOutboxProcessor, ITransientDependency
{
    /// <summary>扫描待投递消息的分布式锁 key（扫描与投递期间持有，投递完成后释放）。</summary>
    private const string ScanLockKey = "RenraTia_MessageOutbox_Scan";

    /// <summary>
    /// 各次失败重试的退避间隔（分钟）：第 1 次 1 分钟、第 2 次 2 分钟、第 3 次 5 分钟、
    /// 第 4 次 10 分钟、第 5 次 30 分钟。重试耗尽后转终态失败。
    /// </summary>
    public static readonly int[] RetryBackoffMinutes = { 1, 2, 5, 10, 30 };

    private readonly IRepository<MessageLog, Guid> _logRepository;
    private readonly IEnumerable<IMessageSender> _senders;
    private readonly ICurrentTenant _currentTenant;
    private readonly IRealtimeNotifier _realtimeNotifier;
    private readonly IClock _clock;
    private readonly IDataFilter _dataFilter;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly IAbpDistributedLock _distributedLock;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly ILogger<MessageOutboxProcessor> _logger;

    public MessageOutboxProcessor(
        IRepository<MessageLog, Guid> logRepository,
        IEnumerable<IMessageSender> senders,
        ICurrentTenant currentTenant,
        IRealtimeNotifier realtimeNotifier,
        IClock clock,
        IDataFilter dataFilter,
        IAsyncQueryableExecuter asyncExecuter,
        IAbpDistributedLock distributedLock,
        IUnitOfWorkManager unitOfWorkManager,
        ILogger<MessageOutboxProcessor> logger)
    {
        _logRepository = logRepository;
        _senders = senders;
        _currentTenant = currentTenant;
        _realtimeNotifier = realtimeNotifier;
        _clock = clock;
        _dataFilter = dataFilter;
        _asyncExecuter = asyncExecuter;
        _distributedLock = distributedLock;
        _unitOfWorkManager = unitOfWorkManager;
        _logger = logger;
    }

    /// <summary>
    /// Returns with Scanned set to -1 when the lock is not obtained. It takes at most 20 logs per
    /// call, earliest NextRetryTime first, so a backlog drains over several calls.
    /// </summary>
    public async Task<MessageOutboxScanResult> ProcessPendingAsync(CancellationToken cancellationToken = default)
    {
        var result = new MessageOutboxScanResult();

        List<MessageLog> pending;
        // TryAcquireAsync waits up to 30 seconds. A null handle means the lock was not obtained,
        // which is reported through the -1 value. The lock is held until the batch is delivered,
        // so a second scan cannot pick logs that this one is still delivering.
        await using var lockHandle = await _distributedLock.TryAcquireAsync(
            ScanLockKey, TimeSpan.FromSeconds(30));
        if (lockHandle is null)
        {
            result.Scanned = -1;
            return result;
        }

        // The scan runs in its own new unit of work, committed before any delivery, so the per-log
        // units of work below start independently of it.
        using (var scanUow = _unitOfWorkManager.Begin(requiresNew: true))
        {
            // With the tenant filter off, one query sees every tenant's due logs. The right
            // tenant is set again for each log in the loop below.
            using (_dataFilter.Disable<IMultiTenant>())
            {
                // Captured once, so every row is compared against the same instant. A log whose
                // first delivery threw has no retry time; it is due once the first backoff has
                // passed since it was created.
                var now = _clock.Now;
                var firstRetryCreated = now.AddMinutes(-RetryBackoffMinutes[0]);
                var query = await _logRepository.GetQueryableAsync();
                pending = await _asyncExecuter.ToListAsync(query
                    .Where(x => x.Status == MessageSendStatus.Pending
                                && (x.NextRetryTime <= now
                                    || x.NextRetryTime == null && x.CreationTime <= firstRetryCreated))
                    .OrderBy(x => x.NextRetryTime)
                    .Take(MessageLogConsts.OutboxBatchSize), cancellationToken);
            }

            await scanUow.CompleteAsync(cancellationToken);
        }

        foreach (var log in pending)
        {
            // Cancellation is checked only between logs, so a delivery that has already started is
            // not interrupted by it.
            cancellationToken.ThrowIfCancellationRequested();

            // 关键：按消息所属租户切换上下文再处理，保证通道配置查询正确
            using (_currentTenant.Change(log.TenantId))
            {
                // Each log gets its own new unit of work, so one log's saved outcome does not
                // depend on later logs in the batch.
                using var uow = _unitOfWorkManager.Begin(requiresNew: true);
                await DeliverAsync(log);
                await uow.CompleteAsync(cancellationToken);
            }

            result.Scanned++;
            // Status is read from the same instance DeliverAsync just changed. Pending here means
            // a retry was scheduled.
            switch (log.Status)
            {
                case MessageSendStatus.Success:
                    result.Delivered++;
                    break;
                case MessageSendStatus.Pending:
                    result.RetryScheduled++;
                    break;
                default:
                    result.Failed++;
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Uses the first sender whose Channel matches. With no sender, or one that reports itself
    /// unconfigured, the log is marked Skipped and no retry is scheduled; the scan only picks
    /// Pending logs, so Skipped is final.
    /// </summary>
    public async Task DeliverAsync(MessageLog log)
    {
        var sender = _senders.FirstOrDefault(x => x.Channel == log.Channel);
        if (sender is null)
        {
            log.MarkSkipped($"No sender registered for channel '{log.Channel}'.");
            await _logRepository.UpdateAsync(log, autoSave: true);
            return;
        }

        if (!await sender.IsConfiguredAsync())
        {
            log.MarkSkipped($"Channel '{log.Channel}' is not configured, message skipped.");
            await _logRepository.UpdateAsync(log, autoSave: true);
            return;
        }

        // Only an exception from the sender counts as a failure. A sender that returns normally
        // marks the log Success.
        try
        {
            await sender.SendAsync(new MessageSendingContext
            {
                Receiver = log.Receiver,
                Subject = log.Subject,
                Content = log.Content ?? string.Empty,
                TemplateCode = log.TemplateCode
            });
            log.MarkSuccess(_clock.Now);

            // Real-time push of an in-app notification to the recipient; a failure does not affect delivery
            if (log.Channel == MessageChannel.InApp && Guid.TryParse(log.Receiver, out var inAppUserId))
            {
                try
                {
                    await _realtimeNotifier.NotifyMessageReceivedAsync(
                        _currentTenant.Id,
                        inAppUserId,
                        new RealtimeMessageNotification
                        {
                            LogId = log.Id,
                            TemplateCode = log.TemplateCode,
                            Subject = log.Subject,
                            Content = log.Content,
                            SentTime = log.SentTime ?? _clock.Now
                        });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "站内信实时推送失败（不影响投递）：{LogId}", log.Id);
                }
            }
        }
        catch (Exception ex)
        {
            // The delay depends on how many retries have already happened, capped at the last
            // entry. Example: the first failure (RetryCount 0) waits 1 minute and the fifth
            // (RetryCount 4) waits 30. The sixth is refused by ScheduleRetry and becomes Failed.
            var backoffMinutes = RetryBackoffMinutes[Math.Min(log.RetryCount, RetryBackoffMinutes.Length - 1)];
            var nextRetryTime = _clock.Now.AddMinutes(backoffMinutes);

            if (!log.ScheduleRetry(ex.Message, nextRetryTime))
            {
                log.MarkFailed(ex.Message);
            }

            // ScheduleRetry has already counted this failure, so Attempt reads 1 for the first
            // failure and stays at 5 on the final one.
            _logger.LogWarning(ex, "消息投递失败（第 {Attempt} 次尝试）：模板 {Template}，通道 {Channel}，接收方 {Receiver}",
                log.RetryCount, log.TemplateCode, log.Channel, log.Receiver);
        }

        // One save covers success, scheduled retry and final failure alike.
        await _logRepository.UpdateAsync(log, autoSave: true);
    }
}
