/*
 * Stores one uploaded file for a tenant: its name, MIME type, the blob holding its bytes, size,
 * content hash and storage provider. Several descriptors can point at the same BlobName when
 * identical content is reused.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.AppFileDescriptors
{
    public class AppFileDescriptor : CreationAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; set; }

        public string Name { get; set; }

        public string MimeType { get; set; }

        public string BlobName { get; set; }

        public long Size { get; set; }

        public string ContentHash { get; set; }

        public string StorageProvider { get; set; }

        protected AppFileDescriptor()
        {
        }

        public AppFileDescriptor(
            Guid id,
            string name,
            string mimeType,
            string? blobName = null,
            long size = 0,
            string? contentHash = null,
            string? storageProvider = null)
        {
            Id = id;
            Name = name;
            MimeType = mimeType;
            // With no blob name given, the id in "N" format (32 hex digits, no hyphens) becomes
            // the blob name, so each descriptor gets its own blob by default.
            BlobName = blobName ?? id.ToString("N");
            Size = size;
            ContentHash = contentHash;
            StorageProvider = storageProvider;
        }

        public void MarkStored(string storageProvider)
        {
            StorageProvider = storageProvider;
        }
    }
}
