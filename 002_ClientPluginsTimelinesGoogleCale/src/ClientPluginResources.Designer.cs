namespace ClientPlugins.Timelines.GoogleCalendar {
    using System.Globalization;
    using System.Resources;

    internal class ClientPluginResources {

        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new ResourceManager("ClientPlugins.Timelines.GoogleCalendar.ClientPluginResources", typeof(ClientPluginResources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string RequiredFieldMsg => ResourceManager.GetString("RequiredFieldMsg", Culture);
    }
}
