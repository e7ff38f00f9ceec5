/*
 * Gives callers an IAppManager whose work runs in a separate AppDomain that can be discarded as a
 * whole. The constructor creates the domain and places an AppManagerClientMarshalByRefProxy inside
 * it, and every later call crosses the domain boundary through that proxy. Invoke turns remoting
 * failures into an Error result that carries a user-facing message, while Upgrade lets them
 * propagate. Dispose unloads the domain rather than calling Dispose on the inner manager.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Runtime.Remoting;

namespace TalmeRo.ApplicationManager.Common
{
    // This client class creates an additional AppDomain
    // that allows the target application to be loaded with different 
    // static identity, the goal being to avoid a pre-existing static type AppMan.System==null
    sealed class AppManagerClientProxy : IAppManager, IDisposable
    {
        readonly AppDomain appDomain;
        readonly IAppManager manager;

        public AppManagerClientProxy()
        {
            appDomain = AppDomain.CreateDomain("UpgraderApplicationManagerInvocation");
            // CreateInstanceAndUnwrap constructs the type inside the new domain from its own
            // assembly. Because the type is a MarshalByRefObject, a remoting proxy comes back, and
            // the cast succeeds because the type implements IAppManager.
            manager = (IAppManager)appDomain.CreateInstanceAndUnwrap(typeof(AppManagerClientMarshalByRefProxy).Assembly.FullName, typeof(AppManagerClientMarshalByRefProxy).FullName);
        }

        public Version GetVersionNumber()
        {
            return manager.GetVersionNumber();
        }

        /// <summary>
        /// Gets the remoting error message.
        /// </summary>
        /// <value>
        /// The remoting error message.
        /// </value>
        public static String RemotingErrorMessage
        {
            get
            {
                // The message is rebuilt on every read, so it reflects
                // AppManagerConfiguration.Instance.ServiceLongName at that moment.
                return "An error has occurred while attempting to communicate with the " + AppManagerConfiguration.Instance.ServiceLongName + " service." + Environment.NewLine +
                    "Please check that the service is running. You can do so by accessing Control Panel\\System and Maintenance\\Administrative Tools\\Services." + Environment.NewLine +
                    "If the service is already running, please try restarting it.";
            }
        }

        public AppManagerResult Invoke(string assemblyPath, string typeName, object state, MutexRequest request)
        {
            // preconditions
            __ContractsRuntime.Requires<ArgumentException>(!string.IsNullOrEmpty(assemblyPath), null, "!string.IsNullOrEmpty(assemblyPath)");
            __ContractsRuntime.Requires<ArgumentException>(!string.IsNullOrEmpty(typeName), null, "!string.IsNullOrEmpty(typeName)");

            // The arguments were checked in the caller's domain before any cross-domain call. Only
            // RemotingException is caught, so any other exception from the remote Invoke reaches
            // the caller unchanged.
            AppManagerResult result;
            try
            {
                result = manager.Invoke(assemblyPath, typeName, state, request);
            }
            catch (RemotingException)
            {
                result = new AppManagerResult(AppManagerResultStatus.Error, RemotingErrorMessage);
            }

            return result;
        }

        public AppManagerResult Upgrade(string assemblyPath, string typeName, object state, int timeout)
        {
            // preconditions
            __ContractsRuntime.Requires<ArgumentOutOfRangeException>(timeout >= 0, "The timeout cannot be less than zero.", "timeout >= 0");
            __ContractsRuntime.Requires<ArgumentException>(!string.IsNullOrEmpty(assemblyPath), null, "!string.IsNullOrEmpty(assemblyPath)");
            __ContractsRuntime.Requires<ArgumentException>(!string.IsNullOrEmpty(typeName), null, "!string.IsNullOrEmpty(typeName)");

            // Unlike Invoke, this call does not convert a RemotingException, so it propagates to
            // the caller.
            return manager.Upgrade(assemblyPath, typeName, state, timeout);
        }

        public void Dispose()
        {
            try
            {
                // An AppDomainUnloadedException from Unload is swallowed so that it does not
                // escape Dispose.
                AppDomain.Unload(appDomain);
            }
            catch (AppDomainUnloadedException)
            {
            }
        }
    }
}
