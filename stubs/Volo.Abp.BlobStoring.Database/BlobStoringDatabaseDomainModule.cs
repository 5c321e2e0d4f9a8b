/*
 * Stand-in for Volo.Abp.BlobStoring.Database.Domain's module. No blob is stored by this domain
 * layer, so the module only brings in the domain stand-in.
 */
using Volo.Abp.Modularity;
using Volo.Abp.Domain;

namespace Volo.Abp.BlobStoring.Database;

[DependsOn(typeof(AbpDddDomainModule))]
public class BlobStoringDatabaseDomainModule : AbpModule
{
}
