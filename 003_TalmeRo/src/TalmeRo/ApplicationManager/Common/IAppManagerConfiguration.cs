namespace TalmeRo.ApplicationManager.Common {
    /// <summary>
    /// The names and ids that the services and their clients read of a configuration.
    /// </summary>
    public interface IAppManagerConfiguration {
        string ServiceShortName { get; }
        string LegacyServiceShortName { get; }

        /// <summary>Names the single-instance mutex of the service.</summary>
        string ServiceGuid { get; }

        /// <summary>Names the single-instance mutex and the IPC port of the legacy service.</summary>
        string LegacyServiceGuid { get; }

        string ServerPipeName { get; }
        string LegacyServerObjectUrl { get; }
    }
}
