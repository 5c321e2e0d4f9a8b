/*
 * Stand-in for Volo.Abp.EventBus's local event bus contract. This domain layer publishes no local
 * events, so nothing implements or calls it; it gives the Volo.Abp.EventBus.Local namespace that
 * the code imports.
 */
using System.Threading.Tasks;

namespace Volo.Abp.EventBus.Local;

public interface ILocalEventBus
{
    Task PublishAsync<TEvent>(TEvent eventData)
        where TEvent : class;
}
