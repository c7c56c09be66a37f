// Stand-in for the host's shared helpers: the application log, a least-recently-used cache with
// expiry, URL extraction and a read-only dictionary.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string message) => Console.Error.WriteLine("info: " + message);

        public static void WriteError(Exception exception) => Console.Error.WriteLine("error: " + exception.Message);
    }

    public class Logger
    {
        public void LogDebug(string message, params object[] args) => Console.Error.WriteLine("debug: " + message);

        public void LogError(string message, params object[] args) => Console.Error.WriteLine("error: " + message);

        public void LogError(Exception exception) => ApplicationLog.WriteError(exception);
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// Keeps at most capacity entries (no bound when null), evicting the least recently used, and
    /// forgets an entry once it was last written longer ago than expiry.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? _capacity;
        private readonly TimeSpan _expiry;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Written)> _order = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Written)>> _nodes = new();

        public LruCache(int? capacity, TimeSpan expiry)
        {
            _capacity = capacity;
            _expiry = expiry;
        }

        public TValue this[TKey key]
        {
            get => Get(key);
            set
            {
                lock (_order)
                {
                    if (_nodes.Remove(key, out var old))
                        _order.Remove(old);
                    _nodes[key] = _order.AddFirst((key, value, DateTime.UtcNow));
                    if (_capacity.HasValue && _nodes.Count > _capacity.Value)
                    {
                        _nodes.Remove(_order.Last.Value.Key);
                        _order.RemoveLast();
                    }
                }
            }
        }

        public TValue Get(TKey key)
        {
            lock (_order)
            {
                if (!_nodes.TryGetValue(key, out var node))
                    return default;
                _order.Remove(node);
                if (DateTime.UtcNow - node.Value.Written > _expiry)
                {
                    _nodes.Remove(key);
                    return default;
                }
                _order.AddFirst(node);
                return node.Value.Value;
            }
        }

        public TValue GetValueOrDefault(TKey key) => Get(key);
    }

    public static class TimeSpanExtensions
    {
        public static TimeSpan Seconds(this int seconds) => TimeSpan.FromSeconds(seconds);
    }

    public class ReadOnlyDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
    {
        public static readonly ReadOnlyDictionary<TKey, TValue> Empty = new(new Dictionary<TKey, TValue>());

        private readonly Dictionary<TKey, TValue> _items;

        public ReadOnlyDictionary(Dictionary<TKey, TValue> items) => _items = items;

        public TValue GetValueOrDefault(TKey key) => _items.TryGetValue(key, out var value) ? value : default;

        public TValue this[TKey key] => _items[key];
        public IEnumerable<TKey> Keys => _items.Keys;
        public IEnumerable<TValue> Values => _items.Values;
        public int Count => _items.Count;
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ReadOnlyDictionaryExtensions
    {
        public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<T, TKey, TValue>(
            this IEnumerable<T> items, Func<T, TKey> keySelector, Func<T, TValue> valueSelector)
            => new(items.ToDictionary(keySelector, valueSelector));
    }

    public static class UrlHelper
    {
        /// <summary>
        /// The text as an absolute address; text without a scheme is read as an http address.
        /// Null when it is no address.
        /// </summary>
        public static Uri ExtractUrl(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            text = text.Trim();
            if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
                return uri;
            return !text.Contains(' ') && Uri.TryCreate("http://" + text, UriKind.Absolute, out uri) ? uri : null;
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// Writes to standard error and, once a directory is set, to log.txt in it too.
    /// </summary>
    public static class Log
    {
        public static string Directory { get; set; }

        public static void Exception(Exception exception) => Write("error: " + exception.Message);

        public static void Debug(string format, params object[] args) => Write("debug: " + string.Format(format, args));

        public static void LogDebug(string message) => Write("debug: " + message);

        public static void LogInformation(string format, params object[] args) => Write("info: " + string.Format(format, args));

        private static void Write(string line)
        {
            Console.Error.WriteLine(line);
            if (Directory != null)
                System.IO.File.AppendAllText(System.IO.Path.Combine(Directory, "log.txt"), line + Environment.NewLine);
        }
    }
}
