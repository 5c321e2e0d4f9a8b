/*
 * The start's module: the domain module and nothing else, so the program and the tests build the
 * same application.
 */
using Volo.Abp.Modularity;

namespace RenraTia.Host;

[DependsOn(typeof(RenraTiaDomainModule))]
public class RenraTiaHostModule : AbpModule
{
}
