/*
 * Setting key under which the WeChatMp options are stored as one JSON value.
 */
namespace RenraTia.Platform.Messaging.WeChatMp
{
    public static class WeChatMpSettingNames
    {
        public const string OptionsJson = "RenraTia.WeChatMp.OptionsJson";
    }
}
