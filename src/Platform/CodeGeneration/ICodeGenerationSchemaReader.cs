/*
 * Reads database table structure: all tables, or one table by name, with null when none matches.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenraTia.Platform.CodeGeneration
{
    /// <summary>
    /// 读取数据库表结构。
    /// </summary>
    public interface ICodeGenerationSchemaReader
    {
        Task<List<DbTableInfo>> GetTablesAsync();

        Task<DbTableInfo?> GetTableAsync(string tableName);
    }
}
