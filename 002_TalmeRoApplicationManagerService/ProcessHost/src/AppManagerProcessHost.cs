/*
 * Serves the JSON-RPC contract inside the host process. Each Invoke or Upgrade loads the named
 * assembly, creates the command type and turns the StateData back into an object. It then runs the
 * command synchronously and hands back its result as an already completed task. Invoke may ask for
 * a named mutex; Upgrade never does, and its timeout is not read here. Any failure, from loading
 * the assembly to the command itself, leaves as an AppManagerInvocationException that carries the
 * assembly path and type name.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.ProcessHost
{
    public sealed class AppManagerProcessHost : IAppManagerAsync
    {
        public Task<Version> GetVersionNumber()
        {
            return Task.FromResult(typeof(AppManagerProcessHost).Assembly.GetName().Version);
        }

        public Task<AppManagerResult> Invoke(string assemblyPath, string typeName, StateData state, MutexRequest request)
        {
            return Task.FromResult(Run(assemblyPath, typeName, state, request));
        }

        /// <summary>The state is the [service version, state] pair that the service builds.</summary>
        public Task<AppManagerResult> Upgrade(string assemblyPath, string typeName, StateData state, int timeout)
        {
            return Task.FromResult(Run(assemblyPath, typeName, state, null));
        }

        /// <summary>
        /// Creates the command with its public default constructor and runs it, holding the requested
        /// mutex, if any, while it runs.
        /// </summary>
        private static AppManagerResult Run(string assemblyPath, string typeName, StateData state, MutexRequest request)
        {
            try
            {
                // GetType with true throws when the type is absent, and the cast throws when the
                // type does not implement IAppManagerInvocable; both end in the catch below.
                var command = (IAppManagerInvocable)Activator.CreateInstance(Assembly.LoadFrom(assemblyPath).GetType(typeName, true));
                object value = state?.ToObject();

                if (request == null)
                {
                    return command.Invoke(false, value);
                }

                using (var mutex = new Mutex(false, request.Name))
                {
                    // A timed-out wait returns false, yet the command still runs; its first
                    // argument tells it whether it holds the mutex.
                    bool waitedForMutex = mutex.WaitOne(request.Timeout);
                    try
                    {
                        return command.Invoke(waitedForMutex, value);
                    }
                    finally
                    {
                        // Only an owned mutex may be released, so a wait that timed out skips the
                        // release.
                        if (waitedForMutex)
                        {
                            mutex.ReleaseMutex();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new AppManagerInvocationException(assemblyPath, typeName, ex);
            }
        }
    }
}
