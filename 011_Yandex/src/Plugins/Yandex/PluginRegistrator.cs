/*
 * On construction, registers a Yandex document retriever and application status provider with the
 * host's service registry. Each service is a single shared instance.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.Yandex
{
    [Plugin]
    public class PluginRegistrator
    {
        public PluginRegistrator(IServiceRegistry serviceRegistry)
        {
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(new Yandex15UrlRetriever());
            serviceRegistry.RegisterInstance<IApplicationStatusProvider>(new Yandex15ApplicationStatusProvider());
        }
    }
}
