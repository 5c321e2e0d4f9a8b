/*
 * Registers the module's settings with ABP: login captcha, tenant code generation, password and
 * export rules, invoice OCR, lesson consumption, security and UI preferences. Each entry declares
 * only a name, a default and a localized display name. ABP stores every value as text, so numeric
 * and boolean defaults such as "7" or "true" must be parsed by whoever reads them. Every entry
 * sets isInherited, so a level with no stored value falls back to the next provider level and
 * finally to the default here. Only the two OCR entries marked visible are sent to clients with
 * the application configuration.
 */
using Volo.Abp.Localization;
using Volo.Abp.Settings;
using RenraTia.Localization;

namespace RenraTia.Settings;

public class RenraTiaSettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {
        // The default is the text "1", not a number. Changing it here changes behaviour for every
        // tenant and user that has no stored value.
        context.Add(new SettingDefinition(
            name: "RenraTia.Login.CaptchaMode",
            defaultValue: "1",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:LoginCaptchaMode"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // This entry and the prefix and region entries below form the tenant code configuration.
        // Each one is inherited separately, so a tenant can override one and keep the others.
        context.Add(new SettingDefinition(
            name: "RenraTia.Tenant.Code.AutoGenerate",
            defaultValue: "true",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:TenantCodeAutoGenerate"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // The prefix defaults to "LN". A tenant-level value replaces it only for that tenant.
        context.Add(new SettingDefinition(
            name: "RenraTia.Tenant.Code.Prefix",
            defaultValue: "LN",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:TenantCodePrefix"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // Nothing here restricts the format of this value. Any string a host or tenant saves is
        // returned exactly as stored.
        context.Add(new SettingDefinition(
            name: "RenraTia.Tenant.Code.Region",
            defaultValue: "49",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:TenantCodeRegion"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // Stays "false", and so off, unless a host or tenant stores "true".
        context.Add(new SettingDefinition(
            name: "RenraTia.Password.ForceChangeOnFirstLogin",
            defaultValue: "false",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:PasswordForceChangeOnFirstLogin"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // Retention is a day count kept as the text "7". No range is enforced here, so a zero or
        // negative value can be stored and reaches the reader.
        context.Add(new SettingDefinition(
            name: "RenraTia.Export.File.RetentionDays",
            defaultValue: "7",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:ExportFileRetentionDays"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // One of only two client-visible entries, so its value reaches browsers. The description
        // key gives the UI its help text for choosing an engine.
        context.Add(new SettingDefinition(
            name: "RenraTia.Invoice.Ocr.Engine",
            defaultValue: "pdf-text",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:InvoiceOcrEngine"),
            description: LocalizableString.Create<RenraTiaResource>("Settings:InvoiceOcrEngineDesc"),
            isVisibleToClients: true,
            isEncrypted: false,
            isInherited: true));

        // Also client-visible, so the front end receives this megabyte limit, the text "10",
        // together with the engine choice.
        context.Add(new SettingDefinition(
            name: "RenraTia.Invoice.Ocr.MaxFileSizeMb",
            defaultValue: "10",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:InvoiceOcrMaxFileSizeMb"),
            description: null,
            isVisibleToClients: true,
            isEncrypted: false,
            isInherited: true));

        // Hidden from clients. The description key supplies admin help text for the gateway
        // address.
        context.Add(new SettingDefinition(
            name: "RenraTia.Invoice.Ocr.Gateway.Url",
            defaultValue: "",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:InvoiceOcrGatewayUrl"),
            description: LocalizableString.Create<RenraTiaResource>("Settings:InvoiceOcrGatewayUrlDesc"),
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // Hidden from clients, like the URL and timeout entries around it, and stored encrypted.
        context.Add(new SettingDefinition(
            name: "RenraTia.Invoice.Ocr.Gateway.ApiKey",
            defaultValue: "",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:InvoiceOcrGatewayApiKey"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: true,
            isInherited: true));

        // Seconds kept as the text "20". No minimum is enforced here, so a stored zero or negative
        // value reaches the reader unchanged.
        context.Add(new SettingDefinition(
            name: "RenraTia.Invoice.Ocr.Gateway.TimeoutSeconds",
            defaultValue: "20",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:InvoiceOcrGatewayTimeoutSeconds"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // The deduction unit defaults to the keyword "ByLesson". The minutes entry below only
        // matters in the ByMinute mode named in its comment.
        context.Add(new SettingDefinition(
            name: "RenraTia.Education.Consumption.DeductUnit",
            defaultValue: "ByLesson",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:ConsumptionDeductUnit"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // Worked ratio: with ByMinute and the default 45, 90 minutes equal 2 lesson units and 45
        // minutes equal 1.
        context.Add(new SettingDefinition(
            name: "RenraTia.Education.Consumption.UnitMinutes",
            defaultValue: "45", // ByMinute 时 1 课时折算分钟数
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:ConsumptionUnitMinutes"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // Timing defaults to "OnSubmit". Nothing here checks the stored text against the allowed
        // keywords, so a misspelled override is accepted.
        context.Add(new SettingDefinition(
            name: "RenraTia.Education.Consumption.DeductTiming",
            defaultValue: "OnSubmit",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:ConsumptionDeductTiming"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // The absence, leave and makeup policies each default to "NoDeduct" independently.
        // Overriding one leaves the other two at their own values.
        context.Add(new SettingDefinition(
            name: "RenraTia.Education.Consumption.AbsencePolicy",
            defaultValue: "NoDeduct",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:ConsumptionAbsencePolicy"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        context.Add(new SettingDefinition(
            name: "RenraTia.Education.Consumption.LeavePolicy",
            defaultValue: "NoDeduct",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:ConsumptionLeavePolicy"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        context.Add(new SettingDefinition(
            name: "RenraTia.Education.Consumption.MakeupPolicy",
            defaultValue: "NoDeduct",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:ConsumptionMakeupPolicy"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // The expiry policy defaults to "Freeze", unlike the "NoDeduct" used by the attendance
        // policies above.
        context.Add(new SettingDefinition(
            name: "RenraTia.Education.Consumption.ExpiryPolicy",
            defaultValue: "Freeze",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:ConsumptionExpiryPolicy"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // The balance threshold is the text "3" and must be parsed by the reader. No range is set
        // here.
        context.Add(new SettingDefinition(
            name: "RenraTia.Education.Consumption.BalanceAlertThreshold",
            defaultValue: "3",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:ConsumptionBalanceAlertThreshold"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // Manual adjustments need approval unless a host or tenant stores "false".
        context.Add(new SettingDefinition(
            name: "RenraTia.Education.Consumption.ManualAdjustRequiresApproval",
            defaultValue: "true",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:ConsumptionManualAdjustRequiresApproval"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // Masking is on by default. Because the entry is not client-visible, browsers cannot read
        // this flag from the application configuration.
        context.Add(new SettingDefinition(
            name: "RenraTia.Security.DataMasking.Enabled",
            defaultValue: "true",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:DataMaskingEnabled"),
            description: LocalizableString.Create<RenraTiaResource>("Settings:DataMaskingEnabledDesc"),
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // The policy default is the text "0". Its description key supplies admin help text, and
        // the value is not exposed to clients.
        context.Add(new SettingDefinition(
            name: "RenraTia.Security.TwoFactor.Policy",
            defaultValue: "0",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:TwoFactorPolicy"),
            description: LocalizableString.Create<RenraTiaResource>("Settings:TwoFactorPolicyDesc"),
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // Authenticator apps show the issuer beside each account. Changing it affects labels only
        // for enrolments made afterwards.
        context.Add(new SettingDefinition(
            name: "RenraTia.Security.TwoFactor.Issuer",
            defaultValue: "RenraTia", // TOTP 发行方
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:TwoFactorIssuer"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        // UI preferences start here. Each default is a keyword ("auto", "blue", "soft", "md",
        // "comfortable"), and none is client-visible. Inheritance lets a user value override the
        // tenant's, and the tenant's override the global one.
        context.Add(new SettingDefinition(
            name: "RenraTia.UI.ThemeMode",
            defaultValue: "auto",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:UiThemeMode"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        context.Add(new SettingDefinition(
            name: "RenraTia.UI.Accent",
            defaultValue: "blue",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:UiAccent"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        context.Add(new SettingDefinition(
            name: "RenraTia.UI.Radius",
            defaultValue: "soft",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:UiRadius"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        context.Add(new SettingDefinition(
            name: "RenraTia.UI.FontScale",
            defaultValue: "md",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:UiFontScale"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));

        context.Add(new SettingDefinition(
            name: "RenraTia.UI.Density",
            defaultValue: "comfortable",
            displayName: LocalizableString.Create<RenraTiaResource>("Settings:UiDensity"),
            description: null,
            isVisibleToClients: false,
            isEncrypted: false,
            isInherited: true));
    }
}
