/*
 * Sends payment and refund notices, through the message dispatcher, to the guardian user linked to
 * an enrollment order. Both public methods skip with an information log when the order has no
 * guardian user. Otherwise they build a template model from the order and refund values and pass
 * it to SafeSendAsync. SafeSendAsync catches and logs any send failure, so a failed notice never
 * reaches the caller's finance work.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenraTia.Platform.Messaging;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Education;

/// <summary>
/// 教务缴退费消息通知：AppService 完成缴费/退款后只调用本类，复用通知中心模板 + 站内信 + 订阅能力。
/// 通知只读快照（订单已填金额 + 实收回写），不回查已被软删除的学管/订单信息；发送失败只记日志，不回滚财务写入。
/// </summary>
public class EnrollmentFinanceNotifier : ITransientDependency
{
    /// <summary>缴费成功模板（seed-data 注册）。</summary>
    public const string PaymentSucceededTemplateCode = "Enrollment.PaymentSucceeded";

    /// <summary>退款成功模板（seed-data 注册）。</summary>
    public const string RefundSucceededTemplateCode = "Enrollment.RefundSucceeded";

    private readonly IMessageDispatcher _dispatcher;
    private readonly ILogger<EnrollmentFinanceNotifier> _logger;

    public EnrollmentFinanceNotifier(IMessageDispatcher dispatcher, ILogger<EnrollmentFinanceNotifier> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
    }

    /// <summary>缴费成功 → 门户下单人（无下单人则跳过）。</summary>
    public async Task NotifyPaymentAsync(EnrollmentOrder order, decimal amount, bool becamePaid)
    {
        if (!order.GuardianUserId.HasValue)
        {
            _logger.LogInformation("订单 {OrderNo} 无门户下单人，跳过缴费通知。", order.OrderNo);
            return;
        }

        // Money values are formatted with two decimals, so 150 becomes "150.00". becamePaid
        // chooses between the fully paid and the partially paid status text.
        await SafeSendAsync(PaymentSucceededTemplateCode, order.GuardianUserId.Value, new Dictionary<string, object?>
        {
            ["studentName"] = order.StudentName,
            ["orderNo"] = order.OrderNo,
            ["amount"] = amount.ToString("0.00"),
            ["paidAmount"] = order.PaidAmount.ToString("0.00"),
            ["payableAmount"] = order.PayableAmount.ToString("0.00"),
            ["status"] = becamePaid ? "已付清，学籍已开通" : "部分支付，可继续补缴",
        });
    }

    /// <summary>退款成功 → 门户下单人（无下单人则跳过）。</summary>
    public async Task NotifyRefundAsync(EnrollmentOrder order, EnrollmentRefund refund)
    {
        if (!order.GuardianUserId.HasValue)
        {
            _logger.LogInformation("订单 {OrderNo} 无门户下单人，跳过退款通知。", order.OrderNo);
            return;
        }

        await SafeSendAsync(RefundSucceededTemplateCode, order.GuardianUserId.Value, new Dictionary<string, object?>
        {
            ["studentName"] = order.StudentName,
            ["orderNo"] = order.OrderNo,
            ["refundNo"] = refund.RefundNo,
            ["amount"] = refund.Amount.ToString("0.00"),
            ["sessions"] = refund.SessionsToRevoke,
            ["refundedAmount"] = order.RefundedAmount.ToString("0.00"),
            ["paidAmount"] = order.PaidAmount.ToString("0.00"),
        });
    }

    /// <summary>
    /// The receiver is the user ID as a string. Every exception from SendAsync, including one from
    /// a faulted task, is caught and logged rather than rethrown.
    /// </summary>
    private async Task SafeSendAsync(string templateCode, Guid receiverUserId, Dictionary<string, object?> model)
    {
        try
        {
            await _dispatcher.SendAsync(new MessageSendRequest
            {
                TemplateCode = templateCode,
                Receiver = receiverUserId.ToString(),
                Model = model,
            });
        }
        catch (Exception ex)
        {
            // 发送失败只记日志：财务单据已落库，不允许因通知服务不可用而回滚缴费/退款。
            _logger.LogError(ex, "财务通知发送失败：模板 {Template}，接收人 {UserId}", templateCode, receiverUserId);
        }
    }
}
