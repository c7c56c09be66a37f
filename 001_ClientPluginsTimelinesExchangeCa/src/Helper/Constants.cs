using Exchange365WS;

namespace Helper
{
    /// <summary>
    /// The Exchange Web Services address and the calendar request's fixed parameters.
    /// </summary>
    public static class Constants
    {
        public const string Office365ExchangeServiceUrl = "https://outlook.office365.com/EWS/Exchange.asmx";
        /// <summary>
        /// Upper limit on calendar items asked for in one request.
        /// </summary>
        public const int MaxEntriesReturned = 1000;
        public const DistinguishedFolderIdNameType CalendarFolder = DistinguishedFolderIdNameType.calendar;
        /// <summary>
        /// Both traversals are Shallow: only items directly in the folder, not soft-deleted or
        /// associated ones.
        /// </summary>
        public const ItemQueryTraversalType ParameterTraversalType = ItemQueryTraversalType.Shallow;
        public const ItemQueryTraversalType ParameterItemQueryTraversalType = ItemQueryTraversalType.Shallow;
        public const DefaultShapeNamesType ParameterBaseShape = DefaultShapeNamesType.AllProperties;
    }
}
