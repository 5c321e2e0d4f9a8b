/*
 * Finds reusable stored content and records new file descriptors. A caller with a content hash
 * first asks FindReusableBlobNameAsync for an existing blob, then creates a descriptor pointing at
 * that blob or a new one. Before a blob is deleted, IsBlobReferencedAsync tells whether another
 * descriptor still points at it. All three methods use the same repository.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenraTia.AppFileDescriptors
{
    public class FileDescriptorManager : DomainService, IFileDescriptorManager
    {
        private readonly IRepository<AppFileDescriptor, Guid> _repository;

        public FileDescriptorManager(IRepository<AppFileDescriptor, Guid> repository)
        {
            _repository = repository;
        }

        public virtual async Task<string?> FindReusableBlobNameAsync(string contentHash, long size, string storageProvider, CancellationToken cancellationToken = default)
        {
            // A null or blank hash never matches, so content without a hash is never shared.
            if (contentHash.IsNullOrWhiteSpace())
            {
                return null;
            }

            var queryable = await _repository.GetQueryableAsync();
            // Hash, size and provider must all agree. The oldest matching descriptor's blob is
            // chosen, so repeated uploads of the same bytes settle on one blob.
            var descriptor = await AsyncExecuter.FirstOrDefaultAsync(
                queryable
                    .Where(x =>
                        x.ContentHash == contentHash &&
                        x.Size == size &&
                        x.BlobName != null &&
                        x.StorageProvider == storageProvider)
                    .OrderBy(x => x.CreationTime),
                cancellationToken);

            return descriptor?.BlobName;
        }

        public virtual async Task<bool> IsBlobReferencedAsync(string blobName, Guid excludeId, CancellationToken cancellationToken = default)
        {
            // Leaving out one id shows whether anything besides that descriptor uses the blob.
            // True means the blob is still shared.
            return await _repository.AnyAsync(x => x.BlobName == blobName && x.Id != excludeId, cancellationToken);
        }

        public virtual async Task<AppFileDescriptor> CreateAsync(
            Guid id,
            string name,
            string mimeType,
            string blobName,
            long size,
            string? contentHash,
            string storageProvider,
            CancellationToken cancellationToken = default)
        {
            Check.NotNullOrWhiteSpace(name, nameof(name));
            Check.NotNullOrWhiteSpace(blobName, nameof(blobName));

            var descriptor = new AppFileDescriptor(id, name, mimeType, blobName, size, contentHash, storageProvider);
            // autoSave writes the row at once, so a later reuse lookup in the same unit of work
            // can see it.
            return await _repository.InsertAsync(descriptor, autoSave: true, cancellationToken: cancellationToken);
        }
    }
}
