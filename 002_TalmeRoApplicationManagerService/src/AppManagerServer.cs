using StreamJsonRpc;
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Threading.Tasks;
using TalmeRo.ApplicationManager.Client;
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.Service
{
    /// <summary>
    /// Runs each command in a fresh host process that lives only for that call. No per-instance
    /// resources exist, so Dispose has nothing to release.
    /// </summary>
    public sealed class AppManagerServer : MarshalByRefObject, IAppManager, IDisposable
    {
        private readonly TimeSpan appManagerRequestTimeout;

        /// <summary>
        /// Creates a new instance of the <see cref="AppManagerServer"/> class.
        /// </summary>
        /// <param name="appManagerRequestTimeout">The maximum duration of a command invocation; defaults to two hours.</param>
        public AppManagerServer(TimeSpan? appManagerRequestTimeout = null)
        {
            // A null argument means two hours. The span is later cast to int milliseconds, so it
            // must stay below about 24.8 days.
            this.appManagerRequestTimeout = appManagerRequestTimeout ?? TimeSpan.FromHours(2);
        }

        /// <summary>Gets the file version number of this service's assembly.</summary>
        /// <returns>An object of type <see cref="Version"/> representing the assembly's file version</returns>
        public Version GetVersionNumber()
        {
            Version versionNumber = Assembly.GetExecutingAssembly().GetName().Version;
            return new Version(versionNumber.Major, versionNumber.Minor, versionNumber.Build);
        }

        /// <summary>Invokes an instance of the specified type.</summary>
        /// <param name="assemblyPath">Path to the assembly that must contain the specified type.</param>
        /// <param name="typeName">Name of a class that must have a default public constructor and must implement <see cref="IAppManagerInvocable"/>.</param>
        /// <param name="state">The state to pass to the command that is identified by <paramref name="assemblyPath"/> and <paramref name="typeName"/>.</param>
        /// <returns>An instance of <see cref="AppManagerResult"/> containing the output (if any), status, and error message (if any) for the invocation.</returns>
        public AppManagerResult Invoke(string assemblyPath, string typeName, object state, MutexRequest request)
        {
            if (String.IsNullOrEmpty(assemblyPath))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(assemblyPath));
            }

            if (String.IsNullOrEmpty(typeName))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(typeName));
            }

            try
            {
                // Blocks command invocations while an upgrade is in progress
                if (!AppManagerUpgradeCircuitBreaker.BeginInvoke())
                {
                    // TryEnterReadLock(0) does not wait. While an upgrade holds or is waiting for
                    // the write lock, the call is answered with CircuitBroken at once.
                    return new AppManagerResult(AppManagerResultStatus.CircuitBroken);
                }

                // Leaving this block by result, timeout or error disposes the launcher, which
                // kills the host process.
                using (var processLauncher = new AppManagerHostProcessLauncher())
                {
                    var appManagerHostProcessReference = processLauncher.CreateProxyForAssembly(assemblyPath);

                    // The call is started here and polled below, so a hung command cannot hold
                    // this method past the timeout.
                    var invokeTask = appManagerHostProcessReference.Invoke(assemblyPath, typeName, StateData.FromObject(state), request).ConfigureAwait(false).GetAwaiter();

                    // SpinUntil keeps this thread occupied for up to the whole timeout, two hours
                    // by default.
                    if (SpinWait.SpinUntil(() => invokeTask.IsCompleted, (int)this.appManagerRequestTimeout.TotalMilliseconds))
                    {
                        return invokeTask.GetResult();
                    }

                    // If the invocation of the command takes too long, then the command is aborted by terminating the host process.
                    throw new AppManagerInvocationException($"The invocation of type '{typeName}' in assembly '{assemblyPath}' has timed out after {this.appManagerRequestTimeout}. The execution host process will be terminated.");
                }
            }
            catch (RemoteRpcException rpcException)
            {
                // Map a potential exception coming from a remote command being invoked
                throw AppManagerSerializationHelper.ReconstructExceptionFromRemoteInvocationException(rpcException.DeserializedErrorData as StreamJsonRpc.Protocol.CommonErrorData);
            }
            catch (Exception ex)
            {
                // Every other failure is wrapped with the type name and path, including host start
                // errors and the timeout exception thrown above.
                throw new AppManagerInvocationException($"An error occurred while invoking type '{typeName}' in assembly '{assemblyPath}'. See inner exception for details.", ex);
            }
            finally
            {
                // EndInvoke releases only a read lock this thread actually holds, so it also runs
                // harmlessly after a refused BeginInvoke.
                AppManagerUpgradeCircuitBreaker.EndInvoke();
            }
        }

        /// <summary>Upgrades an assembly.</summary>
        /// <param name="assemblyPath">Path to the assembly that must contain the specified type.</param>
        /// <param name="typeName">Name of a class that must have a default public constructor and must implement <see cref="IAppManagerInvocable"/>.</param>
        /// <param name="state">The service version number to pass to the service identified by <paramref name="assemblyPath"/> and <paramref name="typeName"/>.</param>
        /// <returns>An instance of <see cref="AppManagerResult"/> containing the output (if any), status, and error message (if any) for the invocation.</returns>
        public AppManagerResult Upgrade(string assemblyPath, string typeName, object state, int timeout)
        {
            if (String.IsNullOrEmpty(assemblyPath))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(assemblyPath));
            }

            if (String.IsNullOrEmpty(typeName))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(typeName));
            }

            try
            {
                // Blocks everything while an upgrade is in progress
                if (!AppManagerUpgradeCircuitBreaker.BeginUpgrade(timeout))
                {
                    // BeginUpgrade first waits up to timeout seconds for running invocations to
                    // finish.
                    return new AppManagerResult(AppManagerResultStatus.CircuitBroken);
                }

                using (var processLauncher = new AppManagerHostProcessLauncher())
                {
                    // Prepare the state data object for the upgrade command
                    object[] stateData = new object[] { GetVersionNumber().ToString(), state };

                    // The state passed on is this service's Major.Minor.Build string, e.g.
                    // "1.2.3", followed by the caller's state.
                    var appManagerHostProcessReference = processLauncher.CreateProxyForAssembly(assemblyPath);

                    var task = appManagerHostProcessReference.Upgrade(assemblyPath, typeName, StateData.FromObject(stateData), timeout);

                    // Unlike Invoke, this waits with no time limit and lets exceptions through
                    // unmapped.
                    return task.ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            finally
            {
                // This releases whatever BeginUpgrade obtained, including the case where only the
                // upgradeable read lock was taken and the write lock timed out.
                AppManagerUpgradeCircuitBreaker.EndUpgrade();
            }
        }

        public void Dispose()
        {
        }
    }
}
