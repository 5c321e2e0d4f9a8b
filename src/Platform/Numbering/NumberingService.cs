/*
 * Issues business numbers from one NumberSequence row per business code and period key in the
 * current tenant (an enabled override from NumberingRulesStore replaces prefix, length and period),
 * and plain ids from the Yitter generator RenraTiaDomainModule sets up.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Yitter.IdGenerator;

namespace RenraTia.Platform.Numbering;

/// <summary>单据编号与 ID 发放。</summary>
public class NumberingService : DomainService, INumberingService
{
    /// <summary>Period key of the None period (Period is never blank).</summary>
    public const string NoPeriodKey = "ALL";

    // One process-wide lock around read-increment-update, so concurrent callers never get the same number.
    private static readonly SemaphoreSlim Lock = new(1, 1);

    private readonly IRepository<NumberSequence, Guid> _sequenceRepository;
    private readonly NumberingRulesStore _rulesStore;

    public NumberingService(IRepository<NumberSequence, Guid> sequenceRepository, NumberingRulesStore rulesStore)
    {
        _sequenceRepository = sequenceRepository;
        _rulesStore = rulesStore;
    }

    public Task<long> NextIdAsync() => Task.FromResult(YitIdHelper.NextId());

    public async Task<string> NextAsync(string bizCode, string prefix, int sequenceLength = 4, NumberingPeriod period = NumberingPeriod.None)
    {
        var rule = await _rulesStore.FindEffectiveAsync(bizCode);
        if (rule != null)
        {
            prefix = rule.Prefix;
            sequenceLength = rule.SequenceLength;
            period = rule.Period;
        }

        var stamp = period switch
        {
            NumberingPeriod.Daily => Clock.Now.ToString("yyyyMMdd"),
            NumberingPeriod.Monthly => Clock.Now.ToString("yyyyMM"),
            _ => string.Empty
        };
        var periodKey = stamp.Length == 0 ? NoPeriodKey : stamp;

        long value;
        await Lock.WaitAsync();
        try
        {
            value = await AdvanceAsync(bizCode, periodKey);
        }
        finally
        {
            Lock.Release();
        }

        return prefix + stamp + value.ToString().PadLeft(sequenceLength, '0');
    }

    private async Task<long> AdvanceAsync(string bizCode, string periodKey)
    {
        var tenantId = CurrentTenant.Id;
        while (true)
        {
            var sequence = await _sequenceRepository.FindAsync(x => x.BizCode == bizCode && x.Period == periodKey);
            if (sequence == null)
            {
                await _sequenceRepository.InsertAsync(
                    new NumberSequence(GuidGenerator.Create(), bizCode, periodKey, tenantId), autoSave: true);
                return 1;
            }

            try
            {
                var next = sequence.CurrentValue + 1;
                sequence.SetNext(next);
                await _sequenceRepository.UpdateAsync(sequence, autoSave: true);
                return next;
            }
            catch (AbpDbConcurrencyException)
            {
                // Changed elsewhere since it was read: read it again.
            }
        }
    }
}
