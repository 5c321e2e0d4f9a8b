/*
 * A source of export rows identified by Key. ReadAsync streams each row as a dictionary of column
 * names to values, so the rows need not all be held in memory at once.
 */
using System.Collections.Generic;
using System.Threading;

namespace RenraTia.Platform.Exporting
{
    public interface IExportProvider
    {
        string Key { get; }

        ExportProviderDescriptor Descriptor { get; }

        IAsyncEnumerable<Dictionary<string, object>> ReadAsync(ExportRequest request, CancellationToken cancellationToken = default);
    }
}
