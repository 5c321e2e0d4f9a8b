/*
 * Holds a tenant-scoped job position. Its code and name are validated when it is created and on
 * every update, while department, sort order, remark and enabled flag are stored as given.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform;

public class Position : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? DepartmentId { get; private set; }
    public string Code { get; private set; }
    public string Name { get; private set; }
    public int Sort { get; private set; }
    public bool IsEnabled { get; private set; }
    public string Remark { get; private set; }
    public Guid? TenantId { get; private set; }

    /// <summary>
    /// Parameterless constructor kept for the persistence layer; it skips all validation.
    /// </summary>
    protected Position()
    {
    }

    public Position(
        Guid id,
        string code,
        string name,
        Guid? departmentId = null,
        int sort = 0,
        string remark = null,
        bool isEnabled = true) : base(id)
    {
        SetCode(code);
        SetName(name);
        DepartmentId = departmentId;
        Sort = sort;
        Remark = remark;
        IsEnabled = isEnabled;
    }

    public Position Update(string code, string name, Guid? departmentId, int sort, string remark, bool isEnabled)
    {
        // Code is validated first, so a bad code leaves the entity untouched, but a bad name
        // throws after Code has already been replaced.
        SetCode(code);
        SetName(name);
        DepartmentId = departmentId;
        Sort = sort;
        Remark = remark;
        IsEnabled = isEnabled;
        return this;
    }

    private void SetCode(string code)
    {
        Code = Check.NotNullOrWhiteSpace(code, nameof(code), maxLength: PositionConsts.CodeMaxLength);
    }

    private void SetName(string name)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), maxLength: PositionConsts.NameMaxLength);
    }
}
