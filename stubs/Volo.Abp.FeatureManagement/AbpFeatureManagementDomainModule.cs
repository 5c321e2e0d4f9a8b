/*
 * Stand-in for Volo.Abp.FeatureManagement.Domain's module. No feature value is read by this domain
 * layer, so the module only brings in the domain stand-in.
 */
using Volo.Abp.Modularity;
using Volo.Abp.Domain;

namespace Volo.Abp.FeatureManagement;

[DependsOn(typeof(AbpDddDomainModule))]
public class AbpFeatureManagementDomainModule : AbpModule
{
}
