/*
 * ResolveAsync supplies a ConsumptionRules object on demand, so the rule source can change without
 * touching its callers.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RenraTia.Education
{
    /// <summary>
    /// 学习扣费规则入口（可替换）。
    /// </summary>
    public interface IConsumptionPolicy
    {
        Task<ConsumptionRules> ResolveAsync(CancellationToken cancellationToken = default);
    }
}
