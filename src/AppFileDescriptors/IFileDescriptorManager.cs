/*
 * Declares the file descriptor domain service, which FileDescriptorManager implements. It finds a
 * reusable blob by hash, size and provider, checks whether another descriptor uses a blob, and
 * inserts a new descriptor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenraTia.AppFileDescriptors
{
    public interface IFileDescriptorManager
    {
        Task<string?> FindReusableBlobNameAsync(string contentHash, long size, string storageProvider, CancellationToken cancellationToken = default);

        Task<bool> IsBlobReferencedAsync(string blobName, Guid excludeId, CancellationToken cancellationToken = default);

        Task<AppFileDescriptor> CreateAsync(
            Guid id,
            string name,
            string mimeType,
            string blobName,
            long size,
            string? contentHash,
            string storageProvider,
            CancellationToken cancellationToken = default);
    }
}
