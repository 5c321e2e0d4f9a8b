/*
 * Carries the invoice fields pulled from recognised text, with nullable members left null when
 * nothing matched. Callers read MatchedFieldCount for a progress figure and HasUsableFields to
 * decide whether the text is an invoice at all. Warnings collects notes that the parser adds while
 * it fills the object.
 */
using System.Collections.Generic;

namespace RenraTia.Platform.Saas;

/// <summary>OCR 解析后的发票字段。每一项只在 OCR 文本里真的能匹配到时才有值。</summary>
public class ParsedInvoiceFields
{
    /// <summary>发票号码（增值税电子发票 20 位/普通发票 8 位）。</summary>
    public string? InvoiceNo { get; set; }

    /// <summary>发票代码（10 位，仅老发票有，新电子发票为空）。</summary>
    public string? InvoiceCode { get; set; }

    /// <summary>开票日期，原文格式如 "2025年5月19日"。</summary>
    public string? InvoiceDate { get; set; }

    /// <summary>校验码（后 20 位，抵扣发票有）。</summary>
    public string? CheckCode { get; set; }

    /// <summary>购买方名称。</summary>
    public string? BuyerName { get; set; }

    /// <summary>购买方纳税人识别号。</summary>
    public string? BuyerTaxNo { get; set; }

    /// <summary>购买方地址、电话（"地址、电话：" 后的整段）。</summary>
    public string? BuyerAddress { get; set; }

    /// <summary>购买方电话（OCR 没正确拆分时为 null）。</summary>
    public string? BuyerPhone { get; set; }

    /// <summary>购买方开户行及账号（"开户行及账号：" 后的整段）。</summary>
    public string? BuyerBankName { get; set; }

    /// <summary>购买方账号（OCR 没正确拆分时为 null）。</summary>
    public string? BuyerBankAccount { get; set; }

    /// <summary>销售方名称。</summary>
    public string? SellerName { get; set; }

    /// <summary>销售方纳税人识别号。</summary>
    public string? SellerTaxNo { get; set; }

    /// <summary>合计金额（不含税，含数字，如 471.70）。</summary>
    public decimal? AmountWithoutTax { get; set; }

    /// <summary>合计税额。</summary>
    public decimal? TaxAmount { get; set; }

    /// <summary>价税合计小写金额（含数字）。</summary>
    public decimal? TotalAmount { get; set; }

    /// <summary>价税合计大写金额（原文，如"伍佰貳拾圆整"）。</summary>
    public string? TotalAmountInWords { get; set; }

    /// <summary>
    /// 用于界面提示"成功识别 x 个关键字段"。
    /// 只统计有效识别项，避免把空字段视为完成。
    /// </summary>
    public int MatchedFieldCount()
    {
        // Counts six fields: InvoiceNo, InvoiceDate, BuyerName, BuyerTaxNo, SellerName and
        // TotalAmount. InvoiceCode, CheckCode, the address and bank fields, and the other amounts
        // never add to the count. For example, a result with only a buyer name and a total scores
        // 2. A string of only spaces does not count.
        var n = 0;
        if (!string.IsNullOrWhiteSpace(InvoiceNo)) n++;
        if (!string.IsNullOrWhiteSpace(InvoiceDate)) n++;
        if (!string.IsNullOrWhiteSpace(BuyerName)) n++;
        if (!string.IsNullOrWhiteSpace(BuyerTaxNo)) n++;
        if (!string.IsNullOrWhiteSpace(SellerName)) n++;
        // A parsed total of zero still counts, because only null is excluded.
        if (TotalAmount is not null) n++;
        return n;
    }

    /// <summary>
    /// 命中关键字段至少要够判断"这票是不是发票"：
    /// 买方名字 + 买方税号二者必须至少一个匹配到，否则整段 OCR 视为不是发票。
    /// </summary>
    public bool HasUsableFields =>
        !string.IsNullOrWhiteSpace(BuyerName) ||
        !string.IsNullOrWhiteSpace(BuyerTaxNo);

    /// <summary>解析过程中采集到的"噪点"或低置信提示，便于调用方呈给前端。</summary>
    public List<string> Warnings { get; } = new();
}
