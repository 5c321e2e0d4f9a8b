/*
 * The parts of a PostgreSQL (Npgsql-form) connection string that tenant database records take
 * their defaults from: host, port, user and password.
 */
using System;
using System.Data.Common;
using System.Globalization;

namespace RenraTia.MultiTenancy;

public class PostgresConnectionStringParts
{
    public const int DefaultPort = 5432;

    public string Host { get; private set; } = string.Empty;

    public int Port { get; private set; } = DefaultPort;

    public string UserName { get; private set; } = string.Empty;

    public string? Password { get; private set; }

    /// <summary>Parses "Host=…;Port=…;User ID=…;Password=…" (keywords ignore case, synonyms accepted); throws on a blank or malformed string.</summary>
    public static PostgresConnectionStringParts Parse(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new ArgumentException("The connection string is empty.", nameof(connectionString));
        }

        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        var port = Get(builder, "Port");
        return new PostgresConnectionStringParts
        {
            Host = Get(builder, "Host", "Server") ?? string.Empty,
            Port = port == null ? DefaultPort : int.Parse(port, CultureInfo.InvariantCulture),
            UserName = Get(builder, "User ID", "Username", "User Name", "UserId", "User") ?? string.Empty,
            Password = Get(builder, "Password", "Pwd")
        };
    }

    private static string? Get(DbConnectionStringBuilder builder, params string[] keywords)
    {
        foreach (var keyword in keywords)
        {
            if (builder.TryGetValue(keyword, out var value) && value != null)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        return null;
    }
}
