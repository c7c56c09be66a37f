using System;
using System.IO;
using System.Linq;

namespace Plugins.CustomTitle
{
    public partial class JumpListRecentFileRetriever
    {
        /// <summary>
        /// The newest file opened directly in the directory within the last few seconds, from the
        /// jump lists; all null while disabled or when there is none. The jump list that gave the
        /// file is remembered under jumpListHashId and read first next time.
        /// </summary>
        public (string Title, string FileName, DateTimeOffset? LastModifiedTime) GetRecentFileFromDirectory(
            int jumpListHashId,
            string directory
        )
        {
            if (!IsEnabled)
            {
                return default;
            }

            InitializeOnFirstCall();

            lock (_lock)
            {
                var targetJumpListFile = GetIdForDocumentsWithRecentlyAccessedFiles(jumpListHashId);
                var result = targetJumpListFile != null
                    ? GetTitleFromTimeFilteredDirectory(targetJumpListFile, directory)
                    : GetTitleFromCacheOrCurrentDirectory(directory);

                if (result.Title == null || result.LastModifiedTime < DateTimeOffset.UtcNow - _maximumRecentFileAgeToReturn)
                {
                    return default;
                }

                var jumpListFile = _recentJumpListFileCache.Values.First(d =>
                    d.AutomaticDestination.DestListEntries.Any(entry => entry.Path == result.FileName));
                _cachedResults[jumpListHashId] = Path.GetFileNameWithoutExtension(jumpListFile.AutomaticDestination.SourceFile);

                return result;
            }
        }

        public void InvalidateCache()
        {
            lock (_lock)
            {
                _recentJumpListFileCache.Clear();
            }
        }
    }
}
