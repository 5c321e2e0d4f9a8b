/*
 * A business module joins review under its BizType. It names the permission needed to act and
 * builds a detail link and a summary for a business key. It reacts when a ticket is approved or
 * rejected, each with a remark, or withdrawn.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RenraTia.Reviews
{
    /// <summary>
    /// 接入审核的业务模块实现此接口。
    /// </summary>
    public interface IReviewHandler
    {
        string BizType { get; }

        string DisplayName { get; }

        /// <summary>审核动作所需权限</summary>
        string ActPermission { get; }

        string? BuildDetailUrl(string bizKey);

        Task<ReviewBizSummary?> BuildSummaryAsync(string bizKey, CancellationToken cancellationToken = default);

        Task OnApprovedAsync(ReviewTicket ticket, string remark, CancellationToken cancellationToken = default);

        Task OnRejectedAsync(ReviewTicket ticket, string remark, CancellationToken cancellationToken = default);

        Task OnWithdrawnAsync(ReviewTicket ticket, CancellationToken cancellationToken = default);
    }
}
