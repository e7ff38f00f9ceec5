/*
 * Bridges the synchronous manager to the async contract. The version is read at once and wrapped
 * in a completed task. Invoke and Upgrade run the blocking manager call on a thread-pool task
 * after turning the StateData back into an object, with null staying null.
 */
using System;
using System.Threading.Tasks;
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.Client {
    /// <summary>
    /// Serves an <see cref="IAppManager"/> as the JSON-RPC contract <see cref="IAppManagerAsync"/>.
    /// </summary>
    public sealed class AppManagerToAsyncAdapter : IAppManagerAsync, IDisposable {
        private readonly IAppManager manager;

        public AppManagerToAsyncAdapter(IAppManager manager) {
            // A null manager is refused here, so the later calls need no check.
            this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
        }

        public Task<Version> GetVersionNumber() {
            return Task.FromResult(manager.GetVersionNumber());
        }

        public Task<AppManagerResult> Invoke(string assemblyPath, string typeName, StateData state, MutexRequest request) {
            return Task.Run(() => manager.Invoke(assemblyPath, typeName, state?.ToObject(), request));
        }

        public Task<AppManagerResult> Upgrade(string assemblyPath, string typeName, StateData state, int timeout) {
            return Task.Run(() => manager.Upgrade(assemblyPath, typeName, state?.ToObject(), timeout));
        }

        /// <summary>Disposes the wrapped manager.</summary>
        public void Dispose() {
            manager.Dispose();
        }
    }
}
