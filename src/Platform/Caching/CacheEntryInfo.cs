/*
 * One tracked cache key as ICacheKeyRegistry lists it, in plainest form: nothing in this code
 * implements the registry.
 */
namespace RenraTia.Platform.Caching
{
    public class CacheEntryInfo
    {
    }
}
