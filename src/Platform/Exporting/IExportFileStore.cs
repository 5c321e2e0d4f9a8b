/*
 * Storage for export files, addressed by blob name: save a stream, open one, check that one
 * exists, and delete one. GetAsync returns Stream?, so callers must handle null.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RenraTia.Platform.Exporting
{
    /// <summary>
    /// 导出文件的持久化端口。
    /// </summary>
    public interface IExportFileStore
    {
        Task SaveAsync(string blobName, Stream content, CancellationToken cancellationToken = default);

        Task<Stream?> GetAsync(string blobName, CancellationToken cancellationToken = default);

        Task<bool> ExistsAsync(string blobName, CancellationToken cancellationToken = default);

        Task DeleteAsync(string blobName, CancellationToken cancellationToken = default);
    }
}
