using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

public class CustomTitleTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder tree.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "custom-title-" + Guid.NewGuid().ToString("N"));

    private string DataDirectory => Path.Combine(_root, "data");
    private string PluginDirectory => Path.Combine(_root, "plugin");
    private string OldFile => Path.Combine(DataDirectory, "CustomTitle.txt");
    private string SettingsFile => Path.Combine(PluginDirectory, "CustomTitle.txt");

    public CustomTitleTests()
    {
        Directory.CreateDirectory(DataDirectory);
        // This variable is process-wide. The folder it points to holds the jump list written by
        // WriteJumpList.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
        Directory.CreateDirectory(JumpListDirectory);
    }

    private string JumpListDirectory => Path.Combine(_root, "config", @"Microsoft\Windows\Recent\AutomaticDestinations");

    private IDocumentRetreiver StartPlugin(bool? pause = null)
    {
        var settings = new Dictionary<string, object>();
        if (pause.HasValue)
            settings["PauseAutoJumpListDocumentCheck"] = pause.Value;
        var registry = new ServiceRegistry();
        new PluginRegistrator(new GlobalAppSettings(DataDirectory, settings), registry,
            new PluginContext { RootPluginDirectory = PluginDirectory, TemporaryDirectory = _root });
        return registry.GetAll<IDocumentRetreiver>()[0];
    }

    private void WriteJumpList(params (int SecondsAgo, string Path)[] entries)
    {
        // Each line is a round-trip ("O") UTC time, a tab, then the path. SecondsAgo moves the
        // time back, so 1 is older than 0.
        var lines = Array.ConvertAll(entries, e => $"{DateTimeOffset.UtcNow.AddSeconds(-e.SecondsAgo):O}\t{e.Path}");
        File.WriteAllLines(Path.Combine(JumpListDirectory, "app.automaticDestinations-ms"), lines);
    }

    private static DocumentInfo Ask(IDocumentRetreiver retriever, string process, string title) =>
        retriever.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = 7, WindowTitle = title, WindowHandle = 9 });

    [Fact]
    public void PluginStartBringsTheOldSettingsFileOverOrWritesTheDefault()
    {
        File.WriteAllText(OldFile, "notepad | ^(.*) - Notepad$ | $1");
        StartPlugin();
        Assert.Equal("notepad | ^(.*) - Notepad$ | $1", File.ReadAllText(SettingsFile));
        // The old file is copied over, not moved.
        Assert.True(File.Exists(OldFile));

        File.Delete(OldFile);
        File.Delete(SettingsFile);
        StartPlugin();
        // With no old file the default content is written.
        Assert.Equal(CustomTitleRetreiver.DefaultFileContent, File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void OldSettingsFileReplacesOnlyADefaultTargetAndIsDeletedWhenDefault()
    {
        Directory.CreateDirectory(PluginDirectory);
        File.WriteAllText(OldFile, "old | x | y");
        File.WriteAllText(SettingsFile, CustomTitleRetreiver.DefaultFileContent);
        StartPlugin();
        Assert.Equal("old | x | y", File.ReadAllText(SettingsFile));

        File.WriteAllText(SettingsFile, "mine | x | y");
        StartPlugin();
        Assert.Equal("mine | x | y", File.ReadAllText(SettingsFile));

        File.WriteAllText(OldFile, CustomTitleRetreiver.DefaultFileContent);
        StartPlugin();
        // An old file holding only the default is deleted and does not replace a settings file
        // that was changed.
        Assert.False(File.Exists(OldFile));
        Assert.Equal("mine | x | y", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void RulesGiveTheDocumentOrTheNewestFileDirectlyInTheFolder()
    {
        File.WriteAllText(OldFile, "notepad | ^(.*) - Notepad$ | $1\nexplorer | ^(.*)$ | folder:$1");
        var retriever = StartPlugin();

        // The rule says "notepad" but the process is "Notepad", so process names are expected to
        // match regardless of case.
        Assert.Equal("todo.txt", Ask(retriever, "Notepad", "todo.txt - Notepad").Name);
        // A title that does not match the rule's pattern gives no document.
        Assert.Null(Ask(retriever, "notepad", "Untitled"));

        // Only report.docx qualifies. deep.txt is in a subfolder, older.docx is older, and
        // C:\Docs2 only shares a prefix with C:\Docs.
        WriteJumpList((0, @"C:\Docs\sub\deep.txt"), (1, @"C:\Docs\report.docx"), (2, @"C:\Docs\older.docx"), (0, @"C:\Docs2\other.txt"));
        Assert.Equal(@"C:\Docs\report.docx", Ask(retriever, "explorer", @"C:\Docs").Path);
    }

    [Fact]
    public void PausedJumpListCheckGivesNoFolderDocument()
    {
        File.WriteAllText(OldFile, "explorer | ^(.*)$ | folder:$1");
        var retriever = StartPlugin(pause: true);

        WriteJumpList((0, @"C:\Docs\report.docx"));
        Assert.Null(Ask(retriever, "explorer", @"C:\Docs"));
    }

    [Fact]
    public void JumpListIsAskedFourTimesAWindowAtMost()
    {
        File.WriteAllText(OldFile, "explorer | ^(.*)$ | folder:$1");
        var retriever = StartPlugin();

        for (var i = 0; i < 4; i++)
            Assert.Null(Ask(retriever, "explorer", @"C:\Docs"));
        WriteJumpList((0, @"C:\Docs\report.docx"), (0, @"C:\Other\a.txt"));
        // The four asks above used up the count, so even a matching entry now gives null.
        Assert.Null(Ask(retriever, "explorer", @"C:\Docs"));

        // The same handle and process with another title still gets an answer, so the count is not
        // kept by handle alone.
        Assert.Equal(@"C:\Other\a.txt", Ask(retriever, "explorer", @"C:\Other").Path);
    }
}
