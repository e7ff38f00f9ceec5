/*
 * Runs as a Windows service that accepts named-pipe connections and serves each one as a JSON-RPC
 * session backed by a new AppManagerServer. OnStart sets the service's failure recovery actions
 * and starts ServerLoop on a background task. That loop repeatedly creates a pipe instance and
 * blocks until a client connects. It then leaves that connection's session running while it opens
 * the next instance. One CancellationTokenSource, created in OnStart and cancelled in
 * CancelAndDisposeResources, ends both the loop and any pending wait for a connection. OnStop and
 * Dispose share one guarded cleanup path, so that cleanup runs only once.
 */
using StreamJsonRpc;
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using TalmeRo.ApplicationManager.Common;
using TalmeRo.ApplicationManager.Client;
using Nerdbank.Streams;

namespace TalmeRo.ApplicationManager.Service
{
    public sealed class AppManagerService : System.ServiceProcess.ServiceBase, IDisposable
    {
        private readonly IAppManagerConfiguration configuration;
        /// <summary>
        /// Runs ServerLoop, and CancelAndDisposeResources waits on it for up to two seconds.
        /// </summary>
        private Task clientListenerTask;
        /// <summary>
        /// Created anew in each OnStart. Its token stops the loop and cancels any pending
        /// connection wait.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Set on the first cleanup, so any later OnStop or Dispose call does nothing.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Creates a new instance of the AppManagerService class.
        /// </summary>
        public AppManagerService(IAppManagerConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            this.configuration = configuration;

            // This name is also the one passed to sc when the recovery actions are set.
            this.ServiceName = configuration.ServiceShortName;
        }

        /// <summary>Simulates starting and stopping this service in a console for debugging purposes.</summary>
        [Conditional("DEBUG")]
        internal void StartAndStop(CancellationToken cancellationToken, Action startedCallback = null)
        {
            // Because of the Conditional attribute, calls to this method are dropped from builds
            // without DEBUG defined. The calling thread is blocked from start until the token is
            // cancelled, and then the same OnStop path as the service controller's is run.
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
            // Recovery actions are set on every start, before the listener begins.
            this.SetRecoveryActionToRestart();

            cancellationTokenSource = new CancellationTokenSource();

            // The loop runs on a thread-pool thread, so OnStart returns to the service controller
            // without waiting. If the token is already cancelled, the task never starts.
            clientListenerTask = Task.Run(() => this.ServerLoop(cancellationTokenSource.Token), cancellationTokenSource.Token);
        }

        private void ServerLoop(CancellationToken cancellationToken)
        {
            // Create a shared list to hold the tasks representing client connections
            var clientTasks = new System.Collections.Generic.List<Task>();
            // Guards clientTasks, which the loop adds to while continuations on other threads
            // remove from it.
            var clientTaskLock = new object();

            try
            {
                EventLog.WriteEntry(AppManagerConfiguration.EventLogSourceName, "TalmeRo Application Manager started.");

                while (!cancellationToken.IsCancellationRequested)
                {
                    // WaitForANewClientAndHandleRequest waits for its connection synchronously, so
                    // this call returns only once a client has connected or the wait has failed or
                    // been cancelled. The returned task then covers the rest of that session. As a
                    // result, sessions run concurrently while connections are accepted one at a
                    // time.
                    var clientTask = WaitForANewClientAndHandleRequest(cancellationToken);

                    lock (clientTaskLock) { clientTasks.Add(clientTask); }

                    // The continuation logs failures other than cancellation and removes the task
                    // from the list. Because it is tied to the loop's token, after a stop request
                    // it is cancelled instead of running, and the task stays in the list.
                    clientTask.ContinueWith(t =>
                    {
                        if (t.Exception != null)
                        {
                            foreach (var ex in t.Exception.InnerExceptions)
                            {
                                if (!(ex is TaskCanceledException))
                                {
                                    EventLog.WriteEntry(AppManagerConfiguration.EventLogSourceName, $"An error occurred in a client handling task: {ex.Message}");
                                }
                            }
                        }

                        lock (clientTaskLock) { clientTasks.Remove(clientTask); }

                    }, cancellationToken);

                    // A task that failed before any client connected is not followed by the next one at once.
                    if (clientTask.IsFaulted) { cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1)); }
                }
            }
            catch (OperationCanceledException)
            {
            }

