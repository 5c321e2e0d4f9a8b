/*
 * Holds one customer invoice request as a tenant-scoped aggregate whose Status follows a small
 * state machine. The constructor validates the input and starts at Submitted, Approve moves
 * Submitted to Approved, Issue moves Approved to Issued, Cancel moves Submitted to Cancelled, and
 * Reject moves any other state to Rejected. Each transition checks Status first and throws a
 * BusinessException that carries RequestNo when the move is not allowed. Optional text passes
 * through Truncate, which trims it, turns blank into null and cuts it to a column limit.
 */
using System;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 客户提交的一张开票申请单（聚合根）。
/// 它一旦进入审核流程（Submitted/Approved/Issued），申请单里的每个订单就被占用，
/// 直到这张申请单被驳回或取消 —— 这就是"一个订单只能申请开票一次"在数据上的落点。
/// </summary>
public class InvoiceRequest : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>申请单编号（业务号，非数据库 Id）。</summary>
    public string RequestNo { get; private set; } = default!;

    public InvoiceType InvoiceType { get; private set; }
    public InvoiceTitleType TitleType { get; private set; }

    /// <summary>抬头：姓名或单位名称。</summary>
    public string Title { get; private set; } = default!;

    /// <summary>纳税人识别号（单位抬头必填）。</summary>
    public string TaxNo { get; private set; }

    public string BankName { get; private set; }
    public string BankAccount { get; private set; }
    public string RegisterAddress { get; private set; }
    public string RegisterPhone { get; private set; }

    /// <summary>金额（保留两位小数）。</summary>
    public decimal Amount { get; private set; }

    public int OrderCount { get; private set; }

    /// <summary>选中的订单编号，逗号分隔。</summary>
    public string OrderNos { get; private set; }

    public string ReceiverEmail { get; private set; }
    public string ReceiverPhone { get; private set; }

    public InvoiceStatus Status { get; private set; }

    /// <summary>发票号码。</summary>
    public string InvoiceNo { get; private set; }

    /// <summary>电子发票文件。</summary>
    public Guid? InvoiceFileId { get; private set; }

    /// <summary>申请时上传的发票原件（图片或 PDF），用于识别和核对。</summary>
    public Guid? SourceFileId { get; private set; }

    /// <summary>快递公司（寄送纸质发票时）。</summary>
    public string ExpressCompany { get; private set; }

    /// <summary>快递单号（寄送纸质发票时）。</summary>
    public string ExpressNo { get; private set; }

    /// <summary>开票时间。</summary>
    public DateTime? IssuedTime { get; private set; }

    /// <summary>审核时间（通过或驳回）。</summary>
    public DateTime? ReviewedTime { get; private set; }

    /// <summary>审核备注：通过时的说明，驳回时的原因。</summary>
    public string ReviewRemark { get; private set; }

    public string Remark { get; private set; }

    protected InvoiceRequest()
    {
        // EF Core material.
    }

    /// <summary>
    /// RequestNo and Title go through Check.NotNullOrWhiteSpace with a maximum length, so they fail
    /// loudly when too long, while every optional string is cut silently by Truncate. Title is
    /// trimmed only after its length check, so surrounding spaces count toward the 128 limit.
    /// </summary>
    public InvoiceRequest(
        Guid id,
        Guid? tenantId,
        string requestNo,
        InvoiceType invoiceType,
        InvoiceTitleType titleType,
        string title,
        string taxNo,
        decimal amount,
        int orderCount,
        IEnumerable<string> orderNos,
        string receiverEmail,
        string receiverPhone,
        string bankName = null,
        string bankAccount = null,
        string registerAddress = null,
        string registerPhone = null,
        string remark = null,
        Guid? sourceFileId = null)
        : base(id)
    {
        TenantId = tenantId;
        RequestNo = Check.NotNullOrWhiteSpace(requestNo, nameof(requestNo), 32);
        InvoiceType = invoiceType;
        TitleType = titleType;
        Title = Check.NotNullOrWhiteSpace(title, nameof(title), 128).Trim();
        TaxNo = Truncate(taxNo, 32);
        BankName = Truncate(bankName, 64);
        BankAccount = Truncate(bankAccount, 64);
        RegisterAddress = Truncate(registerAddress, 256);
        RegisterPhone = Truncate(registerPhone, 32);

        if (amount <= decimal.Zero)
        {
            throw new BusinessException("RenraTia:Invoice:AmountRequired");
        }

        if (orderCount <= 0)
        {
            throw new BusinessException("RenraTia:Invoice:OrderRequired");
        }

        // Rounds half away from zero, so an amount of 10.005 is stored as 10.01 and 10.004 as
        // 10.00.
        Amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        OrderCount = orderCount;
        // orderCount is stored as passed and is not compared with the number of entries in
        // orderNos; a null orderNos makes string.Join throw.
        OrderNos = Truncate(string.Join(",", orderNos), 2000);
        ReceiverEmail = Truncate(receiverEmail, 128);
        ReceiverPhone = Truncate(receiverPhone, 32);
        Remark = Truncate(remark, 256);
        SourceFileId = sourceFileId;
        // Every new request starts in Submitted, so it occupies its orders from the moment it is
        // saved.
        Status = InvoiceStatus.Submitted;

        // Runs last because it reads TaxNo and the bank fields after Truncate; a tax number of
        // only spaces has become null by then and fails the check.
        ValidateTitle();
    }

    /// <summary>
    /// 这张申请单当前是否"占用着"其中的订单。
    /// 已驳回 / 已取消的申请单不再占用订单，客户可以重新选这些订单申请。
    /// </summary>
    public bool OccupiesOrders =>
        Status == InvoiceStatus.Submitted ||
        Status == InvoiceStatus.Approved ||
        Status == InvoiceStatus.Issued;

    /// <summary>是否还在等待审核。</summary>
    public bool IsPending => Status == InvoiceStatus.Submitted;

    /// <summary>开票人审核通过。重复通过幂等：返回 false。</summary>
    public bool Approve(string remark, DateTime time)
    {
        // Only an already-Approved request returns false; an Issued, Rejected or Cancelled one
        // falls through to EnsureStatus and throws.
        if (Status == InvoiceStatus.Approved)
        {
            return false; // 已通过过，幂等。
        }

        EnsureStatus(InvoiceStatus.Submitted, "RenraTia:Invoice:CannotApprove");

        Status = InvoiceStatus.Approved;
        // A null or blank remark keeps the existing ReviewRemark instead of erasing it.
        ReviewRemark = Truncate(remark, 256) ?? ReviewRemark;
        ReviewedTime = time;
        return true;
    }

    /// <summary>开票人审核驳回。已驳回或已取消的不能再驳回；驳回后订单被释放，客户可以重新申请。</summary>
    public InvoiceRequest Reject(string reason, DateTime time)
    {
        // Check throws for a reason longer than 256, so the Truncate below only trims it.
        Check.NotNullOrWhiteSpace(reason, nameof(reason), 256);

        // Submitted, Approved and Issued requests can all be rejected, and rejecting any of them
        // releases its orders through OccupiesOrders.
        if (Status is InvoiceStatus.Rejected or InvoiceStatus.Cancelled)
        {
            throw new BusinessException("RenraTia:Invoice:CannotReject")
                .WithData("requestNo", RequestNo);
        }

        Status = InvoiceStatus.Rejected;
        ReviewRemark = Truncate(reason, 256);
        ReviewedTime = time;
        return this;
    }

    /// <summary>
    /// 开票人确认开票。填入发票号码或上传电子发票文件（至少其一），纸质发票可记录快递信息。
    /// </summary>
    public InvoiceRequest Issue(
        string invoiceNo,
        Guid? invoiceFileId,
        string expressCompany,
        string expressNo,
        DateTime time)
    {
        // A second Issue call gets the specific AlreadyIssued error, not the general CannotIssue
        // from EnsureStatus.
        if (Status == InvoiceStatus.Issued)
        {
            throw new BusinessException("RenraTia:Invoice:AlreadyIssued")
                .WithData("requestNo", RequestNo);
        }

        EnsureStatus(InvoiceStatus.Approved, "RenraTia:Invoice:CannotIssue");

        // Either a non-blank invoice number or a file id is enough; a blank number with a file id
        // is accepted and then stored as null.
        if (invoiceNo.IsNullOrWhiteSpace() && invoiceFileId is null)
        {
            throw new BusinessException("RenraTia:Invoice:InvoiceNoOrFileRequired");
        }

        InvoiceNo = Truncate(invoiceNo, 64);
        InvoiceFileId = invoiceFileId;
        ExpressCompany = Truncate(expressCompany, 64);
        ExpressNo = Truncate(expressNo, 64);
        IssuedTime = time;
        Status = InvoiceStatus.Issued;
        return this;
    }

    /// <summary>
    /// Only a Submitted request can be cancelled; a null or blank reason keeps the existing Remark.
    /// </summary>
    public InvoiceRequest Cancel(string reason = null)
    {
        EnsureStatus(InvoiceStatus.Submitted, "RenraTia:Invoice:CannotCancel");

        Status = InvoiceStatus.Cancelled;
        Remark = Truncate(reason, 256) ?? Remark;
        return this;
    }

    /// <summary>开票人填写备注（任意状态可填写，不改变状态）。</summary>
    public InvoiceRequest Annotate(string remark)
    {
        // Unlike Cancel, a null or blank remark here clears Remark, and no status is checked.
        Remark = Truncate(remark, 256);
        return this;
    }

    /// <summary>申请阶段补传文件 ID 用的辅助方法（客户端直接传 ID 进来，存储交给调用方）。</summary>
    public InvoiceRequest AttachSourceFile(Guid? fileId)
    {
        // Passing null removes the source file; the id can be set or removed only while the
        // request is still Submitted.
        EnsureStatus(InvoiceStatus.Submitted, "RenraTia:Invoice:CannotChangeSourceFile");
        SourceFileId = fileId;
        return this;
    }

    /// <summary>
    /// Reverses the comma join from the constructor. A stored value of "A, ,B" yields "A" and "B",
    /// and null or blank yields an empty sequence.
    /// </summary>
    public IEnumerable<string> GetOrderNoList()
    {
        if (OrderNos.IsNullOrWhiteSpace())
        {
            return Array.Empty<string>();
        }

        return OrderNos.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private void ValidateTitle()
    {
        // A company title needs a tax number, and a VatSpecial invoice also needs the bank name,
        // bank account, registered address and registered phone, whatever the title type.
        if (TitleType == InvoiceTitleType.Company && TaxNo.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:Invoice:TaxNoRequired");
        }

        if (InvoiceType == InvoiceType.VatSpecial &&
            (TaxNo.IsNullOrWhiteSpace() ||
             BankName.IsNullOrWhiteSpace() ||
             BankAccount.IsNullOrWhiteSpace() ||
             RegisterAddress.IsNullOrWhiteSpace() ||
             RegisterPhone.IsNullOrWhiteSpace()))
        {
            throw new BusinessException("RenraTia:Invoice:SpecialInvoiceProfileRequired");
        }
    }

    /// <summary>
    /// On failure the exception data holds the current status, not the expected one.
    /// </summary>
    private void EnsureStatus(InvoiceStatus expected, string errorCode)
    {
        if (Status != expected)
        {
            throw new BusinessException(errorCode)
                .WithData("requestNo", RequestNo)
                .WithData("status", Status.ToString());
        }
    }

    /// <summary>截断到允许的长度；空串或空白返回 null。</summary>
    private static string Truncate(string value, int maxLength)
    {
        // Example: "  abcdef  " with maxLength 3 is trimmed to "abcdef" and then cut to "abc",
        // while "   " becomes null.
        if (value == null) return null;
        var trimmed = value.Trim();
        if (trimmed.Length == 0) return null;
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }
}
