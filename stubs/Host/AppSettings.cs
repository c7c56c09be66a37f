// Stand-in for the host's global settings and the context it hands a plug-in: a snapshot of named
// values and the data directory, and the plug-in's own folders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        string DataDirectory { get; }

        T Get<T>(string name);
    }

    public interface IGlobalAppSettingsUpdater : IDisposable
    {
        void Set(string name, object value);

        Task CommitAsync(CancellationToken cancellationToken);
    }

    public class GlobalAppSettings : IGlobalAppSettingsSnapshot
    {
        private readonly Dictionary<string, object> _values;
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();

        public GlobalAppSettings(string dataDirectory, Dictionary<string, object> values)
        {
            DataDirectory = dataDirectory;
            _values = values;
        }

        public string DataDirectory { get; }

        public IGlobalAppSettingsSnapshot Snapshot() => this;

        /// <summary>A missing setting gives default; a text value is converted to T.</summary>
        public T Get<T>(string name)
        {
            if (!_values.TryGetValue(name, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>Values set on the updater take effect, and reach the subscribers, on commit.</summary>
        public Task<IGlobalAppSettingsUpdater> BeginUpdateAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IGlobalAppSettingsUpdater>(new Updater(this));

        /// <summary>Calls the handler on each later change, until the result is disposed.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            _subscribers.Add(handler);
            return new Subscription(() => _subscribers.Remove(handler));
        }

        private sealed class Updater : IGlobalAppSettingsUpdater
        {
            private readonly GlobalAppSettings _settings;
            private readonly Dictionary<string, object> _changes = new();

            public Updater(GlobalAppSettings settings) => _settings = settings;

            public void Set(string name, object value) => _changes[name] = value;

            public Task CommitAsync(CancellationToken cancellationToken)
            {
                foreach (var change in _changes)
                    _settings._values[change.Key] = change.Value;
                _settings._subscribers.ForEach(handler => handler(_settings));
                return Task.CompletedTask;
            }

            public void Dispose()
            {
            }
        }

        private sealed class Subscription : IDisposable
        {
            private readonly Action _dispose;

            public Subscription(Action dispose) => _dispose = dispose;

            public void Dispose() => _dispose();
        }
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public object Spec { get; set; }
        public string RootPluginDirectory { get; set; }
        public string TemporaryDirectory { get; set; }
    }
}
