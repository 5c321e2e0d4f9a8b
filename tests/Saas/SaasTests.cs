/*
 * Subscriptions, quotas, invoices and payments: the gateways and their selector, subscription
 * orders and their confirmation, the expiry scan, the quota checks, invoice requests, invoice text
 * parsing, and the rules of editions, subscriptions, orders and statements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using RenraTia.AppFileDescriptors;
using RenraTia.Education;
using RenraTia.Platform;
using RenraTia.Platform.Saas;
using RenraTia.Payments;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.Timing;
using Xunit;

namespace RenraTia.Tests.Saas;

[Collection(AppCollection.Name)]
public class SaasTests
{
    private readonly RenraTiaFixture _fixture;

    public SaasTests(RenraTiaFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Runs the action, requires a BusinessException and returns its error code so tests can
    /// compare codes directly; the Action overload below serves calls that throw synchronously.
    /// </summary>
    private static async Task<string> CodeOf(Func<Task> action) =>
        (await Assert.ThrowsAsync<BusinessException>(action)).Code!;

    private static string CodeOf(Action action) => Assert.Throws<BusinessException>(action).Code!;

    /// <summary>An edition of its own (editions are not tenant-scoped), so tests don't share caps.</summary>
    private async Task<TenantEdition> EditionAsync(decimal price, int maxUsers = 0, int maxStorageMb = 0, bool isActive = true)
    {
        // The code is "t" plus 12 hex characters of a new Guid, so no two tests insert the same
        // edition code.
        var code = "t" + Guid.NewGuid().ToString("N")[..12];
        return await _fixture.Get<IRepository<TenantEdition, Guid>>().InsertAsync(
            new TenantEdition(Guid.NewGuid(), code, "Edition " + code, maxUsers, maxStorageMb, 2, 3, price, 0, null, isActive), true);
    }

    /// <summary>
    /// Creates an order and confirms it with its full amount, giving the invoice tests a paid
    /// order.
    /// </summary>
    private async Task<TenantSubscriptionOrder> PaidOrderAsync(Guid tenantId, TenantEdition edition, int months = 1)
    {
        var billing = _fixture.Get<ITenantBillingManager>();
        var order = await billing.CreateOrderAsync(tenantId, edition.Id, months);
        return await billing.ConfirmPaymentAsync(order, order.Amount, "transfer", null);
    }

    [Fact]
    public async Task GatewaySelector_UsesConfiguredProvider_MockWhenBlank_RefusesUnknown()
    {
        // Under the fixture's configuration the selector picks the MockWeChat gateway.
        Assert.Equal("MockWeChat", _fixture.Get<PaymentGatewaySelector>().Get().Provider);

        var gateways = _fixture.Get<IEnumerable<IPaymentGateway>>();
        // Builds a selector over the registered gateways whose only configuration entry is the
        // provider key.
        PaymentGatewaySelector With(string provider) => new(
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { [PaymentGatewaySelector.ProviderConfigKey] = provider }).Build(),
            gateways);
        // The provider must match exactly: "Null" selects the null gateway, a blank value falls
        // back to the mock, and lowercase "null" fails with GatewayNotConfigured, listing the
        // registered providers, MockWeChat among them, under Data["registered"].
        Assert.IsType<NullPaymentGateway>(With("Null").Get());
        Assert.IsType<MockWeChatPaymentGateway>(With(" ").Get());
        var error = Assert.Throws<BusinessException>(() => With("null").Get());
        Assert.Equal("RenraTia:Payments:GatewayNotConfigured", error.Code);
        Assert.Contains("MockWeChat", (string)error.Data["registered"]!);
    }

    [Fact]
    public async Task Gateways_MockSignsAmountDueInH5OrScanLink_RefusesJsApi_NullRefuses_QueriesAnswerNotPay()
    {
        var clock = _fixture.Get<IClock>();
        // The single item is 10 at 100, so the order's total is 1000; it expires two hours after
        // the clock reading.
        var order = new EnrollmentOrder(Guid.NewGuid(), null, "E001", Guid.NewGuid(), "学员", null, 0m, default, clock.Now.AddHours(2), null, null);
        order.AddItem(new EnrollmentOrderItem(Guid.NewGuid(), order.Id, Guid.NewGuid(), "班级", Guid.NewGuid(), "课程", CourseBillingType.ClassByCount, 10, 100m));
        // A payment of 250.5 leaves 1000 − 250.5 = 749.50 due, the amount both signed links must
        // carry.
        order.AddPayment(Guid.NewGuid(), 250.5m, default, null, null, "op", clock.Now, null);
        var gateways = _fixture.Get<IEnumerable<IPaymentGateway>>().ToList();
        var mock = gateways.OfType<MockWeChatPaymentGateway>().Single();
        // The Unix seconds read before and after creating the links bound the timestamp t that the
        // gateway embeds.
        var from = new DateTimeOffset(clock.Now).ToUnixTimeSeconds();

        var native = await mock.CreateAsync(order, PaymentScene.WeChatNative);
        var h5 = await mock.CreateAsync(order, PaymentScene.WeChatH5);

        var to = new DateTimeOffset(clock.Now).ToUnixTimeSeconds();
        // The native link uses the weixin scheme; its signature s must equal ComputeSign over the
        // dev secret, the order number, the amount due and the link's own t, and it has no pay
        // URL.
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(native.CodeUrl!).Query);
        Assert.StartsWith("weixin://wxpay/mock/E001?", native.CodeUrl);
        Assert.Equal(MockWeChatPaymentGateway.ComputeSign(MockWeChatPaymentGateway.DevSecret, "E001", 749.50m, long.Parse(query["t"]!)), query["s"]);
        Assert.Null(native.PayUrl);
        // The result names the mock provider and reuses the order's expiry time.
        Assert.Equal(("MockWeChat", order.ExpireTime), (native.Provider, native.ExpireTime!.Value));
        // For H5 the code URL and the pay URL are the same https link, signed the same way, with a
        // t that falls between the two bounds.
        Assert.Equal(h5.CodeUrl, h5.PayUrl);
        var h5Query = System.Web.HttpUtility.ParseQueryString(new Uri(h5.PayUrl!).Query);
        Assert.StartsWith("https://pay.mockwechat.example/h5/E001?", h5.PayUrl);
        Assert.InRange(long.Parse(h5Query["t"]!), from, to);
        Assert.Equal(MockWeChatPaymentGateway.ComputeSign(MockWeChatPaymentGateway.DevSecret, "E001", 749.5m, long.Parse(h5Query["t"]!)), h5Query["s"]);
        // The mock refuses the JsApi scene with SceneNotSupported.
        Assert.Equal("RenraTia:Payments:SceneNotSupported", await CodeOf(() => mock.CreateAsync(order, PaymentScene.WeChatJsApi)));

        var none = gateways.OfType<NullPaymentGateway>().Single();
        // The Action overload passes only if CreateAsync throws before it returns a task, so the
        // null gateway refuses on the call itself.
        Assert.Equal("RenraTia:Payments:GatewayNotConfigured", CodeOf(() => { none.CreateAsync(order, PaymentScene.WeChatNative); }));
        // Every registered gateway, the null one included, answers a query with NotPay and no
        // transaction id or paid amount, and closing does not throw.
        foreach (var gateway in gateways)
        {
            var result = await gateway.QueryAsync("E001");
            Assert.Equal((PaymentTradeState.NotPay, null, (decimal?)null), (result.State, result.ExternalTransactionId, result.PaidAmount));
            await gateway.CloseAsync("E001");
        }
    }

    [Fact]
    public async Task CreateOrder_FixesAmountAndPeriod_NumberFromNumberingService()
    {
        var tenantId = Guid.NewGuid();
        // A monthly price of 33.335 over 3 months is 100.005, which must come out as 100.01, so
        // halves are rounded up rather than to even.
        var edition = await EditionAsync(33.335m);
        var before = _fixture.Get<IClock>().Now;

        var order = await _fixture.Get<ITenantBillingManager>().CreateOrderAsync(tenantId, edition.Id, 3, "note");

        Assert.Equal(SubscriptionOrderStatus.Pending, order.Status);
        Assert.Equal(tenantId, order.TenantId);
        Assert.Equal(100.01m, order.Amount);
        // Order numbers start with LN; the period starts no earlier than the clock reading taken
        // before the call and ends exactly three calendar months later.
        Assert.StartsWith("LN", order.OrderNo);
        Assert.True(order.PeriodStart >= before);
        Assert.Equal(order.PeriodStart.AddMonths(3), order.PeriodEnd);
        // The call ran without a tenant scope, yet the order is found under its own tenant's
        // scope, so it is stored with that tenant id.
        using (_fixture.Tenant(tenantId))
        {
            Assert.NotNull(await _fixture.Get<IRepository<TenantSubscriptionOrder, Guid>>().FindAsync(order.Id));
        }
    }

    [Fact]
    public async Task CreateOrder_RefusesHostUnknownInactiveFreeEditionsAndBadMonths()
    {
        var billing = _fixture.Get<ITenantBillingManager>();
        var tenantId = Guid.NewGuid();
        var paid = await EditionAsync(10m);
        var inactive = await EditionAsync(10m, isActive: false);
        var free = await EditionAsync(0m);

        // An empty tenant id is refused as TenantNotFound; the checks after it cover an unknown
        // edition, an inactive one, a zero-price one, and month counts of 0 and 61.
        Assert.Equal("RenraTia:Saas:TenantNotFound", await CodeOf(() => billing.CreateOrderAsync(Guid.Empty, paid.Id, 1)));
        Assert.Equal("RenraTia:Saas:EditionNotFound", await CodeOf(() => billing.CreateOrderAsync(tenantId, Guid.NewGuid(), 1)));
        Assert.Equal("RenraTia:Saas:EditionInactive", await CodeOf(() => billing.CreateOrderAsync(tenantId, inactive.Id, 1)));
        Assert.Equal("RenraTia:Saas:FreeEditionNoOrder", await CodeOf(() => billing.CreateOrderAsync(tenantId, free.Id, 1)));
        Assert.Equal("RenraTia:Saas:InvalidOrderMonths", await CodeOf(() => billing.CreateOrderAsync(tenantId, paid.Id, 0)));
        Assert.Equal("RenraTia:Saas:InvalidOrderMonths", await CodeOf(() => billing.CreateOrderAsync(tenantId, paid.Id, 61)));
    }

    [Fact]
    public async Task ConfirmPayment_CreatesThenRenewsFromCurrentEnd_Idempotent_FoundAcrossTenantFilter()
    {
        var billing = _fixture.Get<ITenantBillingManager>();
        var tenantId = Guid.NewGuid();
        var pro = await EditionAsync(299m);
        var enterprise = await EditionAsync(999m);

        var first = await billing.CreateOrderAsync(tenantId, pro.Id, 1);
        // Confirming the same order twice with the same external number must neither fail nor
        // create a second subscription.
        await billing.ConfirmPaymentAsync(first, 299m, "transfer", "EXT-1");
        await billing.ConfirmPaymentAsync(first, 299m, "transfer", "EXT-1");

        // Read from another tenant: the tenant filter is lifted.
        TenantSubscription? subscription;
        using (_fixture.Tenant(Guid.NewGuid()))
        {
            subscription = await billing.FindSubscriptionAsync(tenantId);
        }
        Assert.NotNull(subscription);
        Assert.True(first.IsPaid);
        // The new subscription takes the order's edition and exact period and is not a trial.
        Assert.Equal((pro.Id, first.PeriodStart, first.PeriodEnd, false), (subscription!.EditionId, subscription.StartTime, subscription.EndTime!.Value, subscription.IsTrial));

        var second = await billing.CreateOrderAsync(tenantId, enterprise.Id, 2);
        // The renewal order starts at the first order's end, not at the clock; confirming it with
        // 1998, which is 999 × 2, needs no payment method or external number.
        Assert.Equal(first.PeriodEnd, second.PeriodStart);
        await billing.ConfirmPaymentAsync(second, 1998m, null, null);

        var renewed = await billing.FindSubscriptionAsync(tenantId);
        // Renewal updates the same subscription row: it switches to the new edition, moves the end
        // 2 months past the old end, and notes the order number in the remark; the tenant still
        // has a single subscription.
        Assert.Equal(subscription.Id, renewed!.Id);
        Assert.Equal((enterprise.Id, first.PeriodEnd.AddMonths(2)), (renewed.EditionId, renewed.EndTime!.Value));
        Assert.Contains(second.OrderNo, renewed.Remark);
        using (_fixture.Tenant(tenantId))
        {
            Assert.Single(await _fixture.Get<IRepository<TenantSubscription, Guid>>().GetListAsync());
        }
    }

    /// <summary>
    /// Builds a company-style application for the given order ids, with a fixed title and tax
    /// number.
    /// </summary>
    private static InvoiceApplyModel Apply(params Guid[] orderIds) =>
        new() { Title = "某某教育科技有限公司", TaxNo = "91310000MA1K4ABC2X", OrderIds = orderIds.ToList() };

    [Fact]
    public async Task InvoiceRequest_ForOwnPaidOrders_HoldsThemUntilRejected()
    {
        var invoices = _fixture.Get<IInvoiceManager>();
        var requests = _fixture.Get<IRepository<InvoiceRequest, Guid>>();
        var tenantId = Guid.NewGuid();
        var edition = await EditionAsync(100m);
        var a = await PaidOrderAsync(tenantId, edition);
        var b = await PaidOrderAsync(tenantId, edition, 2);

        // Order b is listed first and a is given twice, yet the request counts 2 orders, totals
        // 100 + 200 = 300, and lists a's number before b's.
        var request = await invoices.CreateRequestAsync(tenantId, Apply(b.Id, a.Id, a.Id));

        Assert.Equal((InvoiceStatus.Submitted, 300m, 2, tenantId), (request.Status, request.Amount, request.OrderCount, request.TenantId!.Value));
        Assert.Equal(new[] { a.OrderNo, b.OrderNo }, request.GetOrderNoList());
        // Occupied order numbers come back lowercased, and an order held by a submitted request
        // cannot go on a second one.
        Assert.Contains(a.OrderNo.ToLowerInvariant(), await invoices.GetOccupiedOrderNosAsync(tenantId));
        Assert.Equal("RenraTia:Invoice:OrderAlreadyInvoiced", await CodeOf(() => invoices.CreateRequestAsync(tenantId, Apply(a.Id))));

        using (_fixture.Tenant(tenantId))
        {
            // The rejection is saved under the tenant's scope; after it no orders are occupied and
            // order a can be requested again.
            await requests.UpdateAsync(request.Reject("抬头有误", DateTime.UtcNow), true);
        }
        Assert.Empty(await invoices.GetOccupiedOrderNosAsync(tenantId));
        Assert.Equal(InvoiceStatus.Submitted, (await invoices.CreateRequestAsync(tenantId, Apply(a.Id))).Status);
    }

    [Fact]
    public async Task InvoiceRequest_RefusesHostMissingForeignUnpaidAndZeroOrders_AndBadTitles()
    {
        var invoices = _fixture.Get<IInvoiceManager>();
        var billing = _fixture.Get<ITenantBillingManager>();
        var tenantId = Guid.NewGuid();
        var edition = await EditionAsync(100m);
        var paid = await PaidOrderAsync(tenantId, edition);
        var foreign = await PaidOrderAsync(Guid.NewGuid(), edition);
        var pending = await billing.CreateOrderAsync(tenantId, edition.Id, 1);
        // An order confirmed with a paid amount of 0 counts as paid but leaves nothing to invoice,
        // so it triggers AmountRequired.
        var zero = await billing.ConfirmPaymentAsync(await billing.CreateOrderAsync(tenantId, edition.Id, 1), 0m, null, null);

        Assert.Equal("RenraTia:Invoice:HostCannotInvoice", await CodeOf(() => invoices.CreateRequestAsync(Guid.Empty, Apply(paid.Id))));
        Assert.Equal("RenraTia:Invoice:OrderRequired", await CodeOf(() => invoices.CreateRequestAsync(tenantId, Apply())));
        // All 51 ids are unknown, yet the error is TooManyOrders, so the count is checked before
        // the orders are looked up.
        Assert.Equal("RenraTia:Invoice:TooManyOrders", await CodeOf(() => invoices.CreateRequestAsync(tenantId,
            Apply(Enumerable.Range(0, 51).Select(_ => Guid.NewGuid()).ToArray()))));
        // Each failing list pairs the valid paid order with one bad order, and that single bad
        // order is enough to refuse the whole request.
        Assert.Equal("RenraTia:Invoice:OrderNotFound", await CodeOf(() => invoices.CreateRequestAsync(tenantId, Apply(paid.Id, Guid.NewGuid()))));
        Assert.Equal("RenraTia:Invoice:OrderNotOwned", await CodeOf(() => invoices.CreateRequestAsync(tenantId, Apply(paid.Id, foreign.Id))));
        Assert.Equal("RenraTia:Invoice:OrderNotPaid", await CodeOf(() => invoices.CreateRequestAsync(tenantId, Apply(paid.Id, pending.Id))));
        Assert.Equal("RenraTia:Invoice:AmountRequired", await CodeOf(() => invoices.CreateRequestAsync(tenantId, Apply(zero.Id))));

        var noTaxNo = Apply(paid.Id);
        noTaxNo.TaxNo = " ";
        // With the default title type, a whitespace tax number counts as missing.
        Assert.Equal("RenraTia:Invoice:TaxNoRequired", await CodeOf(() => invoices.CreateRequestAsync(tenantId, noTaxNo)));
        var special = Apply(paid.Id);
        special.InvoiceType = InvoiceType.VatSpecial;
        special.BankName = "某银行";
        // A special VAT invoice with only a bank name lacks the required profile; a personal title
        // with a normal invoice and no tax number is accepted, bank name and all.
        Assert.Equal("RenraTia:Invoice:SpecialInvoiceProfileRequired", await CodeOf(() => invoices.CreateRequestAsync(tenantId, special)));
        special.TitleType = InvoiceTitleType.Personal;
        special.InvoiceType = InvoiceType.VatNormal;
        special.TaxNo = null;
        Assert.NotNull(await invoices.CreateRequestAsync(tenantId, special));
    }

    [Fact]
    public void InvoiceRequest_ReviewStateMachine()
    {
        // Builds a fresh request for 10 covering one order number; each case below starts from its
        // own instance.
        InvoiceRequest New() => new(Guid.NewGuid(), Guid.NewGuid(), "INV1", InvoiceType.VatNormal, InvoiceTitleType.Personal,
            "张三", null, 10m, 1, new[] { "LN1" }, null, null);
        var now = DateTime.UtcNow;

        var request = New();
        // Approve returns true the first time and false on a repeat; an approved request can no
        // longer be cancelled or have its source file changed.
        Assert.True(request.Approve("ok", now));
        Assert.False(request.Approve("again", now));
        Assert.Equal("RenraTia:Invoice:CannotCancel", CodeOf(() => request.Cancel()));
        Assert.Equal("RenraTia:Invoice:CannotChangeSourceFile", CodeOf(() => request.AttachSourceFile(Guid.NewGuid())));
        // Issuing needs an invoice number or a file, and a whitespace number with no file is
        // refused; once issued, the request occupies its orders and cannot be issued again.
        Assert.Equal("RenraTia:Invoice:InvoiceNoOrFileRequired", CodeOf(() => request.Issue(" ", null, null, null, now)));
        request.Issue("No.1", null, "SF", "SF1", now);
        Assert.True(request.OccupiesOrders);
        Assert.Equal("RenraTia:Invoice:AlreadyIssued", CodeOf(() => request.Issue("No.2", null, null, null, now)));
        // Rejecting an issued request releases its orders, and a rejected request cannot be
        // rejected again.
        request.Reject("作废", now);
        Assert.False(request.OccupiesOrders);
        Assert.Equal("RenraTia:Invoice:CannotReject", CodeOf(() => request.Reject("again", now)));

        // A whitespace annotation clears the remark to null, and a request that was never approved
        // cannot be issued.
        var other = New().AttachSourceFile(Guid.NewGuid()).Annotate("  ");
        Assert.Null(other.Remark);
        Assert.Equal("RenraTia:Invoice:CannotIssue", CodeOf(() => other.Issue("No.3", null, null, null, now)));
        // Cancelling stores the reason as the remark and frees the orders; a cancelled request
        // cannot be approved.
        other.Cancel("不要了");
        Assert.Equal(("不要了", false), (other.Remark, other.OccupiesOrders));
        Assert.Equal("RenraTia:Invoice:CannotApprove", CodeOf(() => other.Approve(null, now)));
    }

    [Fact]
    public void InvoiceFieldParser_ReadsInvoiceText_VendorFieldsFirst()
    {
        const string text = "电子发票（增值税专用发票）\r\n发票号码：24312000000012345678\r\n开票日期：2024年5月17日\r\n"
            + "购买方信息 名称：上海某某教育科技有限公司\r\n统一社会信用代码/纳税人识别号：9131 0000 MA1K 4ABC 2X\r\n"
            + "销售方信息 名称：北京某某软件有限公司\r\n统一社会信用代码/纳税人识别号：91110108MA00XYZ12Q\r\n"
            + "项目名称 规格型号 单位 数量 单价 金额 税率/征收率 税额\r\n*信息技术服务*软件服务费 1 282.08 282.08 6% 16.92\r\n"
            + "合 计 ¥282.08 ¥16.92\r\n价税合计（大写） 贰佰玖拾玖圆整 （小写）¥299.00\r\n";
        var parser = _fixture.Get<InvoiceFieldParser>();

        var fields = parser.Parse(text);
        // The invoice date is rewritten as yyyy-MM-dd and the spaces inside the buyer's tax number
        // are removed; buyer and seller fields are each read from their own section.
        Assert.Equal(("24312000000012345678", "2024-05-17", "上海某某教育科技有限公司", "91310000MA1K4ABC2X"),
            (fields.InvoiceNo, fields.InvoiceDate, fields.BuyerName, fields.BuyerTaxNo));
        Assert.Equal(("北京某某软件有限公司", "91110108MA00XYZ12Q"), (fields.SellerName, fields.SellerTaxNo));
        // The amounts come from the total line and the small-figure total, and since 282.08 +
        // 16.92 = 299.00 matches, no warnings are raised.
        Assert.Equal((282.08m, 16.92m, 299.00m, "贰佰玖拾玖圆整"), (fields.AmountWithoutTax!.Value, fields.TaxAmount!.Value, fields.TotalAmount!.Value, fields.TotalAmountInWords));
        Assert.Equal(6, fields.MatchedFieldCount());
        Assert.Empty(fields.Warnings);
        // A blank buyer tax number stays blank instead of taking the seller's.
        fields = parser.Parse(text.Replace("9131 0000 MA1K 4ABC 2X\r\n销售方信息 ", "\r\n"));
        Assert.Equal((null, "91110108MA00XYZ12Q"), (fields.BuyerTaxNo, fields.SellerTaxNo));

        // The text total becomes 299.50, which no longer equals 282.08 + 16.92; a vendor field
        // keyed BUYERNAME overrides the buyer name read from the text, and exactly one warning is
        // raised.
        var ocr = new InvoiceOcrText { Text = text.Replace("¥299.00", "¥299.50") };
        ocr.Fields["BUYERNAME"] = "厂商识别的购买方";
        fields = parser.Parse(ocr);
        Assert.Equal("厂商识别的购买方", fields.BuyerName);
        Assert.Single(fields.Warnings);

        // A year-zero date is dropped to null, the grouped check code is joined into 20 digits,
        // and the missing tax number brings a warning that names it; a null OCR input yields no
        // usable fields.
        fields = parser.Parse("开票日期：0000年01月01日\n校验码：12345 67890 12345 67890\n20240517\n名称：某人");
        Assert.Equal((null, "12345678901234567890"), (fields.InvoiceDate, fields.CheckCode));
        Assert.False(parser.Parse((InvoiceOcrText?)null).HasUsableFields);
        Assert.Contains(fields.Warnings, x => x.Contains("纳税人识别号"));
    }

    [Fact]
    public void InvoiceOcrLog_RecordsOutcome_CutsLongErrors()
    {
        // A failed log cuts a 600-character error to 512 characters and reports zero fields; a
        // success log keeps its field count and has no error.
        var ok = InvoiceOcrLog.CreateSucceeded(Guid.NewGuid(), null, "a.pdf", "application/pdf", 10, InvoiceOcrEngineKind.PdfText, 6, 12, "发票");
        var failed = InvoiceOcrLog.CreateFailed(Guid.NewGuid(), null, "b.png", "image/png", 10, InvoiceOcrEngineKind.Gateway, new string('x', 600), 20);
        Assert.Equal((true, 6, null), (ok.Success, ok.FieldCount, ok.ErrorMessage));
        Assert.Equal((false, 0, 512), (failed.Success, failed.FieldCount, failed.ErrorMessage.Length));
    }

    [Fact]
    public void BillingStatement_PeriodRebuildAndDelivery()
    {
        // Month 13 is refused; a padded full date is trimmed and reduced to its year and month.
        Assert.Equal("RenraTia:Saas:InvalidPeriodMonth", CodeOf(() => new BillingStatement(Guid.NewGuid(), null, "2024-13")));
        var statement = new BillingStatement(Guid.NewGuid(), Guid.NewGuid(), " 2024-05-17 ");
        Assert.Equal("2024-05", statement.PeriodMonth);

        // Amounts are rounded to cents with halves going away from zero, so 12.345 becomes 12.35
        // and −12.345 becomes −12.35; the 70-character edition name is cut to 64, and order
        // numbers are joined with commas.
        statement.Rebuild(2, 12.345m, 0m, -12.345m, new string('e', 70), null, new[] { "LN1", "LN2" });
        Assert.Equal((12.35m, -12.35m, 64, "LN1,LN2"), (statement.PaidAmount, statement.RefundAmount, statement.EditionName.Length, statement.OrderNos));

        var sentAt = DateTime.UtcNow;
        // Only the first MarkSent succeeds, and its receiver and time are kept; a later MarkFailed
        // still sets Failed and clears IsSent.
        Assert.True(statement.MarkSent("a@example.com", sentAt));
        Assert.False(statement.MarkSent("b@example.com", sentAt.AddDays(1)));
        Assert.Equal(("a@example.com", sentAt), (statement.Receiver, statement.SentTime!.Value));
        statement.MarkFailed("bounce");
        Assert.Equal((BillingStatementStatus.Failed, false), (statement.Status, statement.IsSent));
    }

    [Fact]
    public void EditionAndSubscriptionRules()
    {
        // The code is trimmed and lowercased and the name trimmed; a negative user cap becomes 0,
        // which IsUnlimited treats as no limit, and displayOrder is kept as Sort.
        var edition = new TenantEdition(Guid.NewGuid(), " Pro ", " 专业版 ", maxUsers: -5, monthlyPrice: 299m, displayOrder: 2);
        Assert.Equal(("pro", "专业版", 0, 2), (edition.Code, edition.Name, edition.MaxUsers, edition.Sort));
        Assert.True(TenantEdition.IsUnlimited(edition.MaxUsers));

        var now = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        // An empty edition id is refused, and so is an end time even one tick before the start.
        Assert.Equal("RenraTia:Saas:EditionRequired", CodeOf(() => new TenantSubscription(Guid.NewGuid(), null, Guid.Empty, now, null)));
        Assert.Equal("RenraTia:Saas:EndTimeBeforeStart", CodeOf(() => new TenantSubscription(Guid.NewGuid(), null, edition.Id, now, now.AddTicks(-1))));

        var subscription = new TenantSubscription(Guid.NewGuid(), null, edition.Id, now, now.AddDays(2.1), isTrial: true);
        // With 2.1 days left the count rounds up to 3, and the subscription is still effective at
        // its exact end; a day later 0 days remain and it is no longer effective.
        Assert.Equal((3, true), (subscription.RemainingDays(now), subscription.IsEffective(now.AddDays(2.1))));
        Assert.Equal((0, false), (subscription.RemainingDays(now.AddDays(3)), subscription.IsEffective(now.AddDays(3))));
        // A reminder 13 hours after the last one, still on the same UTC day, is refused; one a
        // full day later is accepted.
        Assert.True(subscription.MarkReminded(now, 3));
        Assert.False(subscription.MarkReminded(now.AddHours(13), 2));
        Assert.True(subscription.MarkReminded(now.AddDays(1), 2));

        // Cancelling makes the subscription ineffective; changing the edition makes it Active
        // again, and renewing clears the trial flag.
        subscription.Cancel("退订");
        Assert.False(subscription.IsEffective(now));
        var other = Guid.NewGuid();
        subscription.ChangeEdition(other);
        Assert.Equal((SubscriptionStatus.Active, other), (subscription.Status, subscription.EditionId));
        subscription.Renew(now, now.AddMonths(1));
        Assert.False(subscription.IsTrial);

        var fallback = Guid.NewGuid();
        // Downgrading sets the fallback edition and clears the end time and the last reminder, so
        // remaining days become null and the subscription stays effective with no end.
        subscription.Downgrade(fallback, "到期", now.AddMonths(2));
        Assert.Equal((fallback, (DateTime?)null, (DateTime?)null, (int?)null), (subscription.EditionId, subscription.EndTime, subscription.LastReminderAt, subscription.RemainingDays(now)));
        Assert.True(subscription.IsEffective(now.AddYears(10)));
    }

    [Fact]
    public void SubscriptionOrderRules()
    {
        var start = DateTime.UtcNow;
        TenantSubscriptionOrder New() => new(Guid.NewGuid(), Guid.NewGuid(), "LN1", Guid.NewGuid(), "pro", "专业版", 1, 299m, start, start.AddMonths(1));
        // The constructor refuses 61 months with an ArgumentException, not a business error.
        Assert.Throws<ArgumentException>(() => new TenantSubscriptionOrder(Guid.NewGuid(), null, "LN1", Guid.NewGuid(), "pro", "专业版", 61, 1m, start, start));

        var order = New();
        // A negative paid amount is refused; 0.005 rounds to 0.01, the 40-character method is cut
        // to 32, and the 70-character external number to 64.
        Assert.Equal("RenraTia:Saas:InvalidPaidAmount", CodeOf(() => order.MarkPaid(-1m, null, null, start)));
        Assert.True(order.MarkPaid(0.005m, new string('m', 40), new string('x', 70), start));
        Assert.Equal((0.01m, 32, 64), (order.PaidAmount, order.PaymentMethod!.Length, order.ExternalOrderNo!.Length));
        // A repeat MarkPaid returns false instead of throwing, a paid order cannot be cancelled,
        // and a cancelled order cannot be paid.
        Assert.False(order.MarkPaid(299m, null, null, start));
        Assert.Equal("RenraTia:Saas:PaidOrderCannotCancel", CodeOf(() => order.Cancel()));

        var cancelled = New().Cancel("不买了");
        Assert.Equal("RenraTia:Saas:OrderNotPayable", CodeOf(() => cancelled.MarkPaid(299m, null, null, start)));
    }

    /// <summary>
    /// Inserts the subscription under the tenant's own scope so it is stored for that tenant.
    /// </summary>
    private async Task<TenantSubscription> SubscribeAsync(Guid tenantId, TenantEdition edition, DateTime start, DateTime? end)
    {
        using (_fixture.Tenant(tenantId))
        {
            return await _fixture.Get<IRepository<TenantSubscription, Guid>>().InsertAsync(
                new TenantSubscription(Guid.NewGuid(), tenantId, edition.Id, start, end), true);
        }
    }

    /// <summary>
    /// Adds a user with a unique name to the tenant; these users count towards quota and receive
    /// the expiry notices checked below.
    /// </summary>
    private async Task<IdentityUser> UserAsync(Guid tenantId)
    {
        using (_fixture.Tenant(tenantId))
        {
            var name = "u" + Guid.NewGuid().ToString("N")[..10];
            return await _fixture.Get<IRepository<IdentityUser, Guid>>().InsertAsync(
                new IdentityUser(Guid.NewGuid(), name, name + "@example.com", tenantId), true);
        }
    }

    /// <summary>
    /// Reloads through the billing manager, which finds subscriptions across the tenant filter, so
    /// no tenant scope is needed.
    /// </summary>
    private async Task<TenantSubscription> ReloadAsync(TenantSubscription subscription) =>
        (await _fixture.Get<ITenantBillingManager>().FindSubscriptionAsync(subscription.TenantId!.Value))!;

    [Fact]
    public async Task ExpiryScan_DowngradesLapsed_RemindsAtMarksOnce_FailsWithoutFallback()
    {
        var scanner = _fixture.Get<ISubscriptionExpiryScanner>();
        var notices = _fixture.Get<IRepository<SysNotice, Guid>>();
        var now = _fixture.Get<IClock>().Now;
        var paid = await EditionAsync(299m);
        var fallback = await EditionAsync(0m);
        // One subscription ended a day ago; the other ends in 2.5 days, which counts as 3
        // remaining days and so reaches the 3-day reminder mark.
        var lapsed = await SubscribeAsync(Guid.NewGuid(), paid, now.AddDays(-40), now.AddDays(-1));
        var expiring = await SubscribeAsync(Guid.NewGuid(), paid, now.AddDays(-20), now.AddDays(2.5));
        var receiver = await UserAsync(expiring.TenantId!.Value);
        await UserAsync(lapsed.TenantId!.Value);

        var missing = "missing-" + Guid.NewGuid().ToString("N")[..8];
        // The fallback edition code does not exist, so the lapsed subscription cannot be
        // downgraded: the scan counts a failure, names the code in its notes and leaves the
        // edition unchanged, while reminders still go out.
        var first = await scanner.ScanAsync(missing, new[] { 3, 3 });

        // Counts are checked with >= because the scan also sees subscriptions that other tests
        // left in the shared database.
        Assert.True(first.Failed >= 1);
        Assert.Contains(first.Notes, x => x.Contains(missing));
        Assert.Equal(paid.Id, (await ReloadAsync(lapsed)).EditionId);
        Assert.True(first.Reminded >= 1, first.ToString());
        // The duplicated mark 3 still yields one reminder, recorded as LastReminderDays 3, and a
        // single notice to the tenant's user.
        Assert.Equal(3, (await ReloadAsync(expiring)).LastReminderDays);
        Assert.Single(await notices.GetListAsync(x => x.TargetUserId == receiver.Id));

        // With an existing fallback code the lapsed subscription moves to that edition, active,
        // with no end time and a downgrade time set; the expiring one is not reminded again at the
        // same mark.
        var second = await scanner.ScanAsync(fallback.Code, new[] { 3 });

        var downgraded = await ReloadAsync(lapsed);
        Assert.Equal((fallback.Id, (DateTime?)null, SubscriptionStatus.Active), (downgraded.EditionId, downgraded.EndTime, downgraded.Status));
        Assert.NotNull(downgraded.DowngradedAt);
        Assert.True(second.Downgraded >= 1);
        Assert.Single(await notices.GetListAsync(x => x.TargetUserId == receiver.Id));
    }

    [Fact]
    public async Task Quota_SnapshotAndChecksAgainstEditionCaps_NoSubscriptionUnlimited()
    {
        var quota = _fixture.Get<ITenantQuotaService>();
        var now = _fixture.Get<IClock>().Now;
        var tenantId = Guid.NewGuid();
        // The edition allows 1 user and 1 MB, and its subscription ended yesterday; the snapshot
        // still applies those caps while reporting 0 days left and expired.
        await SubscribeAsync(tenantId, await EditionAsync(10m, maxUsers: 1, maxStorageMb: 1), now.AddDays(-30), now.AddDays(-1));
        await UserAsync(tenantId);

        using (_fixture.Tenant(tenantId))
        {
            // A file of 1 MiB minus 10 bytes leaves room for exactly 10 more bytes, 10 passing and
            // 11 exceeding, so 1 MB counts as 1024 × 1024 bytes.
            await _fixture.Get<IRepository<AppFileDescriptor, Guid>>().InsertAsync(
                new AppFileDescriptor(Guid.NewGuid(), "a.pdf", "application/pdf", size: 1024 * 1024 - 10), true);

            var snapshot = await quota.GetSnapshotAsync(null);
            Assert.Equal((tenantId, 1, 1, 1024L * 1024 - 10, 0, true), (snapshot.TenantId!.Value, snapshot.MaxUsers, snapshot.CurrentUsers, snapshot.CurrentStorageBytes, snapshot.RemainingDays!.Value, snapshot.IsExpired));
            // The single user already fills the 1-user cap.
            Assert.Equal("RenraTia:Saas:UserQuotaExceeded", await CodeOf(() => quota.EnsureCanAddUserAsync()));
            await quota.EnsureStorageAvailableAsync(10);
            Assert.Equal("RenraTia:Saas:StorageQuotaExceeded", await CodeOf(() => quota.EnsureStorageAvailableAsync(11)));
            await quota.EnsureCanAddTextbookAsync();
        }

        var other = Guid.NewGuid();
        await UserAsync(other);
        await UserAsync(other);
        using (_fixture.Tenant(other))
        {
            // A tenant with no subscription has no edition, so it has no caps and can add a user
            // beyond its two.
            Assert.False((await quota.GetSnapshotAsync(null)).HasEdition);
            await quota.EnsureCanAddUserAsync();
        }
    }
}
