/*
 * Keeps a user's named, tenant-scoped filter set for one page as a query string. The constructor
 * sends name and query through the same setters used for later edits, so the same rules apply to
 * both.
 */
using System;
using System.Linq;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.SavedViews;

public class SavedView : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid UserId { get; private set; }

    /// <summary>
    /// 页面标识，保存到库而非浏览器侧，是为了换浏览器、
    /// 清缓存后视图不丢。
    /// </summary>
    public string PageKey { get; private set; }

    public string Name { get; private set; }

    /// <summary>原始查询串，不含前导 '?'，PageIndex 已被剥离（回放总是回第一页）。</summary>
    public string QueryString { get; private set; } = string.Empty;

    public bool IsDefault { get; private set; }

    protected SavedView()
    {
    }

    public SavedView(
        Guid id,
        Guid userId,
        string pageKey,
        string name,
        string queryString,
        bool isDefault = false,
        Guid? tenantId = null) : base(id)
    {
        UserId = userId;
        TenantId = tenantId;
        PageKey = Check.NotNullOrWhiteSpace(pageKey, nameof(pageKey), maxLength: SavedViewConsts.PageKeyMaxLength);
        SetName(name);
        SetQueryString(queryString);
        IsDefault = isDefault;
    }

    public void SetName(string name)
    {
        // The 50-character limit is checked before trimming, so padded input can be rejected even
        // when its trimmed form would fit.
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), maxLength: SavedViewConsts.NameMaxLength).Trim();
    }

    /// <summary>剥掉 PageIndex：翻页是查询过程的一部分，不应该被固化成"视图"。</summary>
    public void SetQueryString(string queryString)
    {
        // For example ?a=1&PageIndex=3&&b=2 becomes a=1&b=2: the leading ? goes, the empty segment
        // from the doubled ampersand drops, and the page index is removed in any letter case.
        var trimmed = (queryString ?? string.Empty).Trim().TrimStart('?');
        var kept = string.Join(
            '&',
            trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Where(x =>
                    !x.StartsWith("PageIndex=", StringComparison.OrdinalIgnoreCase) &&
                    !x.StartsWith("pageIndex=", StringComparison.OrdinalIgnoreCase)));

        // Throws if the kept string is longer than 2000 characters; null input has already become
        // empty.
        QueryString = Check.Length(kept, nameof(queryString), SavedViewConsts.QueryStringMaxLength);
    }

    public void SetDefault(bool isDefault)
    {
        // Changes only this view's flag; other views for the same page are not touched here.
        IsDefault = isDefault;
    }
}
