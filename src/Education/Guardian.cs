/*
 * Holds one guardian of one student and links a parent account through a single-use six-digit
 * code. RegenerateBindCode must run before Bind. Bind consumes the code by clearing it at the
 * moment it sets UserId. Unbind clears both, after which a new code can be generated. Update
 * rewrites every editable field at once, using the same trimming and length rules as the
 * constructor.
 */
using System;
using System.Security.Cryptography;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>监护人（租户级）。</summary>
public class Guardian : FullAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid StudentId { get; private set; }
    public string Name { get; private set; }
    public string Phone { get; private set; }
    public string? Relation { get; private set; }
    public bool IsPrimary { get; private set; }

    /// <summary>绑定的家长账号（FML：UserId）。</summary>
    public Guid? UserId { get; private set; }

    /// <summary>绑定码（待绑定未消耗时非 null）。</summary>
    public string? BindCode { get; private set; }
    public string? Remark { get; private set; }

    private Guardian() { }

    public Guardian(
        Guid id,
        Guid? tenantId,
        Guid studentId,
        string name,
        string phone,
        string? relation,
        bool isPrimary,
        string? remark)
        : base(id)
    {
        TenantId = tenantId;
        StudentId = studentId;
        // Name and phone must be non-blank and are limited to 64 and 20 characters; over-length
        // input throws rather than being cut.
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), 64);
        Phone = Check.NotNullOrWhiteSpace(phone, nameof(phone), 20);
        // A blank relation or remark is stored as null rather than an empty string; a non-blank
        // value is trimmed.
        Relation = relation.IsNullOrWhiteSpace() ? null : relation!.Trim();
        IsPrimary = isPrimary;
        Remark = remark.IsNullOrWhiteSpace() ? null : remark!.Trim();
    }

    public void Update(
        string name,
        string phone,
        string? relation,
        bool isPrimary,
        string? remark)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), 64);
        Phone = Check.NotNullOrWhiteSpace(phone, nameof(phone), 20);
        Relation = relation.IsNullOrWhiteSpace() ? null : relation!.Trim();
        IsPrimary = isPrimary;
        Remark = remark.IsNullOrWhiteSpace() ? null : remark!.Trim();
    }

    public void SetPrimary(bool isPrimary)
    {
        IsPrimary = isPrimary;
    }

    /// <summary>生成 6 位绑定码（覆盖上一次未消耗的）。已绑定时抛业务异常。</summary>
    public void RegenerateBindCode()
    {
        if (UserId.HasValue)
        {
            throw new BusinessException("RenraTia:Portal:AlreadyBound");
        }

        // GetInt32 excludes its upper bound, so codes run from 100000 to 999999 and always have
        // six digits. A new code replaces any unconsumed one.
        BindCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
    }

    /// <summary>FML 使用绑定码绑定；成功后销毁 BindCode（一码一用）。</summary>
    public void Bind(Guid userId, string bindCode)
    {
        Check.NotNullOrWhiteSpace(bindCode, nameof(bindCode));
        // The stored code must exist and equal the trimmed input exactly. Surrounding spaces from
        // the caller are tolerated, but a consumed or never-generated code always fails.
        if (BindCode is null || BindCode != bindCode.Trim())
        {
            throw new BusinessException("RenraTia:Portal:BindCodeInvalid");
        }

        UserId = userId;
        BindCode = null;
    }

    /// <summary>解绑（FML 侧动作）。</summary>
    public void Unbind()
    {
        UserId = null;
        BindCode = null;
    }
}
