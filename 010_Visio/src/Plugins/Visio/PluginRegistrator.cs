/*
 * Registers a new VisioRetriever as the IDocumentRetreiver service in the registry passed to the
 * plugin's constructor.
 */
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Visio
{
	[Plugin]
	public class PluginRegistrator
	{
		public PluginRegistrator(IServiceRegistry serviceRegistry)
		{
			serviceRegistry.RegisterInstance<IDocumentRetreiver>(new VisioRetriever());
		}
	}
}
