// The example host: creates one part's [Plugin] classes, handing their constructors the stand-in
// host services, then answers one active window a line from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: example PART-FOLDER [--data DIR] [--plugins DIR] [--setting NAME=VALUE]...");
    return 2;
}

// Options: --data DIR (the settings' data directory), --plugins DIR (the plug-in's folder) and
// --setting NAME=VALUE, any number of times.
var options = args.Skip(1).Chunk(2).Where(o => o.Length == 2).ToLookup(o => o[0], o => o[1]);
var registry = new ServiceRegistry();
object[] services =
{
    registry,
    new GlobalAppSettings(
        options["--data"].LastOrDefault() ?? Path.GetTempPath(),
        options["--setting"].Select(s => s.Split('=', 2)).ToDictionary(s => s[0], s => (object)s[1])),
    new PluginContext
    {
        RootPluginDirectory = options["--plugins"].LastOrDefault() ?? AppContext.BaseDirectory,
        TemporaryDirectory = Path.GetTempPath()
    }
};
var plugins = Assembly.Load(new AssemblyName(args[0])).GetTypes()
    .Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
    .Select(t =>
    {
        var constructor = t.GetConstructors().Single();
        return constructor.Invoke(constructor.GetParameters()
            .Select(p => services.First(p.ParameterType.IsInstanceOfType)).ToArray());
    })
    .ToArray();

string line;
while ((line = Console.ReadLine()) != null)
{
    var application = new ApplicationInfo();
    foreach (var field in line.Split('\t', StringSplitOptions.RemoveEmptyEntries))
    {
        var parts = field.Split('=', 2);
        var property = typeof(ApplicationInfo).GetProperty(parts[0]);
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        property.SetValue(application, type == typeof(IntPtr)
            ? new IntPtr(long.Parse(parts[1], CultureInfo.InvariantCulture))
            : Convert.ChangeType(parts[1], type, CultureInfo.InvariantCulture));
    }

    foreach (var retriever in registry.GetAll<IDocumentRetreiver>())
        Answer("document", () =>
        {
            var document = retriever.GetDocument(application);
            return document == null ? null : string.Join("; ", document.GetType().GetProperties()
                .Select(p => (p.Name, Value: p.GetValue(document))).Where(p => p.Value != null)
                .Select(p => $"{p.Name}={p.Value}"));
        });
    foreach (var provider in registry.GetAll<IApplicationStatusProvider>())
        Answer("status", () => provider.GetApplicationStatus(application, application.WindowHandle)?.ToString());
}

GC.KeepAlive(plugins);
return 0;

static void Answer(string kind, Func<string> answer)
{
    try
    {
        Console.WriteLine($"{kind}: {answer() ?? "none"}");
    }
    catch (Exception exception)
    {
        exception = exception.GetBaseException();
        Console.WriteLine($"error: {exception.GetType().Name}: {exception.Message}");
    }
}
