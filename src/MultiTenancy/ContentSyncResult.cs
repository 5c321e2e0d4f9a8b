/*
 * Reports one content transfer to a downstream database: the outcome, where and why it failed, how
 * long it took, the version sent and how many textbooks were synced.
 */
namespace RenraTia.MultiTenancy;

/// <summary>
/// 主站向下游传输内容的一次结果：是否成功、失败所在步骤与信息、耗时、内容版本以及已同步的教材数。
/// </summary>
public class ContentSyncResult
{
    /// <summary>
    /// 传输是否成功。
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 失败时所在的传输步骤；成功时保持 null。
    /// </summary>
    public string? ErrorStep { get; set; }

    /// <summary>
    /// This is the failure text that goes with ErrorStep; it is null unless set.
    /// </summary>
    public string? ErrorMessage { get; set; }

    public long DurationMs { get; set; }

    /// <summary>
    /// 传输所对应的内容版本。
    /// </summary>
    public string? ContentVersion { get; set; }

    /// <summary>
    /// 已同步的教材数。
    /// </summary>
    public int SyncedTextbookCount { get; set; }
}
