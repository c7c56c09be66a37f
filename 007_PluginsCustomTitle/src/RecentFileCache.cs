/*
 * Holds at most one found document, tied to a window handle, and counts failed jump list lookups.
 * GetOrClearFromCache returns the document while the handle matches and the base Compare accepts
 * the application; otherwise it drops the document and resets the count.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        internal class CachedDocument : DocumentCache
        {
            public IntPtr Handle { get; set; }

            public CachedDocument(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption option)
                : base(applicationInfo, documentInfo, option)
            {
                Handle = applicationInfo.WindowHandle;
            }

            /// <summary>
            /// False when the base entry is invalid or the window handle differs; only for the same
            /// handle does the base Compare decide.
            /// </summary>
            public bool Matches(ApplicationInfo applicationInfo)
            {
                if (!IsValid)
                {
                    return false;
                }

                if (applicationInfo.WindowHandle.Equals(Handle))
                {
                    return Compare(applicationInfo);
                }

                return false;
            }
        }

        private CachedDocument _recentFile = null;

        /// <summary>
        /// Reset to zero only when GetOrClearFromCache drops a cached document.
        /// </summary>
        public int _retryCount;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            _recentFile = new CachedDocument(
                    applicationInfo,
                    documentInfo,
                    DocumentCacheOption.BindToWindowProcess);
        }

        public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_recentFile != null)
            {
                if (_recentFile.Matches(applicationInfo))
                {
                    return _recentFile.Document;
                }

                _recentFile = null;

                _retryCount = 0;
            }

            return null;
        }

        /// <summary>
        /// Each counting call clears the cached document and adds one; the result is true once the
        /// count passes three, so starting from 0 the fourth call returns true. Passing false reads
        /// the state without changing it.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _recentFile = null;
                _retryCount++;
            }

            return _retryCount > 3;
        }
    }
}
