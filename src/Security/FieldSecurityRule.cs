/*
 * Stores whether a role may view and edit one field of one entity, with an enable switch and a
 * remark. Every setter is private, so all changes go through Set, which the constructor also uses.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Security;

/// <summary>字段权限规则。</summary>
public class FieldSecurityRule : FullAuditedAggregateRoot<Guid>
{
    public string EntityName { get; private set; } = null!;
    public string FieldName { get; private set; } = null!;
    public string RoleName { get; private set; } = null!;
    public bool AllowView { get; private set; }
    public bool AllowEdit { get; private set; }
    public bool IsEnabled { get; private set; }
    public string? Remark { get; private set; }

    protected FieldSecurityRule()
    {
    }

    public FieldSecurityRule(Guid id, string entityName, string fieldName,
        string roleName, bool allowView, bool allowEdit,
        bool isEnabled = true, string? remark = null) : base(id)
    {
        Set(entityName, fieldName, roleName, allowView, allowEdit, isEnabled, remark);
    }

    public void Set(string entityName, string fieldName, string roleName,
        bool allowView, bool allowEdit, bool isEnabled, string? remark)
    {
        // Lengths are checked before Trim, so surrounding spaces count toward the 64- or
        // 256-character limit. Null, empty or whitespace throws, while a whitespace-only remark is
        // stored as null.
        EntityName = Check.NotNullOrWhiteSpace(entityName, nameof(entityName), maxLength: 64).Trim();
        FieldName = Check.NotNullOrWhiteSpace(fieldName, nameof(fieldName), maxLength: 64).Trim();
        RoleName = Check.NotNullOrWhiteSpace(roleName, nameof(roleName), maxLength: 256).Trim();
        AllowView = allowView;
        AllowEdit = allowEdit;
        IsEnabled = isEnabled;
        Remark = string.IsNullOrWhiteSpace(remark) ? null : remark.Trim();
    }
}
