using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using TalmeRo.ApplicationManager.Common;
using Microsoft.Win32;

namespace TalmeRo.ApplicationManager.Service
{
    public static class Program
    {
        /// <summary>
        /// Parsed case-insensitively from the first command-line argument.
        /// </summary>
        private enum CommandArgument
        {
            Install,
            Uninstall,
            Run,
            RunLegacy,
            ConfigureServices
        }

        public static void Main( string[] args )
        {
            EventLog.WriteEntry( AppManagerConfiguration.EventLogSourceName, $"Executing App Manager Program. args='{string.Join( " ", args )}'", EventLogEntryType.Information );
            CommandArgument command = CommandArgument.Run;
            string settings = string.Empty;
            try
            {
                // With no arguments the mode is RunLegacy. This matches the legacy ImagePath,
                // which ConfigureServices writes with no arguments when settings are blank. An
                // unknown command name makes Enum.Parse throw, and the usage text is shown.
                command = (args?.Length > 0) ? (CommandArgument)Enum.Parse( typeof( CommandArgument ), args[ 0 ], true ) : CommandArgument.RunLegacy;
                settings = string.Empty;
                if ( args?.Length > 1 ) settings = args[ 1 ];
            }
            catch
            {
                Console.WriteLine( "Usage: AppManagerService.exe <command> [settings]" );
                Console.WriteLine( "Commands:" );
                Console.WriteLine( "  install   - Install the App Manager service." );
                Console.WriteLine( "  uninstall - Uninstall the App Manager service." );
                Console.WriteLine( "  run       - Run the App Manager service." );
                Console.WriteLine( "  runLegacy - Run the legacy App Manager service." );
                return;
            }

            IAppManagerConfiguration appConfig = new AppManagerConfiguration( settings );

            switch ( command )
            {
                case CommandArgument.Install:
                    EventLog.WriteEntry( AppManagerConfiguration.EventLogSourceName, "Installing App Manager services.", EventLogEntryType.Information );
                    try
                    {
                        ManagedInstallerClass.InstallHelper( new[]
                        {
                            "/i",
                            $"/settings={settings}",
                            Assembly.GetExecutingAssembly().Location
                        } );
                    }
                    catch ( Exception ex )
                    {
                        Console.WriteLine( $"An error occurred while installing the service: {ex.Message}" );
                        // The exception is rethrown after the console message so the process still
                        // fails with an error.
                        throw;
                    }

                    break;

                case CommandArgument.Uninstall:
                    EventLog.WriteEntry( AppManagerConfiguration.EventLogSourceName, "Uninstalling App Manager services.", EventLogEntryType.Information );
                    try
                    {
                        ManagedInstallerClass.InstallHelper( new[]
                        {
                            "/u",
                            $"/settings={settings}",
                            Assembly.GetExecutingAssembly().Location
                        } );
                    }
                    catch ( Exception ex )
                    {
                        Console.WriteLine( $"An error occurred while uninstalling the service: {ex.Message}" );
                        throw;
                    }

                    break;

                case CommandArgument.Run:
                    EventLog.WriteEntry( AppManagerConfiguration.EventLogSourceName, "Running App Manager service.", EventLogEntryType.Information );

                    // only allow a single running instance of the service per configuration.
                    using ( Mutex mutex = ObtainSingleInstanceMutex( $"Global\\{appConfig.ServiceGuid}", out bool mutexObtained ) )
                    {
                        // The mutex is held for the whole of ServiceBase.Run, which blocks until
                        // the service stops. If the mutex was not obtained it is null, and the
                        // using statement accepts that.
                        if ( mutexObtained )
                            ServiceBase.Run( new ServiceBase[] { new AppManagerService( appConfig ) } );
                        else
                            EventLog.WriteEntry( AppManagerConfiguration.EventLogSourceName, "Another instance of this service is already running.", EventLogEntryType.Error );
                    }

                    break;

                case CommandArgument.RunLegacy:
                    EventLog.WriteEntry( AppManagerConfiguration.EventLogSourceName, "Running App Manager service legacy support.", EventLogEntryType.Information );

                    // only allow a single running instance of the legacy service per configuration.
                    using ( Mutex mutex = ObtainSingleInstanceMutex( $"Global\\{appConfig.LegacyServiceGuid}", out bool mutexObtained ) )
                    {
                        if ( mutexObtained )
                            ServiceBase.Run( new ServiceBase[] { new LegacyAppManagerService( appConfig ) } );

                        // if legacy app manager service is already running, don't log a message, it will be running regularly.
                    }

                    break;

                case CommandArgument.ConfigureServices:
                    EventLog.WriteEntry( AppManagerConfiguration.EventLogSourceName, "Configuring App Manager Services", EventLogEntryType.Information );
                    ProjectInstaller.ConfigureServices( Assembly.GetExecutingAssembly().Location, settings );
                    break;

                default:
                    throw new ArgumentException( "Unknown command argument: " + args[ 0 ] );
            }
        }

