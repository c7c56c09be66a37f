/*
 * Holds one entry read from a recovery records file: title, parent folder, modification time, an
 * integer and three strings, all set once in the constructor and exposed through read-only
 * properties.
 */
using System;

internal class DocumentRecord
{
    private readonly string title;

    private readonly string parentPath;

    private readonly DateTime modifiedAt;

    private readonly int processIds;

    private readonly string author;

    /// <summary>
    /// The trimmed file name read last in each entry.
    /// </summary>
    private readonly string fileName;

    public string Title => title;

    public string ParentPath => parentPath;

    public DateTime ModifiedAt => modifiedAt;

    public int ProcessIds => processIds;

    public string Author => author;

    public string FileName => fileName;

    /// <summary>
    /// RecordReader passes its values in file order, so the fifth argument, read as the entry's
    /// sub-path, is stored as author.
    /// </summary>
    public DocumentRecord(string title, string parentPath, DateTime modifiedAt, int processIds, string author, string fileName)
    {
        this.title = title;
        this.parentPath = parentPath;
        this.modifiedAt = modifiedAt;
        this.processIds = processIds;
        this.author = author;
        this.fileName = fileName;
    }
}
