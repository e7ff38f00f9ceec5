/*
 * Implements the synchronous contract by opening a fresh named-pipe connection for every call,
 * attaching a JSON-RPC proxy for IAppManagerAsync and blocking until the reply arrives. State
 * objects are packed into StateData before they leave. If the pipe does not answer within five
 * seconds, a client built with restart may start the Windows service, waiting up to thirty seconds
 * for it to run, and then try the pipe once more. Errors the server reports are rebuilt from their
 * error data. Broken connections become AppManagerRemotingException naming the pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Threading.Tasks;
using Nerdbank.Streams;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace TalmeRo.ApplicationManager.Common {
    /// <summary>
    /// Sends each call to the App Manager service over its named pipe, on a connection of its own.
    /// </summary>
    public sealed class AppManagerClient : IAppManager, IDisposable {
        /// <summary>
        /// Milliseconds that each pipe connection attempt may take.
        /// </summary>
        private const int ConnectTimeout = 5000;
        private static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromSeconds(30);

        private readonly IAppManagerConfiguration configuration;
        private readonly bool restart;

        /// <summary>
        /// The parameterless client uses the configuration without settings and may start the
        /// service.
        /// </summary>
        public AppManagerClient() : this(AppManagerConfiguration.Instance, restart: true) { }

        /// <param name="restart">Whether to start the service, once, when its pipe does not answer.</param>
        public AppManagerClient(IAppManagerConfiguration configuration, bool restart) {
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            this.restart = restart;
        }

        public Version GetVersionNumber() {
            return Call(server => server.GetVersionNumber());
        }

        public AppManagerResult Invoke(string assemblyPath, string typeName, object state, MutexRequest request) {
            return Call(server => server.Invoke(assemblyPath, typeName, StateData.FromObject(state), request));
        }

        public AppManagerResult Upgrade(string assemblyPath, string typeName, object state, int timeout) {
            return Call(server => server.Upgrade(assemblyPath, typeName, StateData.FromObject(state), timeout));
        }

        private T Call<T>(Func<IAppManagerAsync, Task<T>> call) {
            using (var pipe = Connect(restart))
            using (var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(pipe.UsePipe(), AppManagerSerializationHelper.StreamMessageFormatter))) {
                var server = rpc.Attach<IAppManagerAsync>();
                rpc.StartListening();
                try {
                    // Blocking on the task lets the synchronous interface return a value; the pipe
                    // and the JsonRpc are disposed only after the reply is in.
                    return call(server).GetAwaiter().GetResult();
                }
                catch (RemoteInvocationException ex) {
                    // The server's failure arrives as error data and is rebuilt as a local
                    // application manager exception, including its inner exceptions.
                    throw AppManagerSerializationHelper.ReconstructExceptionFromRemoteInvocationException(ex.DeserializedErrorData as CommonErrorData);
                }
                catch (Exception ex) when (ex is RemoteRpcException || ex is IOException) {
                    throw new AppManagerRemotingException($"The connection to the service on pipe '{configuration.ServerPipeName}' broke.", ex);
                }
            }
        }

        private NamedPipeClientStream Connect(bool startService) {
            var pipe = new NamedPipeClientStream(".", configuration.ServerPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try {
                pipe.Connect(ConnectTimeout);
                return pipe;
            }
            catch (Exception ex) when (ex is System.TimeoutException || ex is IOException) {
                // The failed stream is disposed here, because a retry opens a new one.
                pipe.Dispose();
                if (startService && StartService()) {
                    // The retry passes false, so the service is started at most once per call and
                    // a second failed connection throws.
                    return Connect(false);
                }

                throw new AppManagerRemotingException($"The service did not answer on pipe '{configuration.ServerPipeName}'.", ex);
            }
        }

        private bool StartService() {
            try {
                using (var controller = new ServiceController(configuration.ServiceShortName)) {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, ServiceStartTimeout);
                    return true;
                }
            }
            catch (Exception) {
                // The service is not installed or would not start: the call fails as unreachable.
                return false;
            }
        }

        /// <summary>Each call closes its own connection, so nothing is held.</summary>
        public void Dispose() {
        }
    }
}
