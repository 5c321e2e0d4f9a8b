/*
 * Stand-in for Volo.Abp.Caching's module. The typed distributed cache is registered by convention.
 */
using Volo.Abp.Modularity;

namespace Volo.Abp.Caching;

public class AbpCachingModule : AbpModule
{
}
