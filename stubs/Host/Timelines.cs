// Stand-in for the host's timeline API: timelines and their types, the entities they hold, the
// registries into which timeline plug-ins register their factories, loaders and wizards, and the
// services the host hands a plug-in (service locator, object builder, translator). The registries
// and the object builder do real work: what is registered under a name is what is created under it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Views.WizardFramework;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDefaultDisplayName;

        public TimelineType(object spec, string typeName, Func<string> getDefaultDisplayName)
        {
            TypeName = typeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public string TypeName { get; }

        public TimelineType WithAllowMultipleInstances(bool allow) => this;

        public string GetDefaultDisplayName() => _getDefaultDisplayName();
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public Dictionary<string, object> Properties { get; } = new();

        /// <summary>Falls back to the type's default name while none is set.</summary>
        public string DisplayName
        {
            get => _displayName ?? _getDefaultDisplayName(this);
            set => _displayName = value;
        }

        public TimeSpan UpdateInterval { get; set; }
        public string SourceAddress { get; set; }
        public string SourceTypeName { get; set; }

        public T GetPropertyValueOrDefault<T>(string name) =>
            Properties.TryGetValue(name, out var value) && value is T typed ? typed : default;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory(string typeName, Func<Timeline> factory);

        void RegisterTimelineEntityFactory<T>(string typeName, Func<T> factory);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline);
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
        public string SourceId { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public Group Group { get; set; }
        public string AdditionalData { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
        }

        public Activity[] Activities { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, bool matchAdditionalData);
    }
}

namespace Finkit.ManicTime.Client.Views.WizardFramework
{
    public class SourceType
    {
        private readonly Func<string> _getName;

        public SourceType(string name, Func<string> getName, int order)
        {
            Name = name;
            _getName = getName;
        }

        public string Name { get; }
        public string DisplayName => _getName();

        public SourceType WithHelpTopic(string helpTopic) => this;

        public SourceType WithIcon32Path(string icon32Path) => this;

        public SourceType WithGetDescription(Func<string> getDescription) => this;
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(string typeName, IDayViewLoader dayViewLoader);

        void RegisterAddTimelineViewModelFactory(string typeName, Func<object> factory);

        void RegisterActivityFetcher(string typeName, IActivityFetcher activityFetcher);
    }

    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public List<SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType);

        public void RegisterDayViewLoader(string typeName, IDayViewLoader dayViewLoader) => DayViewLoaders[typeName] = dayViewLoader;

        public void RegisterAddTimelineViewModelFactory(string typeName, Func<object> factory) => AddTimelineViewModelFactories[typeName] = factory;

        public void RegisterActivityFetcher(string typeName, IActivityFetcher activityFetcher) => ActivityFetchers[typeName] = activityFetcher;
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly Dictionary<string, Func<Timeline>> _factories = new();
        private readonly List<(string TypeName, Type Type, Func<object> Factory)> _entityFactories = new();

        public List<TimelineType> TimelineTypes { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);

        public void RegisterTimelineFactory(string typeName, Func<Timeline> factory) => _factories[typeName] = factory;

        public void RegisterTimelineEntityFactory<T>(string typeName, Func<T> factory) =>
            _entityFactories.Add((typeName, typeof(T), () => factory()));

        /// <summary>The timeline from the factory registered under the type name.</summary>
        public Timeline Create(string typeName, string genericTypeName) =>
            _factories.TryGetValue(typeName, out var factory)
                ? factory()
                : throw new KeyNotFoundException($"No timeline factory is registered under '{typeName}'.");

        /// <summary>
        /// The entity from the factory registered under the timeline's type for T or a type derived
        /// from it; a plain T where none is.
        /// </summary>
        public T Create<T>(Timeline timeline)
        {
            var registered = _entityFactories.FirstOrDefault(f => f.TypeName == timeline.TypeName && typeof(T).IsAssignableFrom(f.Type));
            return registered.Factory != null ? (T)registered.Factory() : Activator.CreateInstance<T>();
        }
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public static class WebTopics
    {
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
    }

    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>No translations are loaded in the stand-in: a key translates to itself.</summary>
    public class Translation : ITranslator
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;

        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Shared.Ioc
{
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }
}

namespace Finkit.ManicTime.Shared.ObjectBuilding
{
    public interface IObjectBuilder
    {
        T Build<T>();
    }

    /// <summary>
    /// Gives an added instance for its own type, base types and interfaces; builds any other class
    /// through its widest public constructor, each parameter given or built the same way. It holds
    /// the host's own services: itself and the IPE.
    /// </summary>
    public class ObjectBuilder : IObjectBuilder, IServiceLocator
    {
        private readonly List<object> _instances = new();

        public ObjectBuilder()
        {
            _instances.Add(this);
            _instances.Add(new PE());
        }

        public ObjectBuilder Add(object instance)
        {
            _instances.Insert(0, instance);
            return this;
        }

        public T Build<T>() => (T)Build(typeof(T));

        public T GetInstance<T>() => Build<T>();

        public object Build(Type type)
        {
            var instance = _instances.FirstOrDefault(type.IsInstanceOfType);
            if (instance != null)
                return instance;
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Build(p.ParameterType)).ToArray());
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;
    }

    public static class RandomColorGenerator
    {
        /// <summary>The same key always gives the same colour.</summary>
        public static int GetRandomColor(string key)
        {
            var hash = key.Aggregate(17, (h, c) => unchecked(h * 31 + c));
            return hash & 0xFFFFFF;
        }
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShift
{
    /// <summary>
    /// A date is a day number (days since 0001-01-01); the day start shift moves the start of each
    /// day, so with a shift of 4 hours the day begins at 04:00.
    /// </summary>
    public static class DayStartShiftExtensions
    {
        public static TimeSpan GetDayStartShiftAsTimeSpan(this IGlobalAppSettingsSnapshot snapshot) =>
            TimeSpan.TryParse(snapshot.Get<string>("DayStartShift"), out var shift) ? shift : TimeSpan.Zero;

        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            new DateTime(date * TimeSpan.TicksPerDay) + dayStartShift;

        public static int AsStartDate(this DateTime dateTime, TimeSpan dayStartShift) =>
            (int)((dateTime - dayStartShift).Ticks / TimeSpan.TicksPerDay);

        public static int FromUnshiftedDateTime(this DateTime dateTime) => (int)(dateTime.Ticks / TimeSpan.TicksPerDay);
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host hands this to the Exchange wizard; no part calls a member of it.</summary>
    public interface IPE
    {
    }

    public class PE : IPE
    {
    }
}