        /// <summary>
        /// Returns the owned mutex, or null if another holder keeps it past the 5000 ms wait. The
        /// "Global\" prefix in callers' names makes the check cross-session.
        /// </summary>
        internal static Mutex ObtainSingleInstanceMutex( string mutextName, out bool mutexObtained )
        {
            mutexObtained = false;
            // When the mutex is newly created it is already owned, so no wait is needed.
            Mutex mutex = new Mutex( true, mutextName, out mutexObtained );
            if ( !mutexObtained )
            {
                try
                {
                    mutexObtained = mutex.WaitOne( 5000, false );
                }
                catch ( AbandonedMutexException )
                {
                    // Ownership passes to this thread when the mutex was abandoned, so the
                    // instance may start.
                    mutexObtained = true;
                    EventLog.WriteEntry( AppManagerConfiguration.EventLogSourceName, "Recovered an abandoned mutex from a previous app manager instance.", EventLogEntryType.Warning );
                }
            }

            if ( mutexObtained ) return mutex;

            // The handle is released when ownership was not obtained, so only the running instance
            // keeps the mutex.
            mutex.Dispose();
            EventLog.WriteEntry( AppManagerConfiguration.EventLogSourceName, "Another instance of the service with the same settings is already running.", EventLogEntryType.Error );
            return null;
        }
    }

    /// <summary>
    /// Installs two services from one executable: the main service and the legacy service. Each
    /// gets its own names from the settings string.
    /// </summary>
    [System.ComponentModel.RunInstaller( true )]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
        private ServiceInstaller serviceInstaller = new ServiceInstaller();
        private ServiceInstaller legacyServiceInstaller = new ServiceInstaller();

        public ProjectInstaller()
        {
            Installers.Add( processInstaller );
            Installers.Add( serviceInstaller );
            Installers.Add( legacyServiceInstaller );
        }

        private void SetServicesSettings( AppManagerConfiguration configuration )
        {
            // Set the properties of the service to be installed.
            serviceInstaller.ServiceName = configuration.ServiceShortName;
            serviceInstaller.DisplayName = configuration.ServiceLongName;
            serviceInstaller.Description = "TalmeRo Application Manager Service";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // Set the properties of the legacy service to be installed.
            legacyServiceInstaller.ServiceName = configuration.LegacyServiceShortName;
            legacyServiceInstaller.DisplayName = configuration.LegacyServiceLongName;
            legacyServiceInstaller.Description = "TalmeRo Application Manager Service Legacy Support";
            legacyServiceInstaller.StartType = ServiceStartMode.Automatic;

            // Specify the account type of the service.
            processInstaller.Account = ServiceAccount.LocalService;
        }

        /// <summary>
        /// Order matters. The event source must exist before the logging below. Names must be set
        /// before base.Install reads them. Old services are removed first so creating them again
        /// does not clash. ConfigureServices runs last so its ImagePath replaces the one the
        /// installer writes.
        /// </summary>
        public override void Install( System.Collections.IDictionary stateSaver )
        {
            RegisterEventSource();

            // Retrieve the parameters passed from the command line or other method
            string settings = Context.Parameters[ "settings" ];

            AppManagerConfiguration appConfig = new AppManagerConfiguration( settings );
            SetServicesSettings( appConfig );

            // remove services if existing
            RemoveServiceIfExists( appConfig.LegacyServiceShortName );
            RemoveServiceIfExists( appConfig.ServiceShortName );

            try
            {
                // Call the base installation method
                base.Install( stateSaver );

                // Call the ConfigureServices method to set up the service properties
                ConfigureServices( Context.Parameters[ "assemblypath" ], settings );
            }
            catch ( Exception ex )
            {
                EventLog.WriteEntry( AppManagerConfiguration.EventLogSourceName, $"An error occurred when installing the service. {ex}", EventLogEntryType.Error );
                throw;
            }
        }

