/*
 * Concrete domain service that passes the repository to VolumeManagerBase and adds no behaviour of
 * its own.
 */
using Volo.Abp;
using Volo.Abp.Domain.Services;
using Volo.Abp.Data;
using Volo.Abp.BlobStoring.Database;
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo;

public class VolumeManager : VolumeManagerBase
{
    public VolumeManager(IVolumeRepository volumeRepository) : base(volumeRepository)
    {

    }
}
