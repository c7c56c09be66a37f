using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Turns a window's title into a document by the user's rules in the settings file.
    /// </summary>
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        /// <summary>
        /// Matched ignoring case, so Folder:PATH also selects the jump-list lookup.
        /// </summary>
        private const string FolderPrefix = "folder:";

        public const string DefaultFileContent =
            "# Custom title rules, one a line: PROCESS | TITLE PATTERN | DOCUMENT\r\n" +
            "# PROCESS is the process name, TITLE PATTERN a regular expression that the window title\r\n" +
            "# must match (case is ignored in both), DOCUMENT the document, where $1, $2... stand for\r\n" +
            "# the pattern's groups. A DOCUMENT of folder:PATH gives the newest file opened directly\r\n" +
            "# in that folder. The first matching rule wins. Examples:\r\n" +
            "# notepad | ^(.*) - Notepad$ | $1\r\n" +
            "# explorer | ^(.*)$ | folder:$1\r\n";

        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly RecentFileCache _recentFileCache = new RecentFileCache();
        private (string Process, Regex Title, string Document)[] _rules = Array.Empty<(string, Regex, string)>();
        /// <summary>
        /// For a missing file GetLastWriteTimeUtc returns a fixed early time, never
        /// default(DateTime), so the first call always reads.
        /// </summary>
        private DateTime _rulesWriteTime;
        private (IntPtr Handle, string Title) _lastWindow;

        public CustomTitleRetreiver(string rootPluginDirectory, string temporaryDirectory, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            SettingsFilePath = Path.Combine(rootPluginDirectory, "CustomTitle.txt");
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        }

        public string SettingsFilePath { get; }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            // A null title is matched as empty text, so a pattern such as ^$ can still match.
            var title = application.WindowTitle ?? string.Empty;
            // The first rule in file order wins. The process name is compared ignoring case.
            var rule = ReadRules().FirstOrDefault(r =>
                string.Equals(r.Process, application.ProcessName, StringComparison.OrdinalIgnoreCase) && r.Title.IsMatch(title));
            // No match gives the default tuple, whose Title is null.
            if (rule.Title == null)
            {
                return null;
            }

            // Group references are expanded from the match: the title "a.txt - Notepad" with ^(.*)
            // - Notepad$ and $1 gives "a.txt".
            var document = rule.Title.Match(title).Result(rule.Document);
            if (!document.StartsWith(FolderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return new DocumentInfo { Name = document };
            }

            // A new window or title gets fresh jump-list retries.
            if (_lastWindow != (application.WindowHandle, application.WindowTitle))
            {
                _lastWindow = (application.WindowHandle, application.WindowTitle);
                _recentFileCache._retryCount = 0;
            }

            var cached = _recentFileCache.GetOrClearFromCache(application);
            if (cached != null || _recentFileCache.CheckJumpListFileRetryExceeded(false))
            {
                return cached;
            }

            var recentFile = _jumpListRecentFileRetriever.GetRecentFileFromDirectory(
                application.ProcessName.ToLowerInvariant().GetHashCode(),
                document.Substring(FolderPrefix.Length).Trim());
            if (recentFile.Title == null)
            {
                _recentFileCache.CheckJumpListFileRetryExceeded();
                return null;
            }

            var documentInfo = new DocumentInfo { Name = recentFile.Title, Path = recentFile.FileName };
            // Only a found file is cached.
            _recentFileCache.Cache(application, documentInfo);
            return documentInfo;
        }

        /// <summary>
        /// The rules of the settings file, read again when the file was written since; none while
        /// there is no file.
        /// </summary>
        private (string Process, Regex Title, string Document)[] ReadRules()
        {
            var writeTime = File.GetLastWriteTimeUtc(SettingsFilePath);
            if (writeTime != _rulesWriteTime)
            {
                // A rule needs two separate bars, and lines starting with # after any spaces are
                // comments. The pattern lies between the first and last bar, so it may hold bars
                // itself: "notepad | a|b | x" gives the pattern "a|b". A bad pattern throws
                // ArgumentException before the write time below is stored, so the file is parsed
                // again on every call.
                _rules = File.Exists(SettingsFilePath)
                    ? File.ReadAllLines(SettingsFilePath)
                        .Where(line => !line.TrimStart().StartsWith("#") && line.IndexOf('|') < line.LastIndexOf('|'))
                        .Select(line => (
                            line.Substring(0, line.IndexOf('|')).Trim(),
                            new Regex(line.Substring(line.IndexOf('|') + 1, line.LastIndexOf('|') - line.IndexOf('|') - 1).Trim(), RegexOptions.IgnoreCase),
                            line.Substring(line.LastIndexOf('|') + 1).Trim()))
                        .ToArray()
                    : Array.Empty<(string, Regex, string)>();
                _rulesWriteTime = writeTime;
            }

            return _rules;
        }

        public void Dispose()
        {
            // Disposing clears the cache of the retriever passed to the constructor.
            _jumpListRecentFileRetriever.InvalidateCache();
        }
    }
}