            // Wait for all client connection tasks to complete before stopping the service
            Task[] pendingClientTasks;
            // Taking a snapshot under the lock keeps continuations that are still removing tasks
            // from changing the array being waited on.
            lock (clientTaskLock) { pendingClientTasks = clientTasks.ToArray(); }
            // Shutdown waits at most two seconds. On timeout, Task.WaitAll throws
            // OperationCanceledException, which is swallowed below, and any open sessions are left
            // running.
            using (var timeoutTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            {
                try
                {
                    Task.WaitAll(pendingClientTasks, timeoutTokenSource.Token);
                }
                catch (AggregateException aggEx)
                {
                    // Failed sessions are logged and the AggregateException is rethrown, so the
                    // listener task ends as faulted and the "stopped" entry is never written.
                    foreach (var ex in aggEx.InnerExceptions)
                    {
                        if (!(ex is TaskCanceledException))
                        {
                            EventLog.WriteEntry(AppManagerConfiguration.EventLogSourceName, $"An error occurred while waiting for a client task to complete: {ex.Message}");
                        }
                    } throw;
                }
                catch (OperationCanceledException)
                {
                }

                EventLog.WriteEntry(AppManagerConfiguration.EventLogSourceName, "TalmeRo Application Manager stopped.");
            }
        }

        private async Task WaitForANewClientAndHandleRequest(CancellationToken cancellationToken)
        {
            try
            {
                // Mono refuses any pipe security outside Windows.
                PipeSecurity pipeSecurity = null;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    pipeSecurity = new PipeSecurity();
                    // On Windows, everyone may read and write the pipe, and the account the
                    // service runs under gets full control.
                    pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                }

                // MaxAllowedServerInstances lets a new instance with the same name be created
                // while earlier instances still serve their clients. Buffers of 4096 bytes are
                // requested in each direction.
                using (var serverPipeStream = new NamedPipeServerStream(this.configuration.ServerPipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.WriteThrough, 4096, 4096, pipeSecurity))
                {
                    // Blocking here instead of awaiting is what keeps ServerLoop waiting until a
                    // client connects. Cancelling the token throws OperationCanceledException,
                    // which is caught at the end of this method.
                    serverPipeStream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();

                    // Every connection gets its own server instance, which is disposed when that
                    // session ends.
                    using (var service = new AppManagerServer())
                    {
                        var adapter = new AppManagerToAsyncAdapter(service);
                        
                        // UsePipe from Nerdbank.Streams presents the pipe stream as a duplex pipe
                        // for the message handler.
                        var duplexPipe = serverPipeStream.UsePipe();

                        using (var messageHandler = new HeaderDelimitedMessageHandler(duplexPipe, AppManagerSerializationHelper.StreamMessageFormatter))
                        {
                            using (var rpc = new JsonRpc(messageHandler))
                            {
                                // With DisposeOnDisconnect set, StreamJsonRpc disposes the adapter
                                // when the client disconnects.
                                rpc.AddLocalRpcTarget(adapter, new JsonRpcTargetOptions() { DisposeOnDisconnect = true });
                                rpc.StartListening();
                                // Completes when the connection closes. The using blocks then
                                // dispose the RPC, the handler, the server and the pipe, in
                                // reverse order of creation.
                                await rpc.Completion;
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// The sc call sets three recovery actions, each of which restarts the service after 180000
        /// ms, which is three minutes. The sc process is not waited for; only its handle is
        /// released.
        /// </summary>
        private void SetRecoveryActionToRestart()
        {
            //restart the service in the event of a failure. This currently does not support Nano Server as it does not support the `Process` class. https://docs.microsoft.com/en-us/windows-server/get-started/whats-new-in-windows-server-2016
            Process.Start("sc", $"failure \"{this.ServiceName}\" reset= 0 actions= restart/180000/restart/180000/restart/180000")?.Dispose();
        }

        protected override void OnStop()
        {
            this.CancelAndDisposeResources();
        }

        private void CancelAndDisposeResources()
        {
            if (!isDisposed)
            {
                isDisposed = true;

                try
                {
                    // With Cancel(false), every registered callback runs even if one throws, and
                    // the failures are gathered into an AggregateException. Entries that are
                    // ObjectDisposedException are not logged.
                    cancellationTokenSource?.Cancel(false);
                }
                catch (AggregateException aggregateException)
                {
                    foreach (Exception ex in aggregateException.InnerExceptions)
                    {
                        if (!(ex is ObjectDisposedException))
                        {
                            EventLog.WriteEntry(AppManagerConfiguration.EventLogSourceName, $"Error when stopping AppManagerServer {ex}");
                        }
                    }
                }

                try
                {
                    if (clientListenerTask != null)
                    {
                        var timeout = 2000;

                        // Waits up to two seconds for ServerLoop, which itself allows up to two
                        // seconds for sessions. A faulted loop surfaces here as an
                        // AggregateException and is logged by the general catch.
                        if (!clientListenerTask.Wait(timeout))
                        {
                            EventLog.WriteEntry(AppManagerConfiguration.EventLogSourceName, "The service did not stop gracefully within the timeout period. Shutting down.");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry(AppManagerConfiguration.EventLogSourceName, $"Error when waiting for AppManagerServer to stop. {ex}");
                }

                // The source is disposed after the wait, whether or not the loop has finished.
                cancellationTokenSource?.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // OnStop and Dispose both go through the same guarded cleanup, so calling both
                // stops the service only once.
                this.CancelAndDisposeResources();
            }

            base.Dispose(disposing);
        }
    }
}
