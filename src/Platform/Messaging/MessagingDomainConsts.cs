/*
 * Channels a message can go out on and the states of one message log. Channel names are stored as
 * text in a template's secondary channel list and parsed back by name, so the names are fixed.
 */
namespace RenraTia.Platform.Messaging
{
    public enum MessageChannel
    {
        Email = 1,
        Sms = 2,
        InApp = 3,
        WeCom = 4,
        WeChatMp = 5
    }

    public enum MessageSendStatus
    {
        /// <summary>Waiting for its first delivery or for a scheduled retry.</summary>
        Pending = 1,
        Success = 2,
        /// <summary>Retries exhausted.</summary>
        Failed = 3,
        /// <summary>No sender for the channel, or the channel is not configured.</summary>
        Skipped = 4
    }
}
