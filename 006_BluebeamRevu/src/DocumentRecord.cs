using System;

/// <summary>
/// One entry read from a recovery records file; immutable once built.
/// </summary>
internal class DocumentRecord
{
    private readonly string title;

    private readonly string applicationName;

    /// <summary>
    /// Built from raw ticks and used to pick the newest entry among same-named files.
    /// </summary>
    private readonly DateTime modifiedAt;

    private readonly int processIds;

    private readonly string author;

    /// <summary>
    /// Holds the trimmed file name read last in each entry, despite the name.
    /// </summary>
    private readonly string applicationPaths;

    public string Title => title;

    public string ApplicationName => applicationName;

    public DateTime ModifiedAt => modifiedAt;

    public int ProcessIds => processIds;

    public string Author => author;

    public string ApplicationPaths => applicationPaths;

    public DocumentRecord(string title, string applicationName, DateTime modifiedAt, int processIds, string author, string applicationPaths)
    {
        this.title = title;
        this.applicationName = applicationName;
        this.modifiedAt = modifiedAt;
        this.processIds = processIds;
        this.author = author;
        this.applicationPaths = applicationPaths;
    }
}
