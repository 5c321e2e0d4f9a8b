/*
 * Stand-in for Volo.Abp.Identity's IdentityResult extension: CheckErrors turns a failed
 * IdentityResult into a user-friendly exception listing every error.
 */
using System.Linq;
using Volo.Abp;

namespace Microsoft.AspNetCore.Identity;

public static class AbpIdentityResultExtensions
{
    public static void CheckErrors(this IdentityResult identityResult)
    {
        if (identityResult.Succeeded)
        {
            return;
        }

        var errors = identityResult.Errors.ToList();
        var message = errors.Count == 0
            ? "The identity operation failed."
            : string.Join(" ", errors.Select(x => x.Description));
        var exception = new UserFriendlyException(message, "Volo.Abp.Identity:" + (errors.FirstOrDefault()?.Code ?? "Failed"));
        exception.WithData("Errors", string.Join("; ", errors.Select(x => x.Code + "=" + x.Description)));
        throw exception;
    }
}
