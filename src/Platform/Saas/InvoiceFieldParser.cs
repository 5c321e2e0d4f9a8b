/*
 * Turns recognised invoice text into structured number, party and amount fields for prefilling.
 * Parse copies the vendor's structured fields first, then fills only the fields still null from
 * the normalised body text, then PostProcess trims lengths, cleans tax numbers and adds warnings.
 * Text parsing finds every occurrence of the name, tax number, address-phone and bank labels,
 * sorts them by position and reads the value after each one. For each kind, the first value goes
 * to the buyer and the second to the seller. Every assignment uses ??=, so an earlier source is
 * never overwritten.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 增值税销售发票字段解析器。
/// 把识别出的正文文本解析成结构化字段，供前端预填。
/// 置信度由前端展示：解析有遗漏/校验不过时带警告提示人工核对，
/// 宁缺毋滥，绝不猜测。
/// </summary>
public class InvoiceFieldParser : ITransientDependency
{
    /// <summary>
    /// Used by the static regexes and most pattern calls. The date, phone, account and tax-number
    /// patterns are called without it and so are case-sensitive.
    /// </summary>
    private static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled;

    // 常见字段标签（发票格式基本统一，两家厂商的识别结果格式一致）
    private const string NameLabel = @"(?<!项目)(?<!货物或应税劳务、服务)名\s*称";
    /// <summary>
    /// The name label above uses lookbehinds to skip the item-name column headers, so table
    /// headings are not read as party names. This label absorbs an optional preceding credit-code
    /// prefix, so the combined label counts as one hit.
    /// </summary>
    private const string TaxNoLabel = @"(?:统一社会信用代码\s*/\s*)?纳税人识别号";
    private const string AddressPhoneLabel = @"地址\s*[、,，]\s*电话";
    /// <summary>
    /// Accepts both written forms of the account character.
    /// </summary>
    private const string BankLabel = @"开户行及(?:账|帐)号";

    // 字段标签或表格列名，同一行内出现时用于截断取值
    private static readonly Regex LabelBoundary = new(
        $"({NameLabel})|({TaxNoLabel})|({AddressPhoneLabel})|({BankLabel})|项目名称|规格型号|单位|数量|单价|税率|税额|价税合计|"
        + @"合\s*计|备\s*注|开票人|收款人|复核|销售方信息|购买方信息",
        Options);

    /// <summary>
    /// A null input returns an empty result with no warnings, because PostProcess is skipped.
    /// </summary>
    public ParsedInvoiceFields Parse(InvoiceOcrText? ocrText)
    {
        var result = new ParsedInvoiceFields();
        if (ocrText is null)
        {
            return result;
        }

        // 厂商结构化字段优先（全电发票基本能直接命中）
        ApplyStructuredFields(result, ocrText.Fields);

        // 正文兜底：结构化字段为空时再从文本解析
        FillFromText(result, Normalize(ocrText.Text));

        // Runs on the merged fields, so length limits and warnings apply whichever source filled a
        // field.
        PostProcess(result);

        return result;
    }

    /// <summary>直接对一段正文解析。</summary>
    public ParsedInvoiceFields Parse(string rawText) =>
        Parse(new InvoiceOcrText { Text = rawText ?? string.Empty, HasTextLayer = true });

    private static void ApplyStructuredFields(ParsedInvoiceFields fields, Dictionary<string, string> source)
    {
        if (source is null || source.Count == 0)
        {
            return;
        }

        // 厂商结构化字段名（别名很多，命中任一即取值）
        string? Pick(string[] keys)
        {
            // Aliases are tried in order, and blank values fall through to the next alias. The
            // source dictionary ignores case, so "invoiceNo" and "InvoiceNo" hit the same key.
            foreach (var key in keys)
            {
                if (source.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        fields.InvoiceNo ??= Pick(["invoiceNo", "Number", "invoice_num"]);
        fields.InvoiceCode ??= Pick(["invoiceCode", "Code"]);
        // Dates in forms such as yyyy年M月d日 or yyyy-M-d are rewritten as yyyy-MM-dd. A value that
        // does not match stays null, so the text pass can still fill it.
        fields.InvoiceDate ??= NormalizeDate(Pick(["invoiceDate", "Date"]));
        fields.CheckCode ??= Pick(["checkCode", "CheckCode"]);

        // 全电发票做得最完整：各家厂商基本直接返回结构化字段
        fields.BuyerName ??= Pick(["buyerName", "Buyer", "PurchaserName"]);
        fields.BuyerTaxNo ??= CleanTaxNo(Pick(["buyerTaxNo", "BuyerTaxID", "PurchaserRegisterNum"]));
        fields.SellerName ??= Pick(["sellerName", "Seller", "SellerName"]);
        fields.SellerTaxNo ??= CleanTaxNo(Pick(["sellerTaxNo", "SellerTaxID", "SellerRegisterNum"]));

        // address-phone / bank-account 是合并串，需要再拆分
        var buyerAddressPhone = Pick(["buyerAddressPhone"]);
        if (!string.IsNullOrWhiteSpace(buyerAddressPhone))
        {
            SplitAddressPhone(buyerAddressPhone, out var addr, out var phone);
            fields.BuyerAddress ??= addr;
            fields.BuyerPhone ??= phone;
        }

        var buyerBankAccount = Pick(["buyerBankAccount"]);
        if (!string.IsNullOrWhiteSpace(buyerBankAccount))
        {
            SplitBankAccount(buyerBankAccount, out var bankName, out var account);
            fields.BuyerBankName ??= bankName;
            fields.BuyerBankAccount ??= account;
        }

        // A money string that does not parse yields null, which leaves the field open for the text
        // pass.
        fields.AmountWithoutTax ??= ParseMoney(Pick(["amountWithoutTax", "TotalWithoutTax"]));
        fields.TaxAmount ??= ParseMoney(Pick(["taxAmount", "TotalTax"]));
        fields.TotalAmount ??= ParseMoney(Pick(["totalAmount", "Total", "AmountWithTax"]));
        fields.TotalAmountInWords ??= Pick(["totalAmountInWords", "TotalInWords"]);
    }

    private static void FillFromText(ParsedInvoiceFields fields, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // —— 发票号码 / 代码 / 日期 / 校验码 ——
        fields.InvoiceNo ??=
            MatchGroup(text, @"发票号码\s*:?\s*(\d{8,25})") ??
            MatchGroup(text, @"(?<![\d])(\d{20})(?![\d])");
        // For the invoice number above, a labelled run of 8 to 25 digits wins; otherwise the first
        // standalone run of exactly 20 digits is used, and the lookarounds reject longer runs.
        fields.InvoiceCode ??= MatchGroup(text, @"发票代码\s*:?\s*(\d{10,12})");
        fields.InvoiceDate ??= NormalizeDate(MatchGroup(text, @"开票日期\s*:?\s*(\d{4}\s*[年\-/]\s*\d{1,2}\s*[月\-/]\s*\d{1,2}\s*日?)"));
        // Digit groups may be separated by spaces, which are removed; for example, "12345 67890
        // 12345 67890" becomes 20 digits.
        fields.CheckCode ??= MatchGroup(text, @"校验码\s*:?\s*([\d ]{20,60})")?.Replace(" ", string.Empty);

        // —— 购买方 / 销售方：按标签出现顺序，第 1 个是购买方，第 2 个是销售方 ——
        var hits = CollectLabels(text);
        // If only one name value is found, the seller name stays null. Each name is cut to 128
        // characters.
        var names = ValuesOf(hits, text, LabelKind.Name);
        fields.BuyerName ??= TrimToMax(names.ElementAtOrDefault(0), 128);
        fields.SellerName ??= TrimToMax(names.ElementAtOrDefault(1), 128);

        // 税号同样按顺序：第 1 个是购买方，第 2 个是销售方
        var taxNos = ValuesOf(hits, text, LabelKind.TaxNo)
            .Select(CleanTaxNo).ToList();
        // CleanTaxNo returns null for blank input, which keeps its place in buyer-before-seller
        // order.
        fields.BuyerTaxNo ??= taxNos.ElementAtOrDefault(0);
        fields.SellerTaxNo ??= taxNos.ElementAtOrDefault(1);

        // 购买方的地址电话 / 银行账号（有才填）
        var addressPhones = ValuesOf(hits, text, LabelKind.AddressPhone);
        // Only the first address-phone and bank values are used, and they are treated as the
        // buyer's. Later occurrences are ignored.
        if (!string.IsNullOrWhiteSpace(addressPhones.ElementAtOrDefault(0)))
        {
            SplitAddressPhone(addressPhones[0]!, out var addr, out var phone);
            fields.BuyerAddress ??= addr;
            fields.BuyerPhone ??= phone;
        }

        var banks = ValuesOf(hits, text, LabelKind.Bank);
        if (!string.IsNullOrWhiteSpace(banks.ElementAtOrDefault(0)))
        {
            SplitBankAccount(banks[0]!, out var bankName, out var account);
            fields.BuyerBankName ??= bankName;
            fields.BuyerBankAccount ??= account;
        }

        // —— 金额 ——
        fields.TotalAmountInWords ??= MatchGroup(text, @"价税合计\s*\(?\s*大写\s*\)?\s*[:：]?\s*([\u4e00-\u9fa5零壹贰叁肆伍陆柒捌玖拾佰仟万亿元圆角分整]{2,40})");
        // Normalize has already turned full-width parentheses into ASCII, so either form matches.
        // The amount after the lower-case-amount marker wins; otherwise an amount with a yuan sign
        // and two decimals, within 40 characters on the total line, is used.
        fields.TotalAmount ??=
            ParseMoney(MatchGroup(text, @"[(（]\s*小写\s*[)）]\s*[¥￥]?\s*([\d,]+\.\d{1,2})")) ??
            ParseMoney(MatchGroup(text, @"价税合计[^\r\n]{0,40}?[¥￥]\s*([\d,]+\.\d{2})"));
        // 金额合计行：合计 ¥金额 ¥税额
        var sumRow = Regex.Match(text, @"合\s*计\s*[¥￥]\s*([\d,]+\.\d{1,2})\s*[¥￥]\s*([\d,]+\.\d{1,2})", Options);
        if (sumRow.Success)
        {
            fields.AmountWithoutTax ??= ParseMoney(sumRow.Groups[1].Value);
            fields.TaxAmount ??= ParseMoney(sumRow.Groups[2].Value);
        }

        // Used when there is no two-amount total row: this takes the first yuan amount after the
        // total label as the pre-tax amount.
        fields.AmountWithoutTax ??= ParseMoney(MatchGroup(text, @"合\s*计\s*(?!税)\s*[¥￥]\s*([\d,]+\.\d{1,2})"));
        // 税额也可能单独写作「合计税额」或「税额合计」
        fields.TaxAmount ??= ParseMoney(
            MatchGroup(text, @"(?:合\s*计\s*税\s*额|税\s*额\s*合\s*计)\s*[¥￥]?\s*([\d,]+\.\d{1,2})"));
    }

    /// <summary>
    /// 收集所有字段标签的位置，按出现顺序排序。
    /// </summary>
    private static List<LabelHit> CollectLabels(string text)
    {
        // Each label kind is searched separately, then all hits are merged and sorted by start
        // offset. That position order is what decides buyer versus seller.
        var hits = new List<LabelHit>();
        foreach (var (kind, pattern) in new[]
                 {
                     (LabelKind.Name, NameLabel),
                     (LabelKind.TaxNo, TaxNoLabel),
                     (LabelKind.AddressPhone, AddressPhoneLabel),
                     (LabelKind.Bank, BankLabel)
                 })
        {
            foreach (Match match in Regex.Matches(text, pattern, Options))
            {
                hits.Add(new LabelHit { Kind = kind, Start = match.Index, End = match.Index + match.Length });
            }
        }

        return hits.OrderBy(x => x.Start).ToList();
    }

    /// <summary>
    /// A value runs from the label's end to the earlier of the line end or the next hit of any
    /// kind, so a tax label on the same line cuts off a name. If that span holds only spaces or
    /// colons, the next line is taken instead, still stopping at the next hit; for example,
    /// "名称:\n某公司" yields "某公司".
    /// </summary>
    private static List<string?> ValuesOf(List<LabelHit> hits, string text, LabelKind kind)
    {
        var values = new List<string?>();
        for (var i = 0; i < hits.Count; i++)
        {
            var hit = hits[i];
            if (hit.Kind != kind)
            {
                continue;
            }

            // 取标签右侧：同行优先，同行为空时取下一行（常见于名称标签后紧跟换行）
            var lineEnd = text.IndexOf('\n', hit.End);
            var nextStart = i + 1 < hits.Count ? hits[i + 1].Start : text.Length;
            var sameLineEnd = lineEnd >= 0 ? Math.Min(lineEnd, nextStart) : nextStart;
            var raw = text.Substring(hit.End, Math.Max(0, sameLineEnd - hit.End));

            if (raw.Trim(' ', ':', '：', '\t', '\r', '\u3000').Length == 0)
            {
                var nextLine = lineEnd + 1;
                // A check of nextLine > 0 excludes the case where no newline followed the label
                // (lineEnd of -1).
                if (nextLine > 0 && nextLine < text.Length)
                {
                    var nextLineEnd = text.IndexOf('\n', nextLine);
                    if (nextLineEnd < 0)
                    {
                        nextLineEnd = text.Length;
                    }

                    var boundary = i + 1 < hits.Count ? hits[i + 1].Start : text.Length;
                    raw = text.Substring(nextLine, Math.Max(0, Math.Min(nextLineEnd, boundary) - nextLine));
                }
            }

            // Empty values are kept as null, so a blank buyer value keeps the seller's value in
            // the second position.
            var value = CleanValue(raw);
            values.Add(string.IsNullOrWhiteSpace(value) ? null : value);
        }

        return values;
    }

    /// <summary>
    /// The cut applies only when a boundary word appears after the start, so a value that begins
    /// with one is kept whole rather than emptied. Runs of whitespace collapse to one space.
    /// </summary>
    private static string CleanValue(string raw)
    {
        var value = raw.Trim().TrimStart(':', '：').Trim();

        // 同一行内又出现了下一个字段标签或列名时截断
        var cut = LabelBoundary.Match(value);
        if (cut.Success && cut.Index > 0)
        {
            value = value[..cut.Index];
        }

        return Regex.Replace(value, @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Length limits are 128 for the name, 64 for bank name and account, 256 for the address and 32
    /// for the phone. A tax number that CleanTaxNo left raw, because its length fell outside 15 to
    /// 20, fails the pattern and gets the suspicious-format warning.
    /// </summary>
    private static void PostProcess(ParsedInvoiceFields fields)
    {
        fields.BuyerName = TrimToMax(fields.BuyerName, 128);
        fields.BuyerTaxNo = CleanTaxNo(fields.BuyerTaxNo);
        fields.BuyerBankName = TrimToMax(fields.BuyerBankName, 64);
        fields.BuyerBankAccount = TrimToMax(fields.BuyerBankAccount, 64);
        fields.BuyerAddress = TrimToMax(fields.BuyerAddress, 256);
        fields.BuyerPhone = TrimToMax(fields.BuyerPhone, 32);

        if (string.IsNullOrWhiteSpace(fields.BuyerTaxNo))
        {
            fields.Warnings.Add("未识别到购买方纳税人识别号，企业抬头开票必须填写。");
        }
        else if (!Regex.IsMatch(fields.BuyerTaxNo!, "^[0-9A-Z]{15,20}$"))
        {
            fields.Warnings.Add("纳税人识别号格式可疑（应为 15~20 位数字或大写字母），请人工核对。");
        }

        // Checked only when all three amounts exist; for example, 100.00 + 13.00 against 113.05
        // differs by 0.05, which exceeds 0.02 and triggers a warning, while 113.02 passes.
        if (fields.AmountWithoutTax is not null
            && fields.TaxAmount is not null
            && fields.TotalAmount is not null
            && Math.Abs(Math.Round(fields.AmountWithoutTax.Value + fields.TaxAmount.Value, 2) - fields.TotalAmount.Value) > 0.02m)
        {
            fields.Warnings.Add($"金额校验不一致：金额 {fields.AmountWithoutTax:0.00} + 税额 {fields.TaxAmount:0.00} ≠ 价税合计 {fields.TotalAmount:0.00}。");
        }
    }

    /// <summary>
    /// Full-width colon, parentheses and comma become ASCII, and non-breaking and ideographic
    /// spaces become plain spaces. Every carriage return becomes a newline and runs of newlines
    /// collapse, so "\r\n" ends up as a single "\n".
    /// </summary>
    private static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            builder.Append(ch switch
            {
                '\u00A0' or '\u3000' => ' ',
                '：' => ':',
                '（' => '(',
                '）' => ')',
                '，' => ',',
                '\r' => '\n',
                _ => ch
            });
        }

        return Regex.Replace(builder.ToString(), @"\n{2,}", "\n");
    }

    /// <summary>
    /// Returns the first match's group 1, trimmed, or null when nothing matches.
    /// </summary>
    private static string? MatchGroup(string text, string pattern)
    {
        var match = Regex.Match(text, pattern, Options);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// A month outside 1 to 12 or a day outside that month's length gives null; for example,
    /// month 13, or day 30 of February.
    /// </summary>
    private static string? NormalizeDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var match = Regex.Match(value, @"([1-9]\d{3})\s*[年\-/\.]\s*(\d{1,2})\s*[月\-/\.]\s*(\d{1,2})");
        if (!match.Success
            || !int.TryParse(match.Groups[1].Value, out var year)
            || !int.TryParse(match.Groups[2].Value, out var month)
            || !int.TryParse(match.Groups[3].Value, out var day)
            || month is < 1 or > 12
            || day < 1 || day > DateTime.DaysInMonth(year, month))
        {
            return null;
        }

        return new DateTime(year, month, day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static decimal? ParseMoney(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return decimal.TryParse(
            value.Replace(",", string.Empty).Replace("¥", string.Empty).Replace("￥", string.Empty).Trim(),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var money)
            ? money
            : null;
    }

    /// <summary>
    /// Uppercases the value and strips everything but letters and digits; for example, "9131 0000
    /// MA1K 4ABC 2X" becomes 18 characters and is kept. If the cleaned length falls outside 15 to
    /// 20, the original trimmed text is returned instead.
    /// </summary>
    private static string? CleanTaxNo(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = Regex.Replace(value.ToUpperInvariant(), "[^0-9A-Z]", string.Empty);
        return normalized.Length is < 15 or > 20 ? value.Trim() : normalized;
    }

    /// <summary>
    /// Blank input becomes null, and longer text is cut by UTF-16 character count.
    /// </summary>
    private static string? TrimToMax(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var text = value.Trim();
        return text.Length <= maxLength ? text : text[..maxLength];
    }

    /// <summary>
    /// The trailing phone is either a landline (an optional area code starting with 0, possibly in
    /// parentheses, then 7 or 8 digits and an optional extension) or an 11-digit mobile starting 13
    /// to 19. Trailing separators are removed from the address before the phone.
    /// </summary>
    private static void SplitAddressPhone(string raw, out string? address, out string? phone)
    {
        // 地址在前、电话在末尾，能识别出电话时拆开
        address = null;
        phone = null;
        var value = CleanValue(raw);

        var match = Regex.Match(value, @"(?<phone>(?:\(?0\d{2,3}\)?[-\s]?\d{7,8}(?:-\d{1,5})?)|(?:1[3-9]\d{9}))\s*$");
        if (match.Success)
        {
            phone = match.Groups["phone"].Value.Trim();
            address = value[..match.Index].Trim().TrimEnd(',', '，', ' ', '、');
            return;
        }

        address = value;
    }

    /// <summary>
    /// A trailing run of 8 to 25 digits is taken as the account and the text before it as the bank
    /// name. Without such a run, the whole value becomes the bank name.
    /// </summary>
    private static void SplitBankAccount(string raw, out string? bankName, out string? account)
    {
        bankName = null;
        account = null;
        var value = CleanValue(raw);

        var match = Regex.Match(value, @"(?<account>\d{8,25})\s*$");
        if (match.Success)
        {
            account = match.Groups["account"].Value;
            bankName = value[..match.Index].Trim();
            return;
        }

        bankName = value;
    }

    /// <summary>
    /// Start and End are character offsets into the normalised text, with End exclusive.
    /// </summary>
    private sealed class LabelHit
    {
        public LabelKind Kind { get; init; }
        public int Start { get; init; }
        public int End { get; init; }
    }

    private enum LabelKind
    {
        Name,
        TaxNo,
        AddressPhone,
        Bank
    }
}
