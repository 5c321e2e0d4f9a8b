/*
 * Loads and saves the leave approval chain as one JSON setting value and turns it into the steps
 * an approval run should create. Reads go through the setting provider, and writes go through the
 * setting manager at global level. Both paths pass through Normalize, so stored and returned
 * chains share one shape. GetEffectiveStepsAsync is the path consumers use. Any missing, invalid,
 * disabled or empty configuration collapses to one default step with no role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using RenraTia.Education.Approval;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Domain.Services;
using Volo.Abp.Settings;
using Volo.Abp.SettingManagement;

namespace RenraTia.Education;

/// <summary>
/// 请假审批链配置存取（单键 JSON）。
/// 底层用 Volo.Abp.SettingManagement 的 ISettingManager(Global) 写入，读取走 ISettingProvider。
/// </summary>
public class LeaveApprovalChainStore : DomainService
{
    private readonly ISettingProvider _settingProvider;
    private readonly ISettingManager _settingManager;

    public LeaveApprovalChainStore(
        ISettingProvider settingProvider,
        ISettingManager settingManager)
    {
        _settingProvider = settingProvider;
        _settingManager = settingManager;
    }

    public async Task<LeaveApprovalChain?> GetAsync()
    {
        var json = await _settingProvider.GetOrNullAsync("RenraTia.LeaveApproval.ChainJson");
        // An unset or blank value yields null, which callers treat the same as a disabled chain.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var chain = JsonSerializer.Deserialize<LeaveApprovalChain>(json);
            return chain is null ? null : Normalize(chain);
        }
        catch (JsonException)
        {
            this.Logger.LogWarning("请假审批链配置 JSON 非法，已回退为单级审批。");
            return null;
        }
    }

    public async Task<List<LeaveApprovalStepConfig>> GetEffectiveStepsAsync()
    {
        var chain = await this.GetAsync();
        if (chain is null || !chain.IsEnabled)
        {
            return SingleDefaultStep();
        }
        // Steps cannot be null here, because Normalize always builds a list.
        var steps = chain.Steps!
            .Where(x => x.IsEnabled)
            .ToList();
        // If every configured step is disabled, the default single step is returned, so at least
        // one step always comes back.
        return steps.Count == 0 ? SingleDefaultStep() : steps;
    }

    public async Task SaveAsync(LeaveApprovalChain chain)
    {
        var normalized = Normalize(chain);
        // An enabled chain must keep at least one named step after normalization; a disabled chain
        // may be saved empty.
        if (normalized.IsEnabled && normalized.Steps.Count == 0)
        {
            throw new BusinessException("RenraTia:LeaveApprovalChainEmpty");
        }
        // The five-step cap counts disabled steps too.
        if (normalized.Steps.Count > 5)
        {
            throw new BusinessException("RenraTia:LeaveApprovalChainTooManySteps")
                .WithData("max", 5);
        }
        // Role names are compared case-insensitively and blank roles are ignored. So "Teacher" and
        // "teacher" collide, but two steps without a role do not.
        var duplicate = normalized.Steps
            .Where(x => !string.IsNullOrWhiteSpace(x.RoleName))
            .GroupBy(x => x.RoleName!, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicate != null)
        {
            throw new BusinessException("RenraTia:LeaveApprovalDuplicateRole")
                .WithData("roleName", duplicate.Key);
        }
        // Null properties are left out of the JSON, so a step without a role is stored without a
        // RoleName field.
        var json = JsonSerializer.Serialize(
            normalized,
            new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                WriteIndented = false,
            }
        );
        await _settingManager.SetGlobalAsync("RenraTia.LeaveApproval.ChainJson", json);
    }

    private static LeaveApprovalChain Normalize(LeaveApprovalChain chain)
    {
        var steps = new List<LeaveApprovalStepConfig>();
        foreach (var raw in chain.Steps ?? new List<LeaveApprovalStepConfig>())
        {
            // Null entries and steps with blank names are dropped without error. Names are trimmed
            // and cut to 32 characters, which matches the limit LeaveApprovalStep enforces.
            if (raw is null || string.IsNullOrWhiteSpace(raw.Name)) continue;
            var name = raw.Name.Trim();
            if (name.Length > 32) name = name[..32];

            var role = string.IsNullOrWhiteSpace(raw.RoleName) ? null : raw.RoleName.Trim();
            // Role names are not truncated; a trimmed role longer than 256 characters throws
            // instead.
            if (role is not null && role.Length > 256)
            {
                throw new BusinessException("RenraTia:LeaveApprovalRoleNameTooLong")
                    .WithData("max", 256);
            }

            steps.Add(new LeaveApprovalStepConfig
            {
                Name = name,
                RoleName = role,
                IsEnabled = raw.IsEnabled,
            });
        }

        return new LeaveApprovalChain
        {
            IsEnabled = chain.IsEnabled,
            Steps = steps,
        };
    }

    private static List<LeaveApprovalStepConfig> SingleDefaultStep()
    {
        return new List<LeaveApprovalStepConfig>
        {
            new LeaveApprovalStepConfig
            {
                Name = "审批",
                RoleName = null,
                IsEnabled = true,
            },
        };
    }
}
