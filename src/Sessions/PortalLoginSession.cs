/*
 * Records one portal login attempt per tenant, successful or failed, and tracks it until logout.
 * The constructor truncates free-text fields to fixed lengths and normalizes the portal name.
 * RecordActivity then only moves the last-activity time forward, and Close ends the session once
 * and fixes its duration. Both methods do nothing after Close.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Sessions;

/// <summary>
/// 登录会话。
/// </summary>
public class PortalLoginSession : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid? UserId { get; protected set; }
    public string? UserName { get; protected set; }
    public string Portal { get; protected set; } = null!;
    public string Result { get; protected set; } = null!;
    public DateTime LoginTime { get; protected set; }
    public DateTime? LogoutTime { get; protected set; }
    public DateTime? LastActivityTime { get; protected set; }
    public int? DurationSeconds { get; protected set; }
    public string? CloseReason { get; protected set; }
    public string? ClientIpAddress { get; protected set; }
    public string? BrowserInfo { get; protected set; }
    public string? FailReason { get; protected set; }

    protected PortalLoginSession() { }

    public PortalLoginSession(
        Guid id,
        string portal,
        string result,
        DateTime loginTime,
        Guid? tenantId = null,
        Guid? userId = null,
        string? userName = null,
        string? clientIpAddress = null,
        string? browserInfo = null,
        string? failReason = null)
        : base(id)
    {
        TenantId = tenantId;
        UserId = userId;
        UserName = Truncate(userName, 256);
        Portal = PortalLoginSessionConsts.NormalizePortal(portal);
        // Truncate returns null only for null input, so "Success" is used only when no result is
        // given. Otherwise the first 16 characters are kept.
        Result = Truncate(result, 16) ?? "Success";
        LoginTime = loginTime;
        ClientIpAddress = Truncate(clientIpAddress, 64);
        BrowserInfo = Truncate(browserInfo, 512);
        FailReason = Truncate(failReason, 256);
    }

    /// <summary>记录最近活动时间；已下线或更早时间不覆盖。</summary>
    public bool RecordActivity(DateTime activityTime)
    {
        if (LogoutTime.HasValue)
        {
            return false;
        }

        // Times before login are clamped to LoginTime, and only a strictly later time is stored.
        // Example: with login at 10:00, activity at 09:58 stores 10:00 and returns true. A second
        // call at 10:00 then returns false, so callers can skip saving.
        var clampedTime = activityTime < LoginTime ? LoginTime : activityTime;
        if (LastActivityTime.HasValue && clampedTime <= LastActivityTime.Value)
        {
            return false;
        }

        LastActivityTime = clampedTime;
        return true;
    }

    public void Close(DateTime logoutTime, string reason = "Logout")
    {
        if (LogoutTime.HasValue)
        {
            return;
        }

        LogoutTime = logoutTime;
        // Duration is stored in whole seconds: 90.4 s stores 90, and a logout time before login
        // stores 0. Math.Round rounds halves to even, so 90.5 stores 90.
        var duration = (logoutTime - LoginTime).TotalSeconds;
        DurationSeconds = duration < 0 ? 0 : (int)Math.Round(duration);
        CloseReason = Truncate(reason, 16)
            ?? "Logout";
    }

    private static string? Truncate(string? value, int maxLength)
        => value is not null && value.Length > maxLength
            ? value[..maxLength]
            : value;
}
