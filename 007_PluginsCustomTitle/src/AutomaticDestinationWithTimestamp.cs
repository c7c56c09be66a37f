using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// A jump list with the UTC write time of its file when it was read.
    /// </summary>
    public class AutomaticDestinationWithTimestamp
    {
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime lastModifiedTime)
        {
            AutomaticDestination = automaticDestination;
            LastModifiedTime = lastModifiedTime;
        }

        public AutomaticDestination AutomaticDestination { get; }

        public DateTime LastModifiedTime { get; }
    }
}
