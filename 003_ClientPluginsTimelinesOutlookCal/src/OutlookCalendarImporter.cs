/*
 * Reads appointments from the mail client's COM object model through late-bound calls and turns
 * them into activities, and lists account calendars a user can pick. GetEvents attaches to a
 * running client or starts one, turns mail categories into groups, then walks each requested
 * calendar's items between from and to, grouping each item by category or by subject. Every COM
 * reference it holds is released, either in the loop once used or in the finally block.
 * GetAllCalendarFolders starts a new client instance and lets AddAccountFolders recurse through
 * accounts and their delivery stores. All property reads and method calls go through invoke.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ClientPlugins.Timelines.OutlookCalendar.Properties;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one activity per kept appointment across all given calendars, with times clipped
        /// to from..to; dayStartShift only affects which all-day events are kept.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // All references are declared before the try so the finally block can release
            // whichever ones were obtained before a failure.
            object outlookApplication = null, calendarSharing = null, outlookNamespace = null, folder = null, folderItems = null, filteredItems = null, appointmentItem = null;
            try
            {
                try
                {
                    try
                    {
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException ex)
                    {
                        // A FileNotFoundException whose message lacks the resource text is
                        // rethrown; otherwise it is logged and the lookup is tried once more.
                        if (!ex.Message.Contains(Resources.ERROR_OUTLOOK_NOT_INSTALLED))
                            throw;
                        ApplicationLog.WriteError(ex);
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    ApplicationLog.WriteError(ex);
                    // A COMException from either lookup attempt falls back to creating a new
                    // client instance.
                    outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // Only used below to open calendars whose id is set.
                calendarSharing = invoke(outlookApplication, "CalendarSharing", System.Reflection.BindingFlags.GetProperty);
                var result = new List<Activity>();
                var outlookGroups = new OutlookGroups();
                outlookNamespace = invoke(outlookApplication, "GetNamespace", System.Reflection.BindingFlags.InvokeMethod, new object[] { "MAPI" });

                try
                {
                    // Reading categories is optional: a COMException here skips the rest of the
                    // category groups and import continues without them.
                    var categories = (System.Collections.IEnumerable)invoke(outlookNamespace, "Categories", System.Reflection.BindingFlags.GetProperty);
                    foreach (object category in categories)
                    {
                        var outlookGroup = getNewGroup();
                        outlookGroup.DisplayName = invoke(category, "Name", System.Reflection.BindingFlags.GetProperty).ToString();
                        outlookGroup.DisplayKey = outlookGroup.DisplayName;
                        outlookGroup.Color = OutlookGroups.MapOutlookColorToColor((int)invoke(category, "Color", System.Reflection.BindingFlags.GetProperty));
                        // The category name serves as display key and source id alike.
                        outlookGroup.SourceId = outlookGroup.DisplayName;
                        outlookGroups.Add(outlookGroup);
                    }

                    Marshal.ReleaseComObject(categories);

                }
                catch (COMException)
                {
                }

                // The filter compares only short dates in the current culture's format, so items
                // on the boundary days pass and are checked precisely further down.
                string filter = "(Start <= \"" + to.ToString("d") + "\" And End >= \"" + from.ToString("d") + "\")";

                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A null id reads the client's default folder through GetDefaultFolder; any
                    // other id opens the shared calendar with that id, which is an SMTP address
                    // when it came from AddAccountFolders.
                    if (outlookCalendar.OutlookCalendarId == null)
                    {
                        folder = invoke(outlookNamespace, "GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, 9);
                    }
                    else
                    {
                        folder = invoke(calendarSharing, "GetSharedCalendar", System.Reflection.BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                    }
                    folderItems = invoke(folder, "Items", System.Reflection.BindingFlags.InvokeMethod);

                    // A fresh group built from the calendar's name and color is set as the default
                    // group for each calendar in turn, replacing the one set for the previous
                    // calendar.
                    var group = getNewGroup();
                    group.Color = outlookCalendar.Color;
                    group.DisplayName = outlookCalendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.SourceId = outlookCalendar.OutlookCalendarId;
                    outlookGroups.SetDefaultGroup(group);

                    // Sorting by start and setting IncludeRecurrences before Restrict is the order
                    // in which recurring appointments are expanded into separate occurrences;
                    // changing the order leaves only the series items.
                    invoke(folderItems, "Sort", System.Reflection.BindingFlags.InvokeMethod, "[Start]", false);
                    invoke(folderItems, "IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, true);
                    // Items.Restrict applies the filter.
                    filteredItems = invoke(folderItems, "Restrict", System.Reflection.BindingFlags.InvokeMethod, filter);

                    // GetFirst and GetNext walk the restricted items; a null item ends the loop.
                    appointmentItem = invoke(filteredItems, "GetFirst", System.Reflection.BindingFlags.InvokeMethod);

                    // Subject groups are rebuilt for each calendar, so the same subject in two
                    // calendars yields two group objects.
                    var appointmentItemGroups = new Dictionary<string, Group>();

                    while (appointmentItem != null)
                    {
                        var start = (DateTime)invoke(appointmentItem, "Start", System.Reflection.BindingFlags.GetProperty);
                        var end = (DateTime)invoke(appointmentItem, "End", System.Reflection.BindingFlags.GetProperty);
                        var allDayEvent = (bool)invoke(appointmentItem, "AllDayEvent", System.Reflection.BindingFlags.GetProperty);

                        // A timed item is kept only when it overlaps from..to and has a positive
                        // length, so a zero-length item is dropped; an all-day item is kept when
                        // its start, after FromUnshiftedDateTime, is not after
                        // from.AsStartDate(dayStartShift).
                        if ((allDayEvent == false && start <= to && end >= from && start < end) || (allDayEvent == true && start.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)))
                        {

                            var subject = invoke(appointmentItem, "Subject", System.Reflection.BindingFlags.GetProperty).ToString();
                            var location = invoke(appointmentItem, "Location", System.Reflection.BindingFlags.GetProperty).ToString();
                            var entryId = invoke(appointmentItem, "EntryID", System.Reflection.BindingFlags.GetProperty).ToString();
                            var body = invoke(appointmentItem, "Body", System.Reflection.BindingFlags.GetProperty).ToString();

                            var activity = getNewActivity();
                            activity.SourceId = entryId;
                            // Subject "Review" with location "Room 2" gives "Review (Room 2) "
                            // with a trailing space; an empty location leaves the subject alone.
                            activity.DisplayName = subject + (!string.IsNullOrEmpty(location) ? " (" + location + ") " : "");
                            var entryCategory = invoke(appointmentItem, "Categories", System.Reflection.BindingFlags.GetProperty).ToString();

                            if (useCategories)
                            {
                                // The group comes from the category string of the item as read
                                // from the client.
                                activity.Group = outlookGroups.GetGroup(entryCategory);
                            }
                            else
                            {
                                // Keys are lowercased, so "Standup" and "standup" share one group,
                                // named and colored after whichever spelling was seen first.
                                var key = subject;
                                if (!appointmentItemGroups.ContainsKey(key.ToLower()))
                                {
                                    var itemGroup = getNewGroup();
                                    itemGroup.DisplayName = key;
                                    itemGroup.DisplayKey = itemGroup.DisplayName;
                                    // The color is derived from the subject text.
                                    itemGroup.Color = RandomColorGenerator.GetRandomColor(key);
                                    itemGroup.SourceId = key;
                                    appointmentItemGroups.Add(key.ToLower(), itemGroup);
                                }
                                activity.Group = appointmentItemGroups[key.ToLower()];
                            }

                            activity.AdditionalData = body;
                            // An all-day item covers the whole requested range and is marked
                            // inactive.
                            if (allDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed items are clipped to the range: with from 09:00, to 17:00
                                // and an item 08:00 to 10:00, the activity runs 09:00 to 10:00.
                                activity.StartTime = from > start ? from : start;
                                activity.EndTime = to < end ? to : end;
                            }
                            result.Add(activity);
                        }

                        // Each item is released before fetching the next so COM references do not
                        // pile up during the loop; once released it is not released again below.
                        Marshal.ReleaseComObject(appointmentItem);
                        appointmentItem = null;
                        appointmentItem = invoke(filteredItems, "GetNext", System.Reflection.BindingFlags.InvokeMethod);
                    }
                    Marshal.ReleaseComObject(filteredItems);
                    Marshal.ReleaseComObject(folderItems);
                    Marshal.ReleaseComObject(folder);
                    // Nulling them keeps the finally block from releasing these objects a second
                    // time.
                    filteredItems = folderItems = folder = null;
                }

                return result.ToArray();
            }
            finally
            {
                // The objects still held, the application last, are released even when reading
                // fails, so no extra reference is left on the mail client.
                foreach (var comObject in new[] { appointmentItem, filteredItems, folderItems, folder, outlookNamespace, calendarSharing, outlookApplication })
                    if (comObject != null)
                        Marshal.ReleaseComObject(comObject);
            }
        }

        /// <summary>
        /// Always starts a new client instance rather than attaching to a running one as GetEvents
        /// does, and returns the calendars found across all accounts.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookApplication = null;
            try
            {
                outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                // GetNamespace is a method that takes the namespace type, as in GetEvents.
                var outlookNamespace = invoke(outlookApplication, "GetNamespace", System.Reflection.BindingFlags.InvokeMethod, new object[] { "MAPI" });
                // The session is the first object whose accounts are read, at level 0 with an
                // empty name prefix.
                var operationSource = invoke(outlookNamespace, "Session", System.Reflection.BindingFlags.GetProperty);
                var collection = new List<OutlookCalendarFolder>();
                AddAccountFolders(collection, "", operationSource, 0);
                Marshal.ReleaseComObject(outlookNamespace);
                Marshal.ReleaseComObject(operationSource);
                return collection;
            }
            finally
            {
                if (outlookApplication != null)
                    Marshal.ReleaseComObject(outlookApplication);
            }
        }

        /// <summary>
        /// Adds an entry for each account whose AccountType is 1, named after the chain of account
        /// names above it joined with ": " and identified by its SMTP address. It recurses into
        /// each account's delivery store when the account type is 1 or level is at most 1. With
        /// root "A" and account "B" the entry is "A: B". A failure reading a store's accounts
        /// inside a recursive call is caught and logged by the caller's per-account handler; at the
        /// top level it propagates.
        /// </summary>
        static void AddAccountFolders(List<OutlookCalendarFolder> collection, string root, object operationSource, int level)
        {
            var accounts = (System.Collections.IEnumerable)invoke(operationSource, "Accounts", System.Reflection.BindingFlags.GetProperty);
            // Each account of the collection is read once; per-account errors are logged and
            // skipped.
            foreach (object account in accounts)
                try
                {
                    object accountType = invoke(account, "AccountType", System.Reflection.BindingFlags.GetProperty);
                    object displayName = invoke(account, "DisplayName", System.Reflection.BindingFlags.GetProperty);
                    if ((int)accountType == 1)
                    {
                        object smtpAddress = invoke(account, "SmtpAddress", System.Reflection.BindingFlags.GetProperty);
                        collection.Add(new OutlookCalendarFolder() { Name = string.IsNullOrEmpty(root) ? displayName.ToString() : root + ": " + (displayName != null ? displayName.ToString() : null), Id = smtpAddress.ToString() });
                    }
                    object deliveryStore = invoke(account, "DeliveryStore", System.Reflection.BindingFlags.GetProperty);
                    if ((int)accountType == 1 || level <= 1)
                        AddAccountFolders(collection, string.IsNullOrEmpty(root) ? displayName.ToString() : root + ": " + (displayName != null ? displayName.ToString() : null), deliveryStore, level + 1);
                    Marshal.ReleaseComObject(deliveryStore);
                }
                catch (System.Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // The account is released whether or not reading it failed.
                    Marshal.ReleaseComObject(account);
                }
            Marshal.ReleaseComObject(accounts);
        }

        /// <summary>
        /// Calls a member by name through Type.InvokeMember, so no compile-time interop types are
        /// needed; an explicit object[] argument, as passed for GetNamespace, becomes the parameter
        /// array itself.
        /// </summary>
        static object invoke(object obj, string name, System.Reflection.BindingFlags flags, params object[] parameterArray)
        {
            return obj.GetType().InvokeMember(name, flags, null, obj, parameterArray);
        }
    }
}
