namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.ServiceModel;
	using Exchange365WS;
	using Helper;
	
	/// <summary>
	/// This class handles the connection to MS Exchange 365 and provides simple methods for retreiving the meeting 
	/// information from the 'Calendar' folder of the signed in user's inbox.
	/// </summary>
	public class ExchangeCalendarService
	{
		/// <summary>
		/// Gets the calendar items between the given time frame.
		/// </summary>
		/// <param name="from">DateTime from</param>
		/// <param name="to">DateTime to</param>
		/// <returns>Enumerable of the calendar item tupe</returns>
		public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
		{
			// Setup the service connection
			const string uri = Constants.Office365ExchangeServiceUrl;
			// Transport mode sends Basic credentials over HTTPS only, so the service URL must use
			// https or endpoint creation fails.
			var binding = new BasicHttpBinding
			{
				Security = new BasicHttpSecurity
				{
					Mode = BasicHttpSecurityMode.Transport,
					Transport = new HttpTransportSecurity
					{
						ClientCredentialType = HttpClientCredentialType.Basic
					}
				}
			};
			var endpointAddress = new EndpointAddress(new Uri(uri));
			var client = new ExchangeServicePortTypeClient(binding, endpointAddress);
			client.ClientCredentials.UserName.UserName = username;
			client.ClientCredentials.UserName.Password = password;
			// Setup the calendar view request parameters
			var calendarView = new CalendarViewType
			{
				StartDate = from,
				EndDate = to,
				MaxEntriesReturned = Constants.MaxEntriesReturned,
				MaxEntriesReturnedSpecified = true
			};

			// Get the calendar items; the channel is closed after the call, or aborted when it failed
			try
			{
				var items = GetAppointmentsFromFolder(client, calendarView);
				client.Close();
				return items;
			}
			catch
			{
				client.Abort();
				throw;
			}
		}

		/// <summary>
		/// Generic method to retrieve the calendar items from the given calendar view.
		/// </summary>
		/// <param name="client">ExchangeServicePortTypeClient</param>
		/// <param name="calendarView">CalendarViewType</param>
		/// <returns>IEnumerable of CalendarItemType</returns>
		private static IEnumerable<CalendarItemType> GetAppointmentsFromFolder(ExchangeServicePortTypeClient client, CalendarViewType calendarView)
		{
			// Only Success counts; warnings are treated the same as errors and throw below.
			const ResponseClassType success = ResponseClassType.Success;

			// Build the request
			var findItemRequest = new FindItemType
			{
				ParentFolderIds = new BaseFolderIdType[] {new DistinguishedFolderIdType()},
				Item = calendarView
			};
			((DistinguishedFolderIdType)findItemRequest.ParentFolderIds[0]).Id = Constants.CalendarFolder;
			// Traversal, base shape and query traversal all come from Constants; changing one can
			// change which items or fields the server returns.
			findItemRequest.Traversal = Constants.ParameterTraversalType;

			var itemResponseShape = new ItemResponseShapeType
			{
				BaseShape = Constants.ParameterBaseShape
			};
			findItemRequest.ItemShape = itemResponseShape;

			// Execute the request on the server
			var findItemResponse = client.FindItem(new FindItemRequest(null, null, null, null,
				Constants.ParameterItemQueryTraversalType, 
				null, findItemRequest));
			// Only the first response message is checked, because this request names a single
			// parent folder.
			if (findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != success)
			{
				throw new Exception(
					$"{findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode} - {findItemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
			}

			// Retrieve the calendar items in the calendar view
			var arr = (ArrayOfRealItemsType) ((FindItemResponseMessageType) findItemResponse.FindItemResponse1
				.ResponseMessages.Items[0]).RootFolder.Item;
			// A view with no meetings yields null Items, which is turned into an empty array so
			// callers never see null.
			return arr.Items == null ? new CalendarItemType[] { } : arr.Items.Cast<CalendarItemType>();
		}
	}
}
