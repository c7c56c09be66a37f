/*
 * Stores a timeline's calendar list and category setting in its property bag under fixed keys.
 * Reading a missing value writes a default back, so the key exists after the first read.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                // The property bag key is "CalendarsToUse", which differs from the property name.
                var value = GetPropertyValueOrDefault<List<OutlookCalendar>>("CalendarsToUse");
                if (value == null)
                {
                    // When nothing is stored, an empty list is saved through the setter and
                    // returned.
                    value = OutlookCalendars = new List<OutlookCalendar>();
                }
                return value;
            }
            set
            {
                Properties["CalendarsToUse"] = value;
            }
        }
        public bool UseCategories
        {
            get
            {
                bool? categories = GetPropertyValueOrDefault<bool?>("UseCategories");
                // A missing value defaults to true, and that default is stored through the setter.
                return categories.HasValue ? categories.Value : UseCategories = true;
            }
            set
            {
                Properties["UseCategories"] = value;
            }
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
