using System;

namespace TalmeRo.ApplicationManager.Common {
    /// <summary>
    /// The synchronous application manager contract, served by the service and used by its clients.
    /// </summary>
    public interface IAppManager : IDisposable {
        Version GetVersionNumber();

        AppManagerResult Invoke(string assemblyPath, string typeName, object state, MutexRequest request);

        AppManagerResult Upgrade(string assemblyPath, string typeName, object state, int timeout);
    }
}
