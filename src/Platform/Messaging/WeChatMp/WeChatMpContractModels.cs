/*
 * Plain data holders. WeChatMpTemplateInfo describes one public-account template, and
 * WeChatMpSendResult carries a send's Success flag with ErrCode, ErrMsg and an optional MsgId.
 */
namespace RenraTia.Platform.Messaging.WeChatMp;

/// <summary>公众号模板信息。</summary>
public class WeChatMpTemplateInfo
{
    public string? TemplateId { get; set; }
    public string? Title { get; set; }
    public string? PrimaryIndustry { get; set; }
    public string? DeputyIndustry { get; set; }
    /// <summary>
    /// Unlike the other fields, this one is non-nullable and starts as null!, so whoever fills the
    /// object must assign it.
    /// </summary>
    public string Content { get; set; } = null!;
    public string? Example { get; set; }
}

/// <summary>一次模板消息下发的结果。</summary>
public class WeChatMpSendResult
{
    public bool Success { get; set; }
    public long ErrCode { get; set; }
    public string? ErrMsg { get; set; }
    public long? MsgId { get; set; }
}
