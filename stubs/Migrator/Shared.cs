// Stand-in for the maker's shared libraries that the migrator uses: startup services, device and
// system information, and collection helpers. Compiled into 004_Migrator.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared
{
    public static class CollectionExtensions
    {
        public static void AddRange<TKey, TValue>(IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> items)
        {
            foreach (var item in items)
                target.Add(item.Key, item.Value);
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class EnumerableHelper
    {
        public static void Each<T>(IEnumerable<T> items, Action<T> action) => items.Each(action);

        public static IEnumerable<T[]> Batch<T>(IEnumerable<T> items, int size) => items.Chunk(size);
    }

    public static class QueueExtensions
    {
        /// <summary>Up to count items from the front of the queue, fewer when it runs empty.</summary>
        public static IEnumerable<T> DequeueRange<T>(ConcurrentQueue<T> queue, int count)
        {
            var items = new List<T>();
            while (items.Count < count && queue.TryDequeue(out var item))
                items.Add(item);
            return items;
        }
    }
}

namespace Finkit.ManicTime.Shared.StartupServices
{
    public enum StartupServiceStartResult
    {
        Success
    }

    public interface IStartupService
    {
        Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

        Task StopAsync(CancellationToken cancellationToken);
    }
}

namespace Finkit.ManicTime.Shared.DeviceInformation
{
    public interface IDeviceInfoReader
    {
    }

    public class DeviceInfoReader : IDeviceInfoReader
    {
    }
}

namespace Finkit.ManicTime.Shared.SystemInformation
{
    /// <summary>The folders of this installation: the default data folder, the logs and the temporary files.</summary>
    public class SystemEnvironment
    {
        public static SystemEnvironment Current { get; set; } = new SystemEnvironment
        {
            DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Data"),
            TempDirectory = Path.GetTempPath()
        };

        public string DataDirectory { get; set; }
        public string LogsDirectory { get; set; }
        public string TempDirectory { get; set; }
    }
}
