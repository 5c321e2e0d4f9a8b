/*
 * Stand-in for Volo.Abp.Identity's organization units: the OrganizationUnit aggregate with its
 * dotted hierarchical Code ("00001", child "00001.00002") and OrganizationUnitManager, which gives
 * a new unit the next free code among its siblings. CreateAsync does not insert the unit: its
 * callers insert it themselves right after (DESIGN D13).
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Identity;

public class OrganizationUnit : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>Digits in one level of the code.</summary>
    public const int CodeUnitLength = 5;

    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid? ParentId { get; internal set; }
    public virtual string Code { get; internal set; }
    public virtual string DisplayName { get; set; }

    protected OrganizationUnit()
    {
    }

    public OrganizationUnit(Guid id, string displayName, Guid? parentId = null, Guid? tenantId = null) : base(id)
    {
        DisplayName = Check.NotNullOrWhiteSpace(displayName, nameof(displayName));
        ParentId = parentId;
        TenantId = tenantId;
    }

    /// <summary>The code of the given level number, e.g. 3 → "00003".</summary>
    public static string CreateCode(int number) => number.ToString(new string('0', CodeUnitLength));

    /// <summary>Joins a parent's code and a child's code; either may be blank.</summary>
    public static string AppendCode(string? parentCode, string childCode) =>
        string.IsNullOrEmpty(parentCode) ? childCode : parentCode + "." + childCode;

    /// <summary>The code that follows the given one at the same level: "00001.00004" → "00001.00005".</summary>
    public static string CalculateNextCode(string code)
    {
        var lastDot = code.LastIndexOf('.');
        var parentCode = lastDot < 0 ? null : code.Substring(0, lastDot);
        var last = int.Parse(lastDot < 0 ? code : code.Substring(lastDot + 1));
        return AppendCode(parentCode, CreateCode(last + 1));
    }
}

public class OrganizationUnitManager : DomainService
{
    protected IRepository<OrganizationUnit, Guid> OrganizationUnitRepository { get; }

    public OrganizationUnitManager(IRepository<OrganizationUnit, Guid> organizationUnitRepository)
    {
        OrganizationUnitRepository = organizationUnitRepository;
    }

    /// <summary>
    /// Checks the display name is free among the unit's siblings and gives the unit its code.
    /// The caller inserts the unit.
    /// </summary>
    public virtual async Task CreateAsync(OrganizationUnit organizationUnit)
    {
        var siblings = await OrganizationUnitRepository.GetListAsync(x => x.ParentId == organizationUnit.ParentId);
        if (siblings.Any(x => x.Id != organizationUnit.Id && x.DisplayName == organizationUnit.DisplayName))
        {
            throw new UserFriendlyException(
                    $"There is already an organization unit with name {organizationUnit.DisplayName}.",
                    "Volo.Abp.Identity:010003")
                .WithData("0", organizationUnit.DisplayName);
        }

        organizationUnit.Code = await GetNextChildCodeAsync(organizationUnit.ParentId, siblings);
    }

    public virtual async Task<string> GetNextChildCodeAsync(Guid? parentId)
    {
        var siblings = await OrganizationUnitRepository.GetListAsync(x => x.ParentId == parentId);
        return await GetNextChildCodeAsync(parentId, siblings);
    }

    protected virtual async Task<string> GetNextChildCodeAsync(Guid? parentId, System.Collections.Generic.List<OrganizationUnit> siblings)
    {
        var lastSibling = siblings
            .Where(x => !string.IsNullOrEmpty(x.Code))
            .OrderBy(x => x.Code, StringComparer.Ordinal)
            .LastOrDefault();
        if (lastSibling != null)
        {
            return OrganizationUnit.CalculateNextCode(lastSibling.Code);
        }

        var parentCode = parentId.HasValue
            ? (await OrganizationUnitRepository.GetAsync(parentId.Value)).Code
            : null;
        return OrganizationUnit.AppendCode(parentCode, OrganizationUnit.CreateCode(1));
    }
}
