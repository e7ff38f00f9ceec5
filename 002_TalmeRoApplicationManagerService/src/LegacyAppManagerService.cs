/*
 * Runs a separate Windows service that accepts calls from older clients over a .NET Remoting IPC
 * channel and forwards each one through an AppManagerClient. OnStart registers a secured IPC
 * server channel, hands the configuration to the nested redirection class, publishes that class as
 * a single-call well-known object and sets the restart-on-failure actions. For every remote call,
 * Remoting creates a new AppManagerRedirectionClient. That instance builds its own client,
 * forwards the call, and reshapes any exception before it reaches the caller. OnStop unregisters
 * the channel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using TalmeRo.ApplicationManager.Client;
using TalmeRo.ApplicationManager.Common;
using TalmeRo.ApplicationManager.Service.ChannelSink;

namespace TalmeRo.ApplicationManager.Service
{
    /// <summary>Legacy: Handles listening for application manager requests and redirects them to the application manager service.</summary>
    /// <remarks>This class is maintained to support legacy clients.</remarks>
    public sealed class LegacyAppManagerService : System.ServiceProcess.ServiceBase
    {
        private readonly IAppManagerConfiguration configuration;

        /// <summary>
        /// Creates a new instance of the LegacyAppManagerService class.
        /// </summary>
        public LegacyAppManagerService(IAppManagerConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            this.configuration = configuration;

            // The legacy short name is also used to build the channel name in RegisterChannel.
            this.ServiceName = configuration.LegacyServiceShortName;
        }

        /// <summary>
        /// Set by InitializeChannel and read by OnStop to unregister the channel. It stays null if
        /// registration never succeeded.
        /// </summary>
        public IpcServerChannel Channel { get; private set; }

        /// <summary>Simulates starting and stopping this service in a console for debugging purposes.</summary>
        [Conditional("DEBUG")]
        internal void StartAndStop(CancellationToken cancellationToken, Action startedCallback = null)
        {
            // Console run for debugging only: it starts the service, signals the callback, blocks
            // until the token is cancelled, and then stops the service.
            using (ManualResetEventSlim resetEvent = new ManualResetEventSlim())
            {
                cancellationToken.Register(resetEvent.Set);
                this.OnStart(new string[] { });
                if (startedCallback != null) { startedCallback(); }
                resetEvent.Wait();
                this.OnStop();
            }
        }

        protected override void OnStart(string[] args)
        {
            this.RegisterChannel();
            // The configuration must be stored before the type is registered, because every
            // single-call instance reads it in its parameterless constructor.
            AppManagerRedirectionClient.SetConfiguration(this.configuration);
            // SingleCall means Remoting builds a new AppManagerRedirectionClient, and with it a
            // new AppManagerClient, for each incoming call.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(AppManagerRedirectionClient), this.configuration.LegacyServerObjectUrl, WellKnownObjectMode.SingleCall);
            this.SetRecoveryActionToRestart();
        }

        public IChannel RegisterChannel()
        {
            // A CommonSecurityDescriptor restricts access to the IPC channel to the accounts granted below.
            var securityDescriptor = GetChannelSecurityDescriptor();

            // The channel name is the legacy short name plus ".Server", and the legacy service
            // GUID becomes the IPC port name that clients connect to.
            var properties = new Dictionary<string, object>
            {
                ["name"] = this.configuration.LegacyServiceShortName + ".Server",
                ["portName"] = this.configuration.LegacyServiceGuid,
            };

            // The default sink provider does not filter types and does not restrict deserialization to a specific type - which is insecure (vulnerable to a RCE attack)
            var sinkProvider = new AppManagerTypeFilterFormatterSinkProvider();

            try
            {
                // A RemotingException on this first attempt leads to exactly one more attempt with
                // changed properties. A failure on that second attempt propagates out of OnStart.
                return this.InitializeChannel(properties, sinkProvider, securityDescriptor);
            }
            catch (RemotingException)
            {
                // The retry reuses the same name and port but allows the address to be shared
                // instead of held exclusively.
                properties["exclusiveAddressUse"] = false;
                return this.InitializeChannel(properties, sinkProvider, securityDescriptor);
            }
        }

        private static CommonSecurityDescriptor GetChannelSecurityDescriptor()
        {
            var currentUser = WindowsIdentity.GetCurrent().User;

            // The owner is the account the service runs under. The access list starts with room
            // for one entry and grows as the three rules below are added.
            var securityDescriptor = new CommonSecurityDescriptor(
                isContainer: false,
                isDS: false,
                flags: ControlFlags.OwnerDefaulted | ControlFlags.GroupDefaulted | ControlFlags.DiscretionaryAclPresent,
                owner: currentUser,
                group: null,
                systemAcl: null,
                discretionaryAcl: new DiscretionaryAcl(isContainer: false, isDS: false, capacity: 1)
            );

            // Users may read and write the channel's pipe, but not create its instances or change its security
            // More info: https://learn.microsoft.com/en-us/windows-server/identity/ad-fs/technical-reference/understanding-security-identifiers
            securityDescriptor.DiscretionaryAcl.AddAccess(
                AccessControlType.Allow,
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                (int)System.IO.Pipes.PipeAccessRights.ReadWrite,
                InheritanceFlags.None,
                PropagationFlags.None
            );

            // Local System
            securityDescriptor.DiscretionaryAcl.AddAccess(
                AccessControlType.Allow,
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                -1,
                InheritanceFlags.None,
                PropagationFlags.None
            );

            // Local Service
            securityDescriptor.DiscretionaryAcl.AddAccess(
                AccessControlType.Allow,
                new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null),
                -1,
                InheritanceFlags.None,
                PropagationFlags.None
            );

            return securityDescriptor;
        }

        private IChannel InitializeChannel(IDictionary properties, IServerChannelSinkProvider sinkProvider, CommonSecurityDescriptor securityDescriptor)
        {
            if (properties == null)
            {
                throw new ArgumentNullException(nameof(properties));
            }

            // Security is set on the channel here and demanded again at registration through the
            // ensureSecurity argument.
            this.Channel = new IpcServerChannel(properties, sinkProvider, securityDescriptor)
            {
                IsSecured = true
            };

            ChannelServices.RegisterChannel(this.Channel, true);

            return this.Channel;
        }

        private void SetRecoveryActionToRestart()
        {
            //restart the service in the event of a failure. This currently does not support Nano Server as it does not support the `Process` class. https://docs.microsoft.com/en-us/windows-server/get-started/whats-new-in-windows-server-2016
            Process.Start("sc", $"failure \"{this.ServiceName}\" reset= 0 actions= restart/180000/restart/180000/restart/180000")?.Dispose();
        }

        protected override void OnStop()
        {
            // Only the channel is released; the well-known type registration remains in the
            // process.
            if (this.Channel != null)
            {
                ChannelServices.UnregisterChannel(this.Channel);
            }
        }

        private class AppManagerRedirectionClient : MarshalByRefObject, IAppManager, IDisposable
        {
            private static IAppManagerConfiguration appManagerConfiguration;
            /// <summary>
            /// There is one forwarding client per redirection instance and, because activation is
            /// SingleCall, one per forwarded call.
            /// </summary>
            private readonly AppManagerClient appManagerClient;

            /// <summary>
            /// This is static because Remoting creates instances through the parameterless
            /// constructor, which cannot receive the configuration.
            /// </summary>
            public static void SetConfiguration(IAppManagerConfiguration configuration) => appManagerConfiguration = configuration;

            public AppManagerRedirectionClient()
            {
                this.appManagerClient = new AppManagerClient(appManagerConfiguration, restart: false);
            }

            /// <summary>
            /// Each forwarding method maps failures through UnwrappAndRewrapException. Depending on
            /// the case, the exception comes either from the throw here or from inside that helper.
            /// </summary>
            public Version GetVersionNumber()
            {
                try
                {
                    return this.appManagerClient.GetVersionNumber();
                }
                catch (Exception ex)
                {
                    throw this.UnwrappAndRewrapException(ex);
                }
            }

            public AppManagerResult Invoke(string assemblyPath, string typeName, object state, MutexRequest request)
            {
                try
                {
                    return this.appManagerClient.Invoke(assemblyPath, typeName, state, request);
                }
                catch (Exception ex)
                {
                    throw this.UnwrappAndRewrapException(ex);
                }
            }

            public AppManagerResult Upgrade(string assemblyPath, string typeName, object state, int timeout)
            {
                try
                {
                    return this.appManagerClient.Upgrade(assemblyPath, typeName, state, timeout);
                }
                catch (Exception ex)
                {
                    throw this.UnwrappAndRewrapException(ex);
                }
            }

            public void Dispose()
            {
                this.appManagerClient?.Dispose();
            }

            /// <summary>Unwraps a redirect appmanager exception and rewrap in a new <see cref="AppManagerRemotingException"/></summary>
            private Exception UnwrappAndRewrapException(Exception ex)
            {
                // Example: a remoting exception that wraps another remoting exception, which wraps
                // an AppManagerInvocationException, is unwrapped twice and the invocation
                // exception is returned unchanged. A remoting exception with no inner exception
                // skips this branch and is wrapped anew.
                if (ex is AppManagerRemotingException remotingException && remotingException.InnerException != null)
                {
                    return this.UnwrappAndRewrapException(remotingException.InnerException);
                }

                if (ex is AppManagerInvocationException)
                {
                    return ex;
                }

                // For every other exception, the helper throws the new AppManagerRemotingException
                // itself instead of returning it. The caller's throw is therefore reached only
                // when an AppManagerInvocationException is returned.
                throw new AppManagerRemotingException("An error occurred while invoking the AppManager service: " + ex.Message, ex);
            }
        }
    }
}