        /// <summary>
        /// Safe to rerun: the source is created only if missing, and access is added only if no
        /// matching allow rule exists. If the source's registry key is absent, the method returns
        /// quietly.
        /// </summary>
        public void RegisterEventSource()
        {
            string eventSourceName = AppManagerConfiguration.EventLogSourceName;
            string eventLogName = AppManagerConfiguration.EventLogName;

            // Create the event log source if it does not already exist
            if ( !EventLog.SourceExists( eventSourceName ) )
            {
                EventLog.CreateEventSource( new EventSourceCreationData( eventSourceName, eventLogName ) );
            }

            // Open the registry key for the event log
            using ( RegistryKey key = Registry.LocalMachine.OpenSubKey( $@"SYSTEM\CurrentControlSet\Services\EventLog\{eventLogName}\{eventSourceName}", true ) )
            {
                if ( key == null ) return;

                // Get the current access control settings
                RegistrySecurity registrySecurity = key.GetAccessControl();

                // define the identity to check and modify that identity is used out-of-process from the caller as LocalService.
                NTAccount identity = new NTAccount( "NT AUTHORITY\\LOCAL SERVICE" );
                bool hasWriteAccess = false;
                // Check whether the NT AUTHORITY\LOCAL SERVICE account already has write access.
                foreach ( RegistryAccessRule rule in registrySecurity.GetAccessRules( true, true, typeof( NTAccount ) ) )
                {
                    // The rule added below includes SetValue, CreateSubKey and ReadPermissions,
                    // which together make up WriteKey. A later run therefore finds it here and
                    // adds no duplicate.
                    if ( rule.IdentityReference.Value.Equals( identity.Value, StringComparison.OrdinalIgnoreCase ) && rule.RegistryRights.HasFlag( RegistryRights.WriteKey ) && rule.AccessControlType == AccessControlType.Allow )
                    {
                        hasWriteAccess = true;
                        break;
                    }
                }

                // If the NT AUTHORITY\LOCAL SERVICE account does not have write access, add it.
                // Existing permissions are preserved.
                if ( !hasWriteAccess )
                {
                    RegistryAccessRule accessRule = new RegistryAccessRule(
                        identity,
                        RegistryRights.SetValue | RegistryRights.QueryValues | RegistryRights.CreateSubKey | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions,
                        InheritanceFlags.None,
                        PropagationFlags.None,
                        AccessControlType.Allow
                    );

                    registrySecurity.AddAccessRule( accessRule );
                    key.SetAccessControl( registrySecurity );
                }
            }
        }

        public override void Uninstall( System.Collections.IDictionary savedState )
        {
            AppManagerConfiguration appConfig = new AppManagerConfiguration( Context.Parameters[ "settings" ] );
            // The installer names must match the configured services, or base.Uninstall would
            // target the wrong services.
            SetServicesSettings( appConfig );

            // Stop legacy service if it is running - allows an installed running service to update on re-install.
            StopServiceIfExists( appConfig.LegacyServiceShortName );
            StopServiceIfExists( appConfig.ServiceShortName );

            // Call the base uninstallation method
            try
            {
                base.Uninstall( savedState );
            }
            // Ignore the service not existing, for backwards compatibility with customer scripts. Allow successful return code.
            catch ( InstallException ex ) when ( ex.InnerException is Win32Exception win32Exception && win32Exception.NativeErrorCode == 1060 ) { }

            catch ( Exception ex )
            {
                EventLog.WriteEntry( AppManagerConfiguration.EventLogSourceName, $"An error occurred when uninstalling the service. {ex}", EventLogEntryType.Error );
                throw;
            }
        }


        protected override void OnAfterInstall( System.Collections.IDictionary savedState )
        {
            base.OnAfterInstall( savedState );

            // Perform any additional tasks after installation, if necessary
        }

