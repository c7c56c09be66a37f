/*
 * Resolves the active window of either matched executable to a document. It cuts a name out of the
 * window title, then looks that name up in a per-window table built from a binary recovery file
 * under the local application data folder. The two dictionaries, both keyed by window handle, work
 * together: cachedFilenames holds the lookup table and cacheDate the file's last write time when
 * it was loaded, so the file is read again only after it changes. Lookup misses and exceptions are
 * logged and give null.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;

namespace Plugins.BluebeamRevu;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.RequiresApplicationSpecificCache)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Last write time (UTC) of each window's recovery file when its table was built;
    /// InvalidateCacheIfNecessary compares against it.
    /// </summary>
    private readonly Dictionary<int, DateTime> cacheDate = new Dictionary<int, DateTime>();

    /// <summary>
    /// For each window handle, bare file names map to their newest record; an empty table marks a
    /// window whose file was missing.
    /// </summary>
    private readonly Dictionary<int, ReadOnlyDictionary<string, DocumentRecord>> cachedFilenames = new Dictionary<int, ReadOnlyDictionary<string, DocumentRecord>>();

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        string executableName = application.ExecutableName;
        if (executableName == null)
        {
            return false;
        }
        // Comparison ignores case, so "STUDIO.EXE" also matches.
        return string.Equals(executableName, "applicationmanager.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(executableName, "studio.exe", StringComparison.OrdinalIgnoreCase);
    }

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        int? windowHandle = (int)application.WindowHandle;
        if (!windowHandle.HasValue)
        {
            return null;
        }
        try
        {
            // An empty title or a title no pattern matches stops here, before any file access.
            string documentName = TrimInternalNumbering(application.WindowTitle);
            if (documentName == null)
            {
                return null;
            }
            // Must run before the lookup so this handle has a table that reflects the current
            // file.
            InvalidateCacheIfNecessary(windowHandle.Value);
            ReadOnlyDictionary<string, DocumentRecord> recordsByFileName = ((IReadOnlyDictionary<int, ReadOnlyDictionary<string, DocumentRecord>>)cachedFilenames).GetValueOrDefault(windowHandle.Value);
            DocumentRecord record;
            // Trailing hyphens are removed before lookup: title "plan.pdf - viewer" matches only
            // the fallback pattern, giving key "plan.pdf".
            if (recordsByFileName == null || (record = recordsByFileName.GetValueOrDefault(documentName.TrimEnd('-'))) == null)
            {
                Logger.LogDebug($"Unable to get document from title '{documentName}'", Array.Empty<object>());
                return null;
            }
            return CreateDocumentInfo(record);
        }
        catch (Exception exception)
        {
            Logger.LogError(exception);
            return null;
        }
    }

    private string TrimInternalNumbering(string windowTitle)
    {
        if (string.IsNullOrEmpty(windowTitle))
        {
            return null;
        }
        // Tries two layouts first: text between " : " and the next " - " when "studio" appears
        // later, or text between the bracketed prefix and "studio"; e.g. "X : A-101.pdf - studio"
        // gives "A-101.pdf".
        string sheetName = GetMatchedSheetName(@" : (.*?) - .*studio|.* - \[71 -(.*?)studio");
        if (sheetName != null)
        {
            return sheetName;
        }
        // Fallback: lazy capture up to the first " - "; a title without " - " yields null.
        return GetMatchedSheetName(@"(.*?) - ");

        string GetMatchedSheetName(string pattern)
        {
            Match match;
            try
            {
                // Any exception from matching is logged and treated as no match.
                match = Regex.Match(windowTitle, pattern);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception);
                return null;
            }
            if (!match.Success || match.Groups.Count < 2)
            {
                return null;
            }
            // Returns the trimmed text of the first capture group that took part in the match, so
            // an unused alternative's empty group never wins over the one that matched.
            return match.Groups.Cast<Group>().Skip(1).Where(x => x.Success).Select(x => x.Value.Trim())
                .FirstOrDefault();
        }
    }

    private void InvalidateCacheIfNecessary(int windowHandle)
    {
        FileInfo fileInfo = new FileInfo(GetRecoveryRecordsPath(windowHandle));
        // When the file is missing, an empty table is added and the error logged only once per
        // handle; a table already loaded for that handle is kept.
        if (!fileInfo.Exists)
        {
            if (!cachedFilenames.ContainsKey(windowHandle))
            {
                Logger.LogError($"No entry in recovery cache for '{fileInfo.FullName}', creating.", Array.Empty<object>());
                cachedFilenames.Add(windowHandle, ReadOnlyDictionary<string, DocumentRecord>.Empty);
            }
            return;
        }
        // Stored tables for missing files have no date (DateTime.MinValue), so they are replaced
        // as soon as the file appears.
        if (((IReadOnlyDictionary<int, ReadOnlyDictionary<string, DocumentRecord>>)cachedFilenames).GetValueOrDefault(windowHandle) != null && fileInfo.LastWriteTimeUtc <= ((IReadOnlyDictionary<int, DateTime>)cacheDate).GetValueOrDefault(windowHandle))
        {
            return;
        }
        // Groups records by bare file name and keeps the latest ModifiedAt, so two "a.pdf" entries
        // in different folders collapse to one key.
        cachedFilenames[windowHandle] = (from record in ReadRecoveryRecords(fileInfo)
                                         select new
                                         {
                                             Key = Path.GetFileName(record.FileName),
                                             Record = record
                                         } into entry
                                         group entry by entry.Key into g
                                         select g.OrderByDescending(entry => entry.Record.ModifiedAt).First()).ToReadOnlyDictionary(entry => entry.Key, entry => entry.Record);
        // If reading failed, the empty table is stored with this date and is not retried until the
        // file is written again.
        cacheDate[windowHandle] = fileInfo.LastWriteTimeUtc;
    }

    private DocumentRecord[] ReadRecoveryRecords(FileInfo file)
    {
        try
        {
            using FileStream fileStream = file.OpenRead();
            using BinaryReader binaryReader = new BinaryReader(fileStream, Encoding.Unicode);
            return RecordReader.ReadRecords(binaryReader);
        }
        catch (Exception ex)
        {
            // Any open or parse error, including a truncated file, gives an empty array instead of
            // partial records.
            Logger.LogError($"Unexpected exception occured while trying to read recovery records at '{file.FullName}', aborting cache update.", new object[1] { ex });
            return new DocumentRecord[0];
        }
    }

    private DocumentInfo CreateDocumentInfo(DocumentRecord recoveryRecord)
    {
        DocumentInfo documentInfo = new DocumentInfo();
        documentInfo.Name = recoveryRecord.FileName;
        // The parent folder joined with the file name gives the full path.
        documentInfo.Path = Path.Combine(recoveryRecord.ParentPath, recoveryRecord.FileName);
        documentInfo.Type = "Revu PDF";
        return documentInfo;
    }

    private string GetRecoveryRecordsPath(int windowHandle)
    {
        // The folder name ends in the window handle, e.g. 1234, with the file in its Backup
        // subfolder.
        return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), string.Format("Bluebeam{0}/Backup/", windowHandle)), "RecoveryRecords.dat");
    }
}
