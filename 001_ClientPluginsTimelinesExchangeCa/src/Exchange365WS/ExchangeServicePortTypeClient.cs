using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The WCF client of Exchange Web Services, with only the operation, types and members that
// LegacyApi/ExchangeCalendarService uses.
namespace Exchange365WS
{
    internal static class Namespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    /// <summary>
    /// Request and response elements are in the messages namespace; the EWS item and folder types
    /// use the types namespace.
    /// </summary>
    [ServiceContract(Namespace = Namespaces.Messages)]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// A ReplyAction of "*" accepts the reply whatever its action header. SupportFaults lets
        /// SOAP faults be read with the XmlSerializer, like the rest of the contract.
        /// </summary>
        [OperationContract(Action = Namespaces.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// Unwrapped: the FindItem element is the SOAP body itself, with no operation wrapper around
    /// it.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageBodyMember(Namespace = Namespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        /// <summary>
        /// The impersonation, security context, culture, server version and precision headers are
        /// not sent; the traversal is the request's.
        /// </summary>
        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture,
            object requestServerVersion, ItemQueryTraversalType traversal, object dateTimePrecision, FindItemType findItem)
        {
            // findItem must not be null. Its Traversal is set next, on the caller's own object,
            // replacing any value already there.
            FindItem = findItem;
            FindItem.Traversal = traversal;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// A field cannot share its class's name, so the element name is given here.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Namespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage elements are read, and each becomes a
        /// FindItemResponseMessageType.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlType(Namespace = Namespaces.Messages)]
    [XmlInclude(typeof(FindItemResponseMessageType))]
    public class ResponseMessageType
    {
        public string MessageText { get; set; }
        public string ResponseCode { get; set; }

        /// <summary>
        /// Read from an attribute. A value other than the three below fails deserialization.
        /// </summary>
        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class FindItemParentType
    {
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements are kept. These types have no members, so items are read
        /// without any of their child elements.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    [XmlInclude(typeof(CalendarItemType))]
    public class ItemType
    {
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarItemType : ItemType
    {
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape { get; set; }

        [XmlElement("CalendarView", typeof(CalendarViewType))]
        public object Item { get; set; }

        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Namespaces.Types)]
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        /// <summary>
        /// Always written, since it has no Specified companion; the default is Shallow.
        /// </summary>
        [XmlAttribute]
        public ItemQueryTraversalType Traversal { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    [XmlType(Namespace = Namespaces.Types)]
    [XmlInclude(typeof(DistinguishedFolderIdType))]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// Lowercase because the enum name is the text sent: calendar.
        /// </summary>
        calendar
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarViewType
    {
        /// <summary>
        /// XmlSerializer writes the offset by the DateTime's Kind: Utc adds Z, Local the local
        /// offset, Unspecified none.
        /// </summary>
        [XmlAttribute]
        public System.DateTime StartDate { get; set; }

        [XmlAttribute]
        public System.DateTime EndDate { get; set; }

        [XmlAttribute]
        public int MaxEntriesReturned { get; set; }

        /// <summary>
        /// By XmlSerializer convention MaxEntriesReturned is written only while this is true. Left
        /// false, no cap is sent, whatever the value.
        /// </summary>
        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified { get; set; }
    }
}
