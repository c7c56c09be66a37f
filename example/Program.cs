// The example host: creates one part's [Plugin] classes, handing their constructors the stand-in
// host services. A tracker part then answers one active window a line from standard input; a
// timeline part prints what it registered, then loads one date a line through its registrations.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Views.WizardFramework;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// Exit code 2 marks a usage error; 0 is returned only once standard input ends.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: example PART-FOLDER [--data DIR] [--plugins DIR] [--setting NAME=VALUE]...");
    return 2;
}

// Options: --data DIR (the settings' data directory), --plugins DIR (the plug-in's folder) and
// --setting NAME=VALUE, any number of times.
var options = args.Skip(1).Chunk(2).Where(o => o.Length == 2).ToLookup(o => o[0], o => o[1]);
var registry = new ServiceRegistry();
var timelineTypes = new TimelineTypeRegistry();
var sourceTypes = new SourceTypeRegistry();
// Add puts each instance ahead of the builder's own, so these are found first. A setting named
// twice, or one without '=', throws here and stops the program before any plug-in is built.
var builder = new ObjectBuilder()
    .Add(registry)
    .Add(timelineTypes)
    .Add(sourceTypes)
    .Add(Translation.Current)
    .Add(new GlobalAppSettings(
        options["--data"].LastOrDefault() ?? Path.GetTempPath(),
        options["--setting"].Select(s => s.Split('=', 2)).ToDictionary(s => s[0], s => (object)s[1])))
    .Add(new PluginContext
    {
        RootPluginDirectory = options["--plugins"].LastOrDefault() ?? AppContext.BaseDirectory,
        TemporaryDirectory = Path.GetTempPath()
    });
// ToArray runs every build now. The registries read below are filled only by these plug-ins while
// they are built.
var plugins = LoadableTypes(Assembly.Load(new AssemblyName(args[0])))
    .Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
    .Select(builder.Build)
    .ToArray();

foreach (var timelineType in timelineTypes.TimelineTypes)
    Console.WriteLine($"timeline type: {timelineType.TypeName} ({timelineType.GetDefaultDisplayName()})");
foreach (var sourceType in sourceTypes.SourceTypes)
    Console.WriteLine($"source type: {sourceType.Name} ({sourceType.DisplayName})");
// As the host does when the user picks a source type: the wizard's view model from its factory.
foreach (var (typeName, factory) in sourceTypes.AddTimelineViewModelFactories)
    Answer("wizard", () => $"{typeName} ({((WizardModel<TimelineEditorWizardState>)factory()).Name})");

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0)
        continue;
    // Once any timeline type is registered, every line is read as a date; otherwise every line is
    // read as a window.
    if (timelineTypes.TimelineTypes.Count > 0)
    {
        // Only yyyy-MM-dd in the invariant culture is accepted, after trimming. A bad line prints
        // an error and reading goes on.
        if (!DateTime.TryParseExact(line.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            Error(new FormatException($"'{line.Trim()}' is not a yyyy-MM-dd date."));
            continue;
        }
        // Only types that also have a day view loader under the same name are loaded, each into a
        // fresh timeline.
        foreach (var timelineType in timelineTypes.TimelineTypes.Where(t => sourceTypes.DayViewLoaders.ContainsKey(t.TypeName)))
            LoadDay(timelineTypes.Create(timelineType.TypeName, timelineType.TypeName), sourceTypes.DayViewLoaders[timelineType.TypeName], date);
        continue;
    }

    var application = new ApplicationInfo();
    try
    {
        // Fields are tab-separated Member=value pairs, such as ProcessName=notepad, a tab, then
        // ProcessId=42. Empty fields are skipped, and a later field for the same member overwrites
        // an earlier one.
        foreach (var field in line.Split('\t', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = field.Split('=', 2);
            // A name must match a public property exactly, case included. An unknown name is
            // reported ahead of a missing '='.
            var property = typeof(ApplicationInfo).GetProperty(parts[0])
                ?? throw new ArgumentException($"'{parts[0]}' is not a field of ApplicationInfo.");
            if (parts.Length < 2)
                throw new FormatException($"'{field}' is not Member=value.");
            // Convert.ChangeType handles neither Nullable nor IntPtr, so ProductMajorVersion=12
            // becomes an int and WindowHandle=42 is parsed as a long.
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            property.SetValue(application, type == typeof(IntPtr)
                ? new IntPtr(long.Parse(parts[1], CultureInfo.InvariantCulture))
                : Convert.ChangeType(parts[1], type, CultureInfo.InvariantCulture));
        }
    }
    catch (Exception exception)
    {
        // One bad field drops the whole line, so no service sees a half-filled window.
        Error(exception);
        continue;
    }

    // Non-null properties are joined, such as "Name=a.txt; Path=C:\a". A null document prints
    // "none".
    foreach (var retriever in registry.GetAll<IDocumentRetreiver>())
        Answer("document", () =>
        {
            var document = retriever.GetDocument(application);
            return document == null ? null : string.Join("; ", document.GetType().GetProperties()
                .Select(p => (p.Name, Value: p.GetValue(document))).Where(p => p.Value != null)
                .Select(p => $"{p.Name}={p.Value}"));
        });
    // WindowHandle is zero unless the line set it.
    foreach (var provider in registry.GetAll<IApplicationStatusProvider>())
        Answer("status", () => provider.GetApplicationStatus(application, application.WindowHandle)?.ToString());
}

// Keeps the built plug-ins reachable until input ends.
GC.KeepAlive(plugins);
return 0;

// The view types of a WPF part cannot load here, where WPF does not run; the rest can.
static Type[] LoadableTypes(Assembly assembly)
{
    try
    {
        return assembly.GetTypes();
    }
    catch (ReflectionTypeLoadException exception)
    {
        // Types that failed to load come back null and are dropped.
        return exception.Types.Where(t => t != null).ToArray();
    }
}

static void LoadDay(Timeline timeline, IDayViewLoader loader, DateTime date)
{
    using var done = new ManualResetEventSlim();
    // Covers one day, from midnight to midnight. The call blocks until the callback sets the
    // event, which may happen on another thread.
    loader.BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, date, date.AddDays(1), (results, exception) =>
    {
        // Thrown through Answer so the fault prints as an error line.
        if (exception != null)
            Answer("activity", () => throw exception);
        foreach (var activity in results.Values.Where(r => r != null).SelectMany(r => r.Activities))
            Console.WriteLine($"activity: {activity.StartTime:yyyy-MM-dd HH:mm} {activity.EndTime:yyyy-MM-dd HH:mm} {activity.DisplayName} ({activity.Group?.DisplayName})");
        done.Set();
    });
    done.Wait();
}

// A null answer prints "none". A throwing one prints an error line, so the remaining services are
// still asked.
static void Answer(string kind, Func<string> answer)
{
    try
    {
        Console.WriteLine($"{kind}: {answer() ?? "none"}");
    }
    catch (Exception exception)
    {
        Error(exception);
    }
}

static void Error(Exception exception)
{
    // Unwraps to the innermost exception, so a TargetInvocationException shows what the plug-in
    // threw.
    exception = exception.GetBaseException();
    Console.WriteLine($"error: {exception.GetType().Name}: {exception.Message}");
}
