namespace ClientPlugins.Timelines.OutlookCalendar.Properties {
    using System.Globalization;
    using System.Resources;

    internal class Resources {

        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new ResourceManager("ClientPlugins.Timelines.OutlookCalendar.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string DEFAULT_OUTLOOK_NAME => ResourceManager.GetString("DEFAULT_OUTLOOK_NAME", Culture);

        internal static string ERROR_OUTLOOK_NOT_INSTALLED => ResourceManager.GetString("ERROR_OUTLOOK_NOT_INSTALLED", Culture);
    }
}
