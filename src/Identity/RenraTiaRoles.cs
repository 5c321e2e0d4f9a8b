/*
 * The project's role names: the static public roles every tenant gets, each seeded with its
 * default permissions by RenraTiaRoleDataSeedContributor.
 */
namespace RenraTia.Identity;

public static class RenraTiaRoles
{
    public const string Instructor = "instructor";
    public const string Student = "student";
    public const string CampusAdmin = "campus-admin";

    /// <summary>Static public roles created in each tenant.</summary>
    public static readonly string[] TenantStaticRoles = { Instructor, Student, CampusAdmin };
}
