/*
 * Default subject and title for messages that have none of their own, plus length limits for
 * message logs and templates.
 */
namespace RenraTia.Platform.Messaging
{
    public static class MessageConsts
    {
        public const string DefaultEmailSubject = "RenraTia Notification";
        public const string DefaultInAppTitle = "系统消息";
    }

    public static class MessageLogConsts
    {
        public const int ReceiverMaxLength = 256;
        public const int SubjectMaxLength = 256;
        public const int ContentMaxLength = 8000;
        public const int ErrorMaxLength = 2000;
        /// <summary>
        /// Retry ceiling and batch size for processing message logs from the outbox.
        /// </summary>
        public const int MaxRetryCount = 5;
        public const int OutboxBatchSize = 20;
    }

    public static class MessageTemplateConsts
    {
        public const int CodeMaxLength = 128;
        public const int NameMaxLength = 128;
        public const int SubjectMaxLength = 256;
        public const int ContentMaxLength = 8000;
        public const int DescriptionMaxLength = 512;
        /// <summary>
        /// Secondary channels are kept in one text field of up to 128 characters.
        /// </summary>
        public const int SecondaryChannelsMaxLength = 128;
    }
}
