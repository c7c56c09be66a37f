// Stand-in for the host program's plug-in API: the [Plugin] attribute that marks the classes the
// host creates, and the registry into which a plug-in registers its services.
using System;

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);
    }
}
