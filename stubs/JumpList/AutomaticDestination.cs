// Stand-in for the jump-list library, which is not served. A reader of the binary jump-list format
// would outgrow its callers, so this one reads a jump-list file as a plain text listing: one entry
// a line, its last-modified time (ISO 8601) and its path, separated by a TAB.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JumpList.Automatic
{
    public class DestListEntry
    {
        public string Path { get; set; }
        public DateTimeOffset LastModified { get; set; }
    }

    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile)
        {
            SourceFile = sourceFile;
            DestListEntries = File.ReadAllLines(sourceFile)
                .Select(line => line.Split('\t', 2))
                .Where(fields => fields.Length == 2)
                .Select(fields => new DestListEntry
                {
                    LastModified = DateTimeOffset.Parse(fields[0], CultureInfo.InvariantCulture),
                    Path = fields[1]
                })
                .ToArray();
        }

        public string SourceFile { get; }

        public DestListEntry[] DestListEntries { get; }
    }
}

namespace JumpList
{
    public static class JumpListManager
    {
        /// <summary>The real library prepares the process to read jump lists; plain text needs nothing.</summary>
        public static void RegisterProcess()
        {
        }
    }
}
