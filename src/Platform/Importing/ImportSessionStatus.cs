/*
 * The states of an import session: pending until Complete or MarkFailed settles it.
 */
namespace RenraTia.Platform.Importing
{
    public enum ImportSessionStatus
    {
        Pending = 0,
        Completed = 1,
        CompletedWithErrors = 2,
        Failed = 3
    }
}
