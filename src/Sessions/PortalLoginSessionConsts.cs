/*
 * The portals a login session belongs to and the normalisation of a portal name.
 */
using System;
using System.Linq;

namespace RenraTia.Sessions;

public static class PortalLoginSessionConsts
{
    public const string Admin = "Admin";
    public const string Instructor = "Instructor";
    public const string Student = "Student";

    private static readonly string[] Portals = { Admin, Instructor, Student };

    /// <summary>A known portal name in its own casing (trimmed, any case); blank or unknown → Admin.</summary>
    public static string NormalizePortal(string? portal)
    {
        var trimmed = portal?.Trim();
        return Portals.FirstOrDefault(x => string.Equals(x, trimmed, StringComparison.OrdinalIgnoreCase)) ?? Admin;
    }
}
