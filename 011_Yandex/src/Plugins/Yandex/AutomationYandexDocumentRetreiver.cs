/*
 * Finds a browser window's page address by walking a fixed UI Automation path and returns it as a
 * DocumentInfo. The constructor builds the path once. Each call to GetDocumentFromProcess walks
 * that path from the given window handle. It turns the Uri it finds into the full URI, the host
 * and an authority string from the resource table, or it returns null when no Uri is found.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Plugins.Common;
using UIAComWrapper;

namespace Plugins.Yandex
{
    public class AutomationYandexDocumentRetreiver : IAutomationDocumentRetreiver
    {
        private readonly AutomationUrlRetreiverHelper helper = new AutomationUrlRetreiverHelper();
        private readonly AutomationPath path;

        public AutomationYandexDocumentRetreiver()
        {
            var rules = new AutomationNodeRule[]
                            {
                                new AutomationNodeRule(ControlType.Custom, null),
                                new AutomationNodeRule(ControlType.Custom, null),
                                new AutomationNodeRule(ControlType.Custom, null),
                                new AutomationNodeRule(ControlType.ToolBar, null),
                                new AutomationNodeRule(ControlType.Group, null)
                            };
            this.path = new AutomationPath(rules, true);
        }

        public DocumentInfo GetDocumentFromProcess(System.IntPtr windowHandle)
        {
            var uri = this.path.GetUriFromWindow(windowHandle);
            if (uri != null)
            {
                var document = new DocumentInfo();
                document.FullUri = uri.ToString();
                document.Domain = uri.Host;
                // The authority is the same resource-table string for every document, whatever the
                // URI.
                document.Authority = ResourceStrings.GetString(32949);

                return document;
            }

            return null;
        }

        /// <summary>
        /// Reports a match for any handle without inspecting the window.
        /// </summary>
        public bool TestRules(System.IntPtr windowHandle)
        {
            return true;
        }
    }
}
