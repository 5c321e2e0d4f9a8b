using System;
using System.Collections.Generic;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 发票文件的识别文本结果（不依赖任何 OCR/解析库，连接层只构造这个结构）。
/// </summary>
public class InvoiceOcrText
{
    /// <summary>正文文本（按页顺序拼接，页之间用换行分隔）。</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>PDF 页数（图片为 1）。</summary>
    public int PageCount { get; set; }

    /// <summary>PDF 是否带文本层；false 代表纯扫描件。</summary>
    public bool HasTextLayer { get; set; }

    /// <summary>扫描件时给用户的提示。</summary>
    public string? Warning { get; set; }

    /// <summary>
    /// 厂商识别出的结构化字段（键为厂商原始字段名，大小写不敏感）。
    /// 全电发票可直接取到很多结构化结果，优先于正文解析。
    /// </summary>
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
}
