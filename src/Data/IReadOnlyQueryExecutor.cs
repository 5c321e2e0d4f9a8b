/*
 * Runs SQL text with an optional parameter object and reads the result as a list of rows, a single
 * row or a scalar value.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenraTia.Data;

public interface IReadOnlyQueryExecutor
{
    Task<List<T>> QueryAsync<T>(string sql, object? param = null, CancellationToken cancellationToken = default)
        where T : class;

    Task<T?> QueryFirstOrDefaultAsync<T>(string sql, object? param = null, CancellationToken cancellationToken = default)
        where T : class;

    Task<T?> ExecuteScalarAsync<T>(string sql, object? param = null, CancellationToken cancellationToken = default);
}
