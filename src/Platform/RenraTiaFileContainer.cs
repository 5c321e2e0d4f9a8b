/*
 * Empty marker type whose attribute names the blob container used for file storage.
 */
using Volo.Abp.BlobStoring;

namespace RenraTia.Platform;

[BlobContainerName("renratia-files")]
public class RenraTiaFileContainer
{
}
