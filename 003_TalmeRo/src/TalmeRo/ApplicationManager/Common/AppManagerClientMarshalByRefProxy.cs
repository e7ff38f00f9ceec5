/*
 * Forwards each IAppManager call to an AppManagerClient that it creates in its own constructor. It
 * derives from MarshalByRefObject, so an instance created in another AppDomain stays there and
 * callers hold a remoting proxy to it. Invoke and Upgrade check their arguments before forwarding,
 * while GetVersionNumber and Dispose forward unchanged.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;

namespace TalmeRo.ApplicationManager.Common
{
    sealed class AppManagerClientMarshalByRefProxy : MarshalByRefObject, IAppManager, IDisposable
    {

        readonly IAppManager manager;


        /// <summary>
        /// The client is built here, so it lives in whichever AppDomain constructs this object
        /// rather than in the caller's domain.
        /// </summary>
        public AppManagerClientMarshalByRefProxy()
        {
            manager = new AppManagerClient();
        }

        public Version GetVersionNumber()
        {
            return manager.GetVersionNumber();
        }

        public AppManagerResult Invoke(string assemblyPath, string typeName, object state, MutexRequest request)
        {
            // preconditions
            __ContractsRuntime.Requires<ArgumentException>(!string.IsNullOrEmpty(assemblyPath), null, "!string.IsNullOrEmpty(assemblyPath)");
            __ContractsRuntime.Requires<ArgumentException>(!string.IsNullOrEmpty(typeName), null, "!string.IsNullOrEmpty(typeName)");

            return manager.Invoke(assemblyPath, typeName, state, request);
        }

        public AppManagerResult Upgrade(string assemblyPath, string typeName, object state, int timeout)
        {
            // preconditions
            __ContractsRuntime.Requires<ArgumentOutOfRangeException>(timeout >= 0, "The timeout cannot be less than zero.", "timeout >= 0");
            __ContractsRuntime.Requires<ArgumentException>(!string.IsNullOrEmpty(assemblyPath), null, "!string.IsNullOrEmpty(assemblyPath)");
            __ContractsRuntime.Requires<ArgumentException>(!string.IsNullOrEmpty(typeName), null, "!string.IsNullOrEmpty(typeName)");

            return manager.Upgrade(assemblyPath, typeName, state, timeout);
        }

        public void Dispose()
        {
            manager.Dispose();
        }
    }
}
