/*
 * Field limits for billing statements, and the statuses a statement can have: generated, sent or
 * failed.
 */
namespace RenraTia.Platform.Saas
{
    public static class BillingStatementConsts
    {
        public const int PeriodMonthLength = 7; // "yyyy-MM"
        public const int OrderNosMaxLength = 4000;
        public const int ReceiverMaxLength = 128;
        public const int RemarkMaxLength = 512;
    }

    public enum BillingStatementStatus
    {
        Generated = 1,
        Sent = 2,
        Failed = 3
    }
}
