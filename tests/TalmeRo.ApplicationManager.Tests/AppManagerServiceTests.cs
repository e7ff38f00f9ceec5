/*
 * Exercises the App Manager from end to end. A service runs on a background thread, clients reach
 * it over its pipe and the process host runs the test commands; the upgrade circuit breaker and
 * the time limit of AppManagerServer are tested directly. Parallel runs are disabled because tests
 * share the default service and its pipe, plus a process-wide environment variable. Each test gets
 * its own temporary file, which is deleted when the test class instance is disposed.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using TalmeRo.ApplicationManager.Common;
using TalmeRo.ApplicationManager.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalmeRo.ApplicationManager.Tests
{
    public sealed class AppManagerServiceTests : IDisposable
    {
        /// <summary>
        /// This test assembly holds the commands that the host loads by path and type name.
        /// </summary>
        private static readonly string CommandAssembly = typeof(WriteFileCommand).Assembly.Location;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test writes to a file of its own.
        /// </summary>
        private readonly string file = Path.GetTempFileName();

        public void Dispose() => File.Delete(file);

        /// <summary>Runs the service of the given settings until disposed; by default the one that the factory's client calls.</summary>
        private sealed class RunningService : IDisposable
        {
            private readonly CancellationTokenSource stop = new CancellationTokenSource();
            private readonly Thread thread;
            private readonly IAppManagerConfiguration configuration;

            public RunningService(IAppManagerConfiguration configuration = null)
            {
                this.configuration = configuration ?? AppManagerConfiguration.Instance;
                using (var started = new ManualResetEventSlim())
                {
                    // The constructor waits until the service calls started.Set, so a client that
                    // connects right afterwards finds the pipe.
                    thread = new Thread(() => new AppManagerService(this.configuration).StartAndStop(stop.Token, started.Set));
                    thread.Start();
                    started.Wait();
                }
            }

            public void Dispose()
            {
                stop.Cancel();

                // Mono's pipe server does not cancel a wait for a connection: one last client ends it.
                using (var pipe = new NamedPipeClientStream(configuration.ServerPipeName))
                {
                    pipe.Connect(5000);
                }

                // Join waits for StartAndStop to return, so this service is gone before the next
                // test starts one with the same names.
                thread.Join();
            }
        }

        /// <summary>Points Mono's event log at a folder of its own until disposed.</summary>
        private sealed class LocalEventLog : IDisposable
        {
            private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

            /// <summary>
            /// The variable applies to the whole process until Dispose clears it.
            /// </summary>
            public LocalEventLog() => Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);

            /// <summary>
            /// Counts the log files whose text contains the given text; this is zero while nothing
            /// has been logged and the folder does not exist yet.
            /// </summary>
            public int Count(string text) => Directory.Exists(folder) ? Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Count(entry => File.ReadAllText(entry).Contains(text)) : 0;

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                if (Directory.Exists(folder)) { Directory.Delete(folder, true); }
            }
        }

        [Fact]
        public void InvokeRunsTheCommandInTheProcessHostThroughTheService()
        {
            using (new RunningService())
            {
                // No client is created: the command's own Invoke reaches the service without
                // settings that was started above.
                AppManagerResult result = new WriteFileCommand("invoked", file).Invoke();

                Assert.Equal(AppManagerResultStatus.Success, result.Status);
                Assert.Equal("invoked", File.ReadAllText(file));
            }
        }

        [Fact]
        public void ClientGetsVersionUpgradesAndSeesCommandFailures()
        {
            using (new RunningService())
            using (var client = new AppManagerClient())
            {
                // The reported version is 2.0.0, the same text the upgrade below writes to the
                // file.
                Assert.Equal(new Version(2, 0, 0), client.GetVersionNumber());

                // The upgrade command gets [service version, state]: it writes the version to the file.
                AppManagerResult result = client.Upgrade(CommandAssembly, typeof(WriteFileCommand).FullName, file, 10);
                Assert.Equal(AppManagerResultStatus.Success, result.Status);
                Assert.Equal("2.0.0", File.ReadAllText(file));

                // With a mutex request the host holds that mutex while the command runs.
                result = client.Invoke(CommandAssembly, typeof(WriteFileCommand).FullName, new object[] { "under mutex", file }, new MutexRequest { Name = "TalmeRoTestMutex", Timeout = 1000 });
                Assert.Equal(AppManagerResultStatus.Success, result.Status);
                Assert.Equal("under mutex", File.ReadAllText(file));

                // The command's exception comes back through the service as an
                // AppManagerInvocationException whose message names the failing type.
                var error = Assert.Throws<AppManagerInvocationException>(() => client.Invoke(CommandAssembly, typeof(FailingCommand).FullName, new object[0], null));
                Assert.Contains(typeof(FailingCommand).FullName, error.Message);
            }
        }

        [Fact]
        public void StopIsLoggedWhenAClientStaysConnectedPastTheWait()
        {
            // Its own settings give this test its own pipe and service names, apart from the
            // default service.
            var configuration = new AppManagerConfiguration("Lingering");
            using (var log = new LocalEventLog())
            {
                using (var client = new NamedPipeClientStream(configuration.ServerPipeName))
                {
                    using (new RunningService(configuration))
                    {
                        client.Connect(5000);
                    }

                    // The stopped service waits two seconds for its clients: this one outlasts the wait.
                    Thread.Sleep(1000);
                }

                // The stop must be logged exactly once, and up to ten seconds are allowed for the
                // entry to appear.
                Assert.True(SpinWait.SpinUntil(() => log.Count("Application Manager stopped.") == 1, 10000));
            }
        }

        [Fact]
        public void AFailingPipeIsNotCreatedAgainAtOnce()
        {
            var configuration = new AppManagerConfiguration("Taken");
            using (var log = new LocalEventLog())
            using (new NamedPipeServerStream(configuration.ServerPipeName, PipeDirection.InOut, 1))
            using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            {
                // This runs on the test thread until the token cancels itself after two seconds.
                new AppManagerService(configuration).StartAndStop(stop.Token);

                // Between one and three logged errors in two seconds shows the pipe is retried
                // after a pause rather than in a tight loop.
                Assert.InRange(log.Count("An error occurred in a client handling task"), 1, 3);
            }
        }

        [Fact]
        public void ServerRefusesInvocationsDuringAnUpgradeAndEndsCommandsThatRunTooLong()
        {
            // A one-second limit is far below SlowCommand's thirty-second sleep.
            var server = new AppManagerServer(TimeSpan.FromSeconds(1));
            Assert.True(AppManagerUpgradeCircuitBreaker.BeginUpgrade(1));
            try
            {
                // The upgrade holds the breaker on this thread, so another thread invokes.
                AppManagerResult result = null;
                var invoker = new Thread(() => result = server.Invoke(CommandAssembly, typeof(WriteFileCommand).FullName, new object[] { "x", file }, null));
                invoker.Start();
                invoker.Join();
                Assert.Equal(AppManagerResultStatus.CircuitBroken, result.Status);
            }
            finally
            {
                AppManagerUpgradeCircuitBreaker.EndUpgrade();
            }

            // Once the breaker is released, calls run again; this one exceeds the limit and
            // reports the timeout in its inner exception.
            var timeout = Assert.Throws<AppManagerInvocationException>(() => server.Invoke(CommandAssembly, typeof(SlowCommand).FullName, new object[0], null));
            Assert.Contains("timed out", timeout.InnerException.Message);
        }

        [Fact]
        public void ProxyChecksPreconditionsAndAnswersErrorWithoutAService()
        {
            // The proxy refuses an empty type name and a negative timeout before making any call.
            using (IAppManager manager = AppManagerClientFactory.GetNewAppManager())
            {
                Assert.Throws<ArgumentException>(() => manager.Invoke(CommandAssembly, "", null, null));
                Assert.Throws<ArgumentOutOfRangeException>(() => manager.Upgrade(CommandAssembly, typeof(WriteFileCommand).FullName, null, -1));

                // With no service running, the call returns an Error result carrying the proxy's
                // remoting message instead of throwing.
                AppManagerResult result = manager.Invoke(CommandAssembly, typeof(WriteFileCommand).FullName, new object[] { "x", file }, null);
                Assert.Equal(AppManagerResultStatus.Error, result.Status);
                Assert.Equal(AppManagerClientProxy.RemotingErrorMessage, result.ErrorMessage);
            }
        }

        [Fact]
        public void ExecuteOrInvokeRunsInProcessForAnAdministrator()
        {
            // No service is started in this test, so success means the command ran without one.
            AppManagerResult result = new WriteFileCommand("in process", file).ExecuteOrInvoke();

            Assert.Equal(AppManagerResultStatus.Success, result.Status);
            Assert.Equal("in process", File.ReadAllText(file));
        }
    }
}
