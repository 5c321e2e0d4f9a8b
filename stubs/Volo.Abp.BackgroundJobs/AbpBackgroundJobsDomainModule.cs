/*
 * Stand-in for Volo.Abp.BackgroundJobs.Domain's module. No background job is queued by this domain
 * layer, so the module only brings in the domain stand-in.
 */
using Volo.Abp.Modularity;
using Volo.Abp.Domain;

namespace Volo.Abp.BackgroundJobs;

[DependsOn(typeof(AbpDddDomainModule))]
public class AbpBackgroundJobsDomainModule : AbpModule
{
}
