/*
 * When the plugin host constructs this class with its service registry, it registers one
 * AutoCADRetriever instance as a document retriever.
 */
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.AutoCAD
{
	[Plugin]
	public class PluginRegistrator
	{
		public PluginRegistrator(IServiceRegistry serviceRegistry)
		{
			serviceRegistry.RegisterInstance<IDocumentRetreiver>(new AutoCADRetriever());
		}
	}
}
