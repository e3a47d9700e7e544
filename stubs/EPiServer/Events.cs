/*
 * Stand-in for the CMS's event system (not available here): the event message, the base class of
 * event providers and their registration. The host hands each message to every registered
 * EventProvider, as the CMS does when content changes.
 */
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Events.Providers;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Events
{
    public class EventMessage
    {
        public object Parameter { get; set; }
    }

    public static class EventProviderServiceCollectionExtensions
    {
        /// <summary>
        /// Registers T as an EventProvider singleton built from the container.
        /// </summary>
        public static IServiceCollection AddEventProvider<T>(this IServiceCollection services) where T : EventProvider
        {
            return services.AddSingleton<EventProvider, T>();
        }
    }
}

namespace EPiServer.Events.Providers
{
    public abstract class EventProvider
    {
        public string Name { get; set; }

        public virtual void SendMessage(EventMessage message)
        {
        }

        public virtual Task SendMessageAsync(EventMessage message, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
