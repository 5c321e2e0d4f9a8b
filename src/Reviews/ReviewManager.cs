/*
 * Creates review tickets in a fixed order. It validates the approver list, refuses a second
 * in-review ticket for the same business item and draws a ticket number. It then asks a matching
 * IReviewHandler for a title and summary, and inserts the ticket with its numbered steps and an
 * initial submit action. The cheap checks run before a number is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Platform.Numbering;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Reviews;

/// <summary>送审创建与步骤校验。</summary>
public class ReviewManager : DomainService
{
    private readonly IRepository<ReviewTicket, Guid> _ticketRepository;
    private readonly INumberingService _numberingService;
    private readonly IDataFilter _dataFilter;

    public ReviewManager(
        IRepository<ReviewTicket, Guid> ticketRepository,
        INumberingService numberingService,
        IDataFilter dataFilter)
    {
        _ticketRepository = ticketRepository;
        _numberingService = numberingService;
        _dataFilter = dataFilter;
    }

    /// <summary>创建送审单、审核步骤及“送审”流转记录。</summary>
    public async Task<ReviewTicket> CreateAsync(
        Guid? tenantId,
        string bizType,
        string bizKey,
        Guid submitterId,
        string submitterName,
        IReadOnlyList<(Guid? approverUserId, string? approverName)> steps,
        CancellationToken cancellationToken = default)
    {
        // From 1 to 10 steps are allowed. The error carries max 10 for both the empty and the
        // oversized case.
        if (steps.Count == 0 || steps.Count > 10)
        {
            throw new BusinessException("RenraTia:Review:InvalidStepCount")
                .WithData("max", 10);
        }

        bool exists;
        // The tenant filter is off inside this block, so an in-review ticket with the same BizType
        // and BizKey in any tenant blocks creation. Tickets in other statuses do not count.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            exists = await _ticketRepository.AnyAsync(
                x => x.BizType == bizType && x.BizKey == bizKey
                     && x.Status == ReviewTicketStatus.InReview, cancellationToken);
        }

        if (exists)
        {
            throw new BusinessException("RenraTia:Review:DuplicateOpenTicket")
                .WithData("bizKey", bizKey);
        }

        string ticketNo;
        // Numbering runs with the current tenant switched to the host, which is restored after the
        // block, using NumberingPeriod.Never.
        using (CurrentTenant.Change(null))
        {
            ticketNo = await _numberingService.NextAsync(
                "ReviewTicket", "RVT", 4, NumberingPeriod.Never);
        }

        var summary = await BuildSummarySafeAsync(bizType, bizKey, cancellationToken);

        var ticket = new ReviewTicket(
            GuidGenerator.Create(),
            tenantId,
            ticketNo,
            bizType,
            bizKey,
            summary.Title,
            summary.Summary,
            submitterId,
            submitterName,
            steps.Count);

        // Steps are numbered 1..n in list order. A blank approver name is stored as null, and
        // other names are trimmed.
        for (var i = 0; i < steps.Count; i++)
        {
            var (approverUserId, approverName) = steps[i];
            ticket.Steps.Add(new ReviewStep(
                GuidGenerator.Create(),
                ticket.Id,
                i + 1,
                approverUserId,
                string.IsNullOrWhiteSpace(approverName) ? null : approverName.Trim()));
        }

        // The submit action uses step 0, below the first real step, and is saved with the ticket.
        ticket.Actions.Add(new ReviewAction(
            GuidGenerator.Create(),
            ticket.Id,
            ReviewActionType.Submit,
            0,
            submitterId,
            submitterName,
            null));

        await _ticketRepository.InsertAsync(ticket, autoSave: true, cancellationToken);
        return ticket;
    }

    /// <summary>
    /// Falls back to the title "[bizType] bizKey", for example "[Leave] 123", when no handler
    /// exists or the handler throws anything other than BusinessException. A BusinessException
    /// propagates and aborts CreateAsync.
    /// </summary>
    private async Task<ReviewBizSummary> BuildSummarySafeAsync(
        string bizType, string bizKey, CancellationToken cancellationToken)
    {
        var handler = FindHandler(bizType);
        if (handler is null)
        {
            return new ReviewBizSummary($"[{bizType}] {bizKey}");
        }

        try
        {
            return await handler.BuildSummaryAsync(bizKey, cancellationToken);
        }
        catch (BusinessException)
        {
            throw;
        }
        catch (Exception)
        {
            return new ReviewBizSummary($"[{bizType}] {bizKey}");
        }
    }

    /// <summary>按 BizType 匹配已注册的 <see cref="IReviewHandler"/>。</summary>
    public IReviewHandler? FindHandler(string bizType)
    {
        // Resolves the registered handlers on demand. If several share a BizType, the first one
        // wins, and no match returns null.
        var handlers = LazyServiceProvider.LazyGetService<IEnumerable<IReviewHandler>>();
        return handlers?.FirstOrDefault(x => x.BizType == bizType);
    }
}
