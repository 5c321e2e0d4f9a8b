/*
 * Stand-in for Volo.Abp.AuditLogging.Domain's module. This domain layer writes no audit logs, so
 * the module only brings in the domain stand-in.
 */
using Volo.Abp.Modularity;
using Volo.Abp.Domain;

namespace Volo.Abp.AuditLogging;

[DependsOn(typeof(AbpDddDomainModule))]
public class AbpAuditLoggingDomainModule : AbpModule
{
}
