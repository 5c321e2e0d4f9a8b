/*
 * Limits and fixed values for platform AI call records: field lengths, a 90-day retention, purpose
 * codes for test and review-draft calls, and the setting name that holds the AI options as one
 * JSON value.
 */
namespace RenraTia.Platform.Ai
{
    /// <summary>
    /// 平台级 AI 集成常量。
    /// </summary>
    public static class AiInvocationConsts
    {
        public const int ProviderMaxLength = 32;
        public const int ModelMaxLength = 128;
        public const int PurposeMaxLength = 64;
        public const int UserNameMaxLength = 256;
        public const int TextMaxLength = 2000;
        public const int ErrorMaxLength = 1000;

        /// <summary>调用记录保留天数</summary>
        public const int RetentionDays = 90;

        /// <summary>用途：连通性测试</summary>
        public const string PurposeTest = "test";

        /// <summary>用途：AI 审核草稿</summary>
        public const string PurposeReviewDraft = "review_draft";
    }

    /// <summary>
    /// 平台 AI 的设置名。
    /// </summary>
    public static class AiSettingNames
    {
        public const string OptionsJson = "RenraTia.Ai.OptionsJson";
    }
}
