/*
 * Finds the most recently used file in a given directory by reading Windows automatic jump list
 * files (*.automaticDestinations-ms) from the roaming AppData Recent\AutomaticDestinations folder.
 * PopulateCache reads either that whole folder or a single named jump list file. It parses files
 * written within the last three seconds into a dictionary keyed by file name without extension,
 * then prunes entries older than that. GetTitleFromSpecifiedDirectory searches the parsed jump
 * lists for the newest entry that sits directly in the directory. The targeted lookup falls back
 * to a full folder scan when its one file yields nothing, and JumpListManager.RegisterProcess is
 * called at most once, under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared;
using JumpList;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public partial class JumpListRecentFileRetriever
    {
        /// <summary>
        /// The maximum age of a jump list file to be considered for recent documents.
        /// </summary>
        private readonly TimeSpan _maximumJumpListFileAgeToCheckForRecentFiles = 3.Seconds();

        /// <summary>
        /// The maximum age of a recent document to return.
        /// </summary>
        private readonly TimeSpan _maximumRecentFileAgeToReturn = 3.Seconds();

        /// <summary>
        /// Jump list file names that are ignored when recent files are determined.
        /// </summary>
        private readonly string[] _ignoredProcessMonikers = { "Customer", "Bundle.exe" };

        /// <summary>
        /// Keyed by jump list file name without extension; each value pairs a parsed jump list with
        /// the write time it was loaded with, so PopulateCache re-parses a file only when it has
        /// been written since.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _recentJumpListFileCache =
            new Dictionary<string, AutomaticDestinationWithTimestamp>();

        /// <summary>
        /// Maps a jump list hash id to a key of _recentJumpListFileCache; read by
        /// GetIdForDocumentsWithRecentlyAccessedFiles.
        /// </summary>
        private readonly LruCache<int, string> _cachedResults = new LruCache<int, string>(
            400,
            1.Seconds()
        );

        private readonly object _lock = new object();
        /// <summary>
        /// Read and set only inside the lock in InitializeOnFirstCall.
        /// </summary>
        private bool _hasInitialized = false;

        /// <summary>
        /// Describes one jump list file on disk; Title is its name without extension and serves as
        /// the cache key in PopulateCache.
        /// </summary>
        internal class FileEntry
        {
            public string Path { get; }
            public string Title { get; }
            public DateTime LastAccess { get; }

            public FileEntry(string path, string title, DateTime lastAccess)
            {
                Path = path;
                Title = title;
                LastAccess = lastAccess;
            }

            public static FileEntry Create(string path, DateTime lastAccess)
            {
                var title = System.IO.Path.GetFileNameWithoutExtension(path);
                return new FileEntry(path, title, lastAccess);
            }
        }

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Only enabling calls InvalidateCache; disabling just clears the flag.
        /// </summary>
        public void SetIsEnabled(bool enabled)
        {
            IsEnabled = enabled;

            if (enabled) InvalidateCache();
        }

        /// <summary>
        /// Refreshes the cache from every recently written jump list file, then searches all cached
        /// jump lists together.
        /// </summary>
        private (string Title, string FileName, DateTimeOffset? LastModifiedTime) GetTitleFromCacheOrCurrentDirectory(
            string directory
        )
        {
            PopulateCache();

            return GetTitleFromSpecifiedDirectory(directory, _recentJumpListFileCache.Values.ToArray());
        }

        /// <summary>
        /// Reloads only the given jump list file, whatever its age, and searches it alone; when
        /// that finds nothing in the directory, the search repeats over a full folder scan and the
        /// whole cache.
        /// </summary>
        private (string Title, string FileName, DateTimeOffset? LastModifiedTime) GetTitleFromTimeFilteredDirectory(
            AutomaticDestinationWithTimestamp targetJumpListFile,
            string directory
        )
        {
            PopulateCache(targetJumpListFile);

            var result = GetTitleFromSpecifiedDirectory(directory, targetJumpListFile);

            if (result.Title != null)
            {
                return result;
            }

            return GetTitleFromCacheOrCurrentDirectory(directory);
        }

        /// <summary>
        /// Resolves a hash id in two steps: _cachedResults gives a key, the jump list cache gives
        /// the entry; a miss in the first step yields null without touching the dictionary.
        /// </summary>
        private AutomaticDestinationWithTimestamp GetIdForDocumentsWithRecentlyAccessedFiles(int jumpListHashId)
        {
            var filePath = _cachedResults.Get(jumpListHashId);

            return filePath != null
                ? _recentJumpListFileCache.GetValueOrDefault(filePath)
                : null;
        }

        /// <summary>
        /// Get the latest document for a directory.
        /// </summary>
        private (string Title, string FileName, DateTimeOffset? LastModifiedTime) GetTitleFromSpecifiedDirectory(
            string directory,
            params AutomaticDestinationWithTimestamp[] targetFiles
        )
        {
            // Flattens the entries of all given jump lists, keeps those whose path starts with the
            // directory (case-insensitive), sorts newest LastModified first and takes the first
            // one PathEquals accepts. For directory C:\Docs, C:\Docs\a.txt qualifies but a newer
            // C:\Docs\sub\b.txt does not.
            var latestFile = targetFiles
                .SelectMany(d => d.AutomaticDestination.DestListEntries
                    .Select(entry => new
                    {
                        Entry = entry,
                        JumpListFile = Path.GetFileNameWithoutExtension(d.AutomaticDestination.SourceFile)
                    }))
                .Where(t => t.Entry.Path.StartsWith(directory, StringComparison.OrdinalIgnoreCase))
                .Select(t =>
                {
                    // An entry whose path cannot be turned into a title is dropped instead of
                    // aborting the whole search.
                    try
                    {
                        return new
                        {
                            FileName = t.Entry.Path,
                            Title = Path.GetFileNameWithoutExtension(t.Entry.Path),
                            LastModifiedTime = t.Entry.LastModified,
                            t.JumpListFile
                        };
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                })
                .Where(recentFile => recentFile != null)
                .OrderByDescending(recentFile => recentFile.LastModifiedTime)
                .ToArray()
                .FirstOrDefault(recentFile => PathEquals(recentFile.FileName, directory));

            // With no match all three tuple members are null; GetTitleFromTimeFilteredDirectory
            // tests Title for null to decide on its fallback.
            return (
                latestFile?.Title,
                latestFile?.FileName,
                latestFile?.LastModifiedTime
            );
        }

        private void PopulateCache(AutomaticDestinationWithTimestamp jumpListFile = null)
        {
            // A null argument means the whole folder is scanned under the age and ignore filters;
            // otherwise only that one file is read.
            var filesToLoad = GetModifiedFilesFromJumpListFolder(jumpListFile?.AutomaticDestination.SourceFile);

            foreach (var idFile in filesToLoad)
            {
                var cachedFile = _recentJumpListFileCache.GetValueOrDefault(idFile.Title);

                // A file is parsed only when it is new to the cache or was written after the time
                // stored with the cached copy.
                if (cachedFile == null || idFile.LastAccess > cachedFile.LastModifiedTime)
                {
                    var jumpList = new AutomaticDestination(idFile.Path);

                    _recentJumpListFileCache[idFile.Title] =
                        new AutomaticDestinationWithTimestamp(jumpList, idFile.LastAccess);
                }
            }

            // Remove old jump list files

            var outdatedFiles = _recentJumpListFileCache.Values
                .Where(IsOutdated)
                .Select(d => Path.GetFileNameWithoutExtension(d.AutomaticDestination.SourceFile))
                .ToArray();

            // Keys are first copied into an array because the dictionary cannot be changed while
            // its Values are being enumerated.
            foreach (var filename in outdatedFiles)
            {
                _recentJumpListFileCache.Remove(filename);
            }
        }

        /// <summary>
        /// A given path yields a one-element array stamped with its UTC last write time, with no
        /// age or ignore filter applied; otherwise matching files in the folder are listed and
        /// filtered.
        /// </summary>
        private FileEntry[] GetModifiedFilesFromJumpListFolder(string jumpListFilePath)
        {
            if (jumpListFilePath != null)
            {
                var info = new FileInfo(jumpListFilePath);

                return new[] { FileEntry.Create(jumpListFilePath, info.LastWriteTimeUtc) };
            }

            return new DirectoryInfo(
                    Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            @"Microsoft\Windows\Recent\AutomaticDestinations"
                        )
                )
                .EnumerateFiles("*.automaticDestinations-ms")
                .Select(f => FileEntry.Create(f.FullName, f.LastWriteTimeUtc))
                .Where(IsDateRelevant)
                .ToArray();
        }

        /// <summary>
        /// The flag is checked and set inside the same lock, so concurrent first calls still
        /// register only once.
        /// </summary>
        private void InitializeOnFirstCall()
        {
            lock (_lock)
            {
                if (_hasInitialized)
                {
                    return;
                }

                JumpListManager.RegisterProcess();
                _hasInitialized = true;
            }
        }

        /// <summary>
        /// True when path is the directory itself or names an item directly inside it. For C:\Docs:
        /// C:\Docs leaves remainder "" (true); C:\Docs\a.txt leaves \a.txt, one backslash (true);
        /// C:\Docs\sub\a.txt has two backslashes (false); C:\Docsx\a leaves x\a (false).
        /// </summary>
        internal static bool PathEquals(string path, string directory)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // This prefix test must pass before Substring, which needs path to be at least as long
            // as directory.
            if (!path.StartsWith(directory, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var remainder = path.Substring(directory.Length);

            if (remainder.StartsWith("\\") && remainder.IndexOf('\\') == remainder.LastIndexOf('\\'))
            {
                return true;
            }

            return remainder == string.Empty;
        }

        /// <summary>
        /// True when the stored time is more than three seconds before the current UTC time;
        /// entries are created from LastWriteTimeUtc values, so both sides are UTC.
        /// </summary>
        private bool IsOutdated(AutomaticDestinationWithTimestamp jl)
        {
            return jl.LastModifiedTime < DateTime.UtcNow.Subtract(_maximumJumpListFileAgeToCheckForRecentFiles);
        }

        /// <summary>
        /// Keeps a file written less than three seconds ago whose stem is not ignored: one written
        /// 2 s ago passes, one written 5 s ago does not.
        /// </summary>
        private bool IsDateRelevant(FileEntry jl)
        {
            return
                jl.LastAccess > DateTime.UtcNow.Subtract(_maximumJumpListFileAgeToCheckForRecentFiles)
                && !_ignoredProcessMonikers.Contains(jl.Title);
        }
    }
}
