/*
 * Holds the database table prefix, the schema name and the default administrator login values.
 */
namespace RenraTia;

public static class RenraTiaConsts
{
    public const string DbTablePrefix = "App";

    public const string DbSchema = null;

    public const string AdminEmailDefaultValue = "admin@abp.io";

    public const string AdminPasswordDefaultValue = "1q2w3E*";
}
