using System;
using System.Threading.Tasks;

namespace TalmeRo.ApplicationManager.Common {
    /// <summary>
    /// The JSON-RPC contract between the client, the service and the process host.
    /// </summary>
    public interface IAppManagerAsync {
        Task<Version> GetVersionNumber();

        Task<AppManagerResult> Invoke(string assemblyPath, string typeName, StateData state, MutexRequest request);

        Task<AppManagerResult> Upgrade(string assemblyPath, string typeName, StateData state, int timeout);
    }
}
