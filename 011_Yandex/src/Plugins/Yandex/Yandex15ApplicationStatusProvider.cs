/*
 * Gives an application status only for processes that pass RangeChecks and returns null for any
 * other process. Inside that range, the window's UI Automation class name decides the status. A
 * class name that differs from a resource-table string gives Other, while a matching name, an
 * empty name or a missing element gives Idle.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using UIAComWrapper;

namespace Plugins.Yandex
{
    public class Yandex15ApplicationStatusProvider : IApplicationStatusProvider
    {
        /// <summary>
        /// Returns true only when the element exists and its class name is non-empty and not equal,
        /// ignoring case, to the stored string.
        /// </summary>
        private static bool GetIsFullscreen(IntPtr handle)
        {
            AutomationElement element = AutomationElement.FromHandle(handle);
            if (element == null)
            {
                return false;
            }

            AutomationElement.AutomationElementInformation information = element.Current;
            if (string.IsNullOrEmpty(information.ClassName))
            {
                return false;
            }

            return !string.Equals(information.ClassName, ResourceStrings.GetString(32940), StringComparison.OrdinalIgnoreCase);
        }

        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
        {
            if (!RangeChecks.MatchesRange(process.ProcessName, process.CompanyName, process.ProductMajorVersion))
            {
                return null;
            }

            return GetIsFullscreen(windowHandle) ? ApplicationStatus.Other : ApplicationStatus.Idle;
        }
    }
}
