// Stand-in for the host's service registry: keeps what the plug-ins register, by service type.
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared.Plugins
{
    public class ServiceRegistry : IServiceRegistry
    {
        private readonly List<(System.Type Type, object Instance)> _instances = new();

        public void RegisterInstance<T>(T instance) => _instances.Add((typeof(T), instance));

        public T[] GetAll<T>() => _instances.Where(i => i.Type == typeof(T)).Select(i => (T)i.Instance).ToArray();
    }
}
