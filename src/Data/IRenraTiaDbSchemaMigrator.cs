/*
 * Single entry point for migrating the database schema.
 */
using System.Threading.Tasks;

namespace RenraTia.Data;

public interface IRenraTiaDbSchemaMigrator
{
    Task MigrateAsync();
}
