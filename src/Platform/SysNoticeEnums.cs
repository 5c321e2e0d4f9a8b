/*
 * Kinds of system notice and whom a notice is addressed to.
 */
namespace RenraTia.Platform
{
    public enum NoticeType
    {
        Notice = 1,
        /// <summary>Written by the in-app message channel.</summary>
        System = 2
    }

    public enum NoticeTargetType
    {
        All = 1,
        User = 2,
        Role = 3,
        OrganizationUnit = 4
    }
}
