/*
 * Keeps runtime overrides for document numbering as one JSON array in a single setting. The
 * definition provider registers that setting, and NumberingRulesStore reads it leniently and
 * writes back a validated, de-duplicated snapshot. A business code with no enabled override yields
 * null from FindEffectiveAsync, which means the rule built into the code applies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Domain.Services;
using Volo.Abp.Settings;
using Volo.Abp.SettingManagement;

namespace RenraTia.Platform.Numbering;

/// <summary>
/// 自动编号规则运行期覆盖的 Setting 定义（租户/全局）。多行 JSON 以字符串形式存储。
/// </summary>
public class NumberingSettingDefinitionProvider : SettingDefinitionProvider
{
    /// <inheritdoc />
    public override void Define(ISettingDefinitionContext context)
    {
        // Has no default value and is hidden from clients; inheritance lets a lookup fall back to
        // a higher-level value such as the global one SaveAsync writes.
        context.Add(new SettingDefinition(
            NumberingSettingNames.RulesJson,
            null,
            isVisibleToClients: false,
            isInherited: true,
            isEncrypted: false));
    }
}

/// <summary>
/// 自动编号规则读写服务：在编码固化规则之上读取运行期覆盖（前缀/长度/周期/启停）。
/// </summary>
public class NumberingRulesStore : DomainService
{
    private readonly ISettingProvider _settingProvider;
    private readonly ISettingManager _settingManager;

    /// <summary>构造。</summary>
    public NumberingRulesStore(ISettingProvider settingProvider, ISettingManager settingManager)
    {
        _settingProvider = settingProvider;
        _settingManager = settingManager;
    }

    /// <summary>读取当前有效的覆盖规则（未覆盖的业务不出现）。</summary>
    public async Task<List<NumberingRule>> GetOverridesAsync()
    {
        var json = await _settingProvider.GetOrNullAsync(NumberingSettingNames.RulesJson);
        // A missing or blank setting, which is also what an empty save writes, means there are no
        // overrides.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<NumberingRule>();
        }

        try
        {
            // A JSON null literal deserializes to null and is also mapped to an empty list.
            return JsonSerializer.Deserialize<List<NumberingRule>>(json) ?? new List<NumberingRule>();
        }
        catch (JsonException)
        {
            // 历史脏数据：不合法 JSON 不应让整次读取挂掉。
            return new List<NumberingRule>();
        }
    }

    /// <summary>取某业务当前生效的覆盖规则；未覆盖或被停用返回 null（走编码固化规则）。</summary>
    public async Task<NumberingRule?> FindEffectiveAsync(string bizCode)
    {
        var all = await GetOverridesAsync();
        // BizCode matching is exact and case-sensitive, and only the first entry counts, so a
        // disabled entry returns null rather than letting a later duplicate apply.
        var rule = all.FirstOrDefault(x => x.BizCode == bizCode);
        return rule is { IsEnabled: true } ? rule : null;
    }

    /// <summary>
    /// 保存覆盖规则列表（全量快照，覆盖式）。传空列表表示全部回到编码固化规则。
    /// 保存前校验业务编码、前缀与序号位数，同一业务只保留第一条。
    /// </summary>
    public async Task SaveAsync(IEnumerable<NumberingRule> rules)
    {
        var normalized = new List<NumberingRule>();
        foreach (var rule in rules)
        {
            // Null rules and blank codes are dropped silently. Any other invalid rule throws and
            // aborts the whole save before anything is written.
            if (rule == null || string.IsNullOrWhiteSpace(rule.BizCode))
            {
                continue;
            }

            if (NumberingRuleCatalog.Find(rule.BizCode) == null)
            {
                throw new BusinessException("RenraTia:NumberingRuleUnknownBizCode")
                    .WithData("bizCode", rule.BizCode);
            }

            if (!NumberingRuleCatalog.IsValidPrefix(rule.Prefix))
            {
                throw new BusinessException("RenraTia:NumberingRuleInvalidPrefix")
                    .WithData("bizCode", rule.BizCode);
            }

            if (!NumberingRuleCatalog.IsValidSequenceLength(rule.SequenceLength))
            {
                throw new BusinessException("RenraTia:NumberingRuleInvalidLength")
                    .WithData("bizCode", rule.BizCode);
            }

            // Duplicates are skipped only after validation, so a later duplicate with a bad prefix
            // still fails the save.
            if (normalized.Any(x => x.BizCode == rule.BizCode))
            {
                continue;
            }

            // Copies into a fresh rule, so the stored prefix is trimmed and upper-cased ('  bx '
            // becomes 'BX') and a blank remark is stored as absent.
            normalized.Add(new NumberingRule
            {
                BizCode = rule.BizCode,
                Prefix = rule.Prefix.Trim().ToUpperInvariant(),
                SequenceLength = rule.SequenceLength,
                Period = rule.Period,
                IsEnabled = rule.IsEnabled,
                Remark = string.IsNullOrWhiteSpace(rule.Remark) ? null : rule.Remark.Trim()
            });
        }

        // 空列表写空字符串，让调用方回退到编码固化（"重置为默认"的语义）。
        var value = normalized.Count == 0
            ? string.Empty
            : JsonSerializer.Serialize(normalized, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                WriteIndented = false
            });
        // Always writes the global value, replacing the whole previous array.
        await _settingManager.SetGlobalAsync(NumberingSettingNames.RulesJson, value);
    }
}
