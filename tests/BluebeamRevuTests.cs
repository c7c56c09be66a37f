using System;
using System.IO;
using System.Text;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

/// <summary>
/// The helper sets XDG_DATA_HOME, and environment variables are process-wide. xUnit does not run
/// tests of one collection in parallel, so these tests cannot overlap with others in the
/// collection.
/// </summary>
[Collection("LocalApplicationData")]
public class BluebeamRevuTests
{
    private static IDocumentRetreiver CreateRetriever()
    {
        var registry = new ServiceRegistry();
        new Plugins.BluebeamRevu.PluginRegistrator(registry);
        return registry.GetAll<IDocumentRetreiver>()[0];
    }

    private static void WriteRecords(int windowHandle, params (string Folder, string File, long Ticks)[] records)
    {
        var data = Path.Combine(Path.GetTempPath(), "revu-tests");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var directory = Path.Combine(data, $"Bluebeam{windowHandle}/Backup/");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "RecoveryRecords.dat");
        // Each record is written as the test expects the reader to take it: a long, a byte, then
        // title, folder, ticks, an int, author and file name. BinaryWriter puts a 7-bit length
        // prefix before each string, here counting UTF-16 bytes.
        using (var writer = new BinaryWriter(File.Create(path), Encoding.Unicode))
        {
            writer.Write(1u);
            writer.Write(0L);
            writer.Write((uint)records.Length);
            foreach (var record in records)
            {
                writer.Write(0L);
                writer.Write((byte)0);
                writer.Write("title");
                writer.Write(record.Folder);
                writer.Write(record.Ticks);
                writer.Write(1);
                writer.Write("author");
                // The file name is stored with a trailing space, and the assertions on Name expect
                // it without that space.
                writer.Write(record.File + " ");
            }
        }
        // The time is set ahead by the record count so a rewrite looks newer. In
        // NewerRecoveryFileIsReadAgain the first file gets now + 1 s and the second now + 2 s,
        // even when both are written within the same clock tick.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(records.Length));
    }

    private static DocumentInfo Ask(IDocumentRetreiver retriever, int windowHandle, string title) =>
        retriever.GetDocument(new ApplicationInfo { ExecutableName = "Studio.exe", WindowHandle = windowHandle, WindowTitle = title });

    [Fact]
    public void RecoveryRecordNamedByTheTitleGivesTheDocument()
    {
        // Both records name plan.pdf. The one with ticks 2, also written last, is the one expected
        // to give the path.
        WriteRecords(9101, ("C:\\Old", "plan.pdf", 1), ("C:\\Projects", "plan.pdf", 2));
        var retriever = CreateRetriever();

        var document = Ask(retriever, 9101, "plan.pdf - Revu");

        Assert.Equal("plan.pdf", document.Name);
        Assert.Equal(Path.Combine("C:\\Projects", "plan.pdf"), document.Path);
        Assert.Null(Ask(retriever, 9101, "other.pdf - Revu"));
        // A title that matches still gives null when the executable is not Studio.exe.
        Assert.Null(retriever.GetDocument(new ApplicationInfo { ExecutableName = "notepad.exe", WindowHandle = 9101, WindowTitle = "plan.pdf - Revu" }));
    }

    [Fact]
    public void NewerRecoveryFileIsReadAgain()
    {
        WriteRecords(9102, ("C:\\A", "a.pdf", 1));
        var retriever = CreateRetriever();
        Assert.NotNull(Ask(retriever, 9102, "a.pdf - Revu"));

        WriteRecords(9102, ("C:\\B", "b.pdf", 1), ("C:\\B", "c.pdf", 1));

        Assert.Null(Ask(retriever, 9102, "a.pdf - Revu"));
        Assert.Equal("b.pdf", Ask(retriever, 9102, "b.pdf - Revu").Name);
    }

    [Fact]
    public void SecondAlternativeOfTheStudioPatternGivesItsName()
    {
        WriteRecords(9103, ("C:\\S", "site.pdf", 1));

        Assert.Equal("site.pdf", Ask(CreateRetriever(), 9103, "Revu - [71 -site.pdf studio").Name);
    }
}
