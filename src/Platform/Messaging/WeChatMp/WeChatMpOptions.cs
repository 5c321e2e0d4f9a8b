namespace RenraTia.Platform.Messaging.WeChatMp;

/// <summary>
/// 微信公众号(服务号)配置。AppId/AppSecret 在微信公众平台「基本配置」页获取。
/// </summary>
public class WeChatMpOptions
{
    /// <summary>
    /// 公众号 AppID。
    /// </summary>
    public string? AppId { get; set; }

    /// <summary>
    /// 公众号 AppSecret。
    /// </summary>
    public string? AppSecret { get; set; }

    /// <summary>
    /// 业务发送时使用的默认模板 ID(可被发送内容 JSON 中的 template_id 覆盖)。
    /// </summary>
    public string? DefaultTemplateId { get; set; }

    /// <summary>
    /// 用户点击模板消息后打开的默认 URL(业务未指定时使用)。
    /// </summary>
    public string? DefaultUrl { get; set; }
}
