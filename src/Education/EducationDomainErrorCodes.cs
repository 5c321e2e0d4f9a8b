/*
 * Business error codes of the education area that the entities name through constants; the
 * area's other codes are written as literals in the same "RenraTia:Education:" form.
 */
namespace RenraTia.Education;

public static class EducationDomainErrorCodes
{
    public const string EnrollmentAlreadyExited = "RenraTia:Education:EnrollmentAlreadyExited";

    public const string EnrollmentNotSuspended = "RenraTia:Education:EnrollmentNotSuspended";

    public const string AdjustOnlyForSessionBilling = "RenraTia:Education:AdjustOnlyForSessionBilling";

    public const string AdjustOnlyForStoredValue = "RenraTia:Education:AdjustOnlyForStoredValue";

    public const string ClassNotPreparing = "RenraTia:Education:ClassNotPreparing";

    public const string ClassNotOpened = "RenraTia:Education:ClassNotOpened";
}
