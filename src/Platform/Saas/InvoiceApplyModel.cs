/*
 * Carries the fields of an invoice request as a mutable bag with no validation. InvoiceType
 * defaults to VatNormal and TitleType to Company. OrderIds starts as an empty list, so ids can be
 * added without a null check unless null is assigned.
 */
using System;
using System.Collections.Generic;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 发票申请的表单字段快照。
/// </summary>
public class InvoiceApplyModel
{
    public InvoiceType InvoiceType { get; set; } = InvoiceType.VatNormal;

    public InvoiceTitleType TitleType { get; set; } = InvoiceTitleType.Company;

    public string Title { get; set; }

    public string TaxNo { get; set; }

    public string BankName { get; set; }

    public string BankAccount { get; set; }

    public string RegisterAddress { get; set; }

    public string RegisterPhone { get; set; }

    public string ReceiverEmail { get; set; }

    public string ReceiverPhone { get; set; }

    public string Remark { get; set; }

    /// <summary>申请附带的附件文件 ID。</summary>
    public Guid? SourceFileId { get; set; }

    /// <summary>申请开票的订单 ID。</summary>
    public List<Guid> OrderIds { get; set; } = new List<Guid>();
}
