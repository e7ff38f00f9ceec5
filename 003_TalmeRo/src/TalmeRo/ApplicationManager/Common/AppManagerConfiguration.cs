namespace TalmeRo.ApplicationManager.Common {
    public class AppManagerConfiguration : IAppManagerConfiguration {
        public const string EventLogSourceName = "TalmeRo Application Manager";
        public const string EventLogName = "Application";

        /// <summary>
        /// The configuration of the services installed without settings.
        /// </summary>
        public static AppManagerConfiguration Instance { get; } = new AppManagerConfiguration(string.Empty);

        /// <summary>
        /// Every name and id takes the settings text in, so that two configurations never share a
        /// service, mutex, pipe or port.
        /// </summary>
        /// <param name="settings">The text given after the command; may be null or empty.</param>
        public AppManagerConfiguration(string settings) {
            bool hasSettings = !string.IsNullOrWhiteSpace(settings);
            string suffix = hasSettings ? "_" + settings.Trim() : string.Empty;
            string displaySuffix = hasSettings ? $" ({settings.Trim()})" : string.Empty;

            ServiceShortName = "TalmeRoAppManager" + suffix;
            ServiceLongName = "TalmeRo Application Manager" + displaySuffix;
            LegacyServiceShortName = "TalmeRoAppManagerLegacy" + suffix;
            LegacyServiceLongName = "TalmeRo Application Manager Legacy Support" + displaySuffix;
            ServiceGuid = "31a8dcc9-cf24-483c-af67-cb7dbe248569" + suffix;
            LegacyServiceGuid = "c5a61edb-70cc-4a3b-8761-0ff42b7f285a" + suffix;
            ServerPipeName = "TalmeRo.ApplicationManager" + suffix;
            LegacyServerObjectUrl = "AppManager" + suffix + ".rem";
        }

        public string ServiceShortName { get; }
        public string ServiceLongName { get; }
        public string LegacyServiceShortName { get; }
        public string LegacyServiceLongName { get; }
        public string ServiceGuid { get; }
        public string LegacyServiceGuid { get; }
        public string ServerPipeName { get; }
        public string LegacyServerObjectUrl { get; }
    }
}