        /// <summary>
        /// Rewrites both ImagePath values so the service control manager starts the executable with
        /// the command and settings. Example: path C:\a b\s.exe with settings "x" gives "C:\a
        /// b\s.exe" Run x.
        /// </summary>
        public static void ConfigureServices( string assemblyPath, string settings )
        {
            // Because of the way the installation works one assembly will either be installing or running at a time. Not requiring mutex sync.
            AppManagerConfiguration appConfig = new AppManagerConfiguration( settings );

            // See: https://learn.microsoft.com/en-us/windows/win32/fileio/naming-a-file#win32-file-namespaces
            string imagePath = $@"""{assemblyPath}"" Run {settings}";
            Registry.SetValue( $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{appConfig.ServiceShortName}", "ImagePath", imagePath );

            string legacyImagePath;
            // Blank settings leave the legacy entry with no arguments, and Main then falls back to
            // RunLegacy.
            if ( string.IsNullOrWhiteSpace( settings ) )
                legacyImagePath = $@"""{assemblyPath}""";
            else
                legacyImagePath = $@"""{assemblyPath}"" RunLegacy {settings}";

            Registry.SetValue( $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{appConfig.LegacyServiceShortName}", "ImagePath", legacyImagePath );

            // explicitly configure as LocalSystem with no password
            // See: https://learn.microsoft.com/en-us/windows/win32/api/winsvc/nf-winsvc-changeserviceconfiga#remarks
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                FileName = "sc.exe",
                Arguments = $"config {QuoteServiceName( appConfig.ServiceShortName )} obj=\"LocalSystem\" password= \"\"",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // The exit code of sc.exe is not checked, so a failed configuration does not fail the
            // install.
            Process.Start( startInfo )?.WaitForExit();
        }

        /// <summary>
        /// Removes a service by name if it exists, allowing reinstall/update without legacy service warnings.
        /// </summary>
        /// <param name="serviceName">The short name of the service.</param>
        private void RemoveServiceIfExists( string serviceName )
        {
            // The service is stopped before deletion so sc delete does not leave it marked for
            // deletion while still running.
            StopServiceIfExists( serviceName );

            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                FileName = "sc.exe",
                Arguments = $"delete {QuoteServiceName( serviceName )}",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            Process.Start( startInfo )?.WaitForExit();
        }

        /// <summary>
        /// Quotes a service name as a single command line argument, dropping characters that service names cannot hold.
        /// </summary>
        /// <param name="serviceName">The short name of the service.</param>
        private static string QuoteServiceName( string serviceName )
        {
            // Removing quotes and backslashes keeps the name a single argument. Example: my"svc
            // becomes "mysvc". A null name becomes "".
            return "\"" + ( serviceName ?? string.Empty ).Replace( "\"", string.Empty ).Replace( "\\", string.Empty ) + "\"";
        }


        /// <summary>
        /// Attempts to stop a service by name if it exists and is running, gracefully.
        /// </summary>
        /// <param name="serviceName">The short name of the service.</param>
        private void StopServiceIfExists( string serviceName )
        {
            // Failures never propagate. The service-missing code (1060) and 1062 are ignored
            // silently. Anything else is logged, and install or uninstall continues.
            try
            {
                using ( var sc = new ServiceController( serviceName ) )
                {
                    if ( sc.Status == ServiceControllerStatus.Running ||
                        sc.Status == ServiceControllerStatus.StartPending )
                    {
                        sc.Stop();
                        // The wait ends after 15 seconds even if the service has not stopped, and
                        // the caller goes on anyway.
                        sc.WaitForStatus( ServiceControllerStatus.Stopped, TimeSpan.FromSeconds( 15 ) );
                    }
                    // If the service is already stopped or does not exist, do nothing.
                }
            }
            catch ( InvalidOperationException ex ) when ( ex.InnerException is Win32Exception win32 && ( win32.NativeErrorCode == 1062 || win32.NativeErrorCode == 1060 ) ) { }
            catch ( Exception ex )
            {
                EventLog.WriteEntry( AppManagerConfiguration.EventLogSourceName, $"An attempt to stop the service gracefully failed. Uninstall will continue. {ex}", EventLogEntryType.Error );
            }
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );

            if ( disposing )
            {
                processInstaller?.Dispose();
                serviceInstaller?.Dispose();
                legacyServiceInstaller?.Dispose();
            }
        }
    }
}
