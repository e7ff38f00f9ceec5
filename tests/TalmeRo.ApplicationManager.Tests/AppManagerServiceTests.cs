using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using TalmeRo.ApplicationManager.Common;
using TalmeRo.ApplicationManager.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalmeRo.ApplicationManager.Tests
{
    public sealed class AppManagerServiceTests : IDisposable
    {
        private static readonly string CommandAssembly = typeof(WriteFileCommand).Assembly.Location;
        private readonly string file = Path.GetTempFileName();

        public void Dispose() => File.Delete(file);

        /// <summary>Runs the service of the empty settings, the one that the factory's client calls, until disposed.</summary>
        private sealed class RunningService : IDisposable
        {
            private readonly CancellationTokenSource stop = new CancellationTokenSource();
            private readonly Thread thread;

            public RunningService()
            {
                using (var started = new ManualResetEventSlim())
                {
                    thread = new Thread(() => new AppManagerService(AppManagerConfiguration.Instance).StartAndStop(stop.Token, started.Set));
                    thread.Start();
                    started.Wait();
                }
            }

            public void Dispose()
            {
                stop.Cancel();

                // Mono's pipe server does not cancel a wait for a connection: one last client ends it.
                using (var pipe = new NamedPipeClientStream(AppManagerConfiguration.Instance.ServerPipeName))
                {
                    pipe.Connect(5000);
                }

                thread.Join();
            }
        }

        [Fact]
        public void InvokeRunsTheCommandInTheProcessHostThroughTheService()
        {
            using (new RunningService())
            {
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
                Assert.Equal(new Version(2, 0, 0), client.GetVersionNumber());

                // The upgrade command gets [service version, state]: it writes the version to the file.
                AppManagerResult result = client.Upgrade(CommandAssembly, typeof(WriteFileCommand).FullName, file, 10);
                Assert.Equal(AppManagerResultStatus.Success, result.Status);
                Assert.Equal("2.0.0", File.ReadAllText(file));

                // With a mutex request the host holds that mutex while the command runs.
                result = client.Invoke(CommandAssembly, typeof(WriteFileCommand).FullName, new object[] { "under mutex", file }, new MutexRequest { Name = "TalmeRoTestMutex", Timeout = 1000 });
                Assert.Equal(AppManagerResultStatus.Success, result.Status);
                Assert.Equal("under mutex", File.ReadAllText(file));

                var error = Assert.Throws<AppManagerInvocationException>(() => client.Invoke(CommandAssembly, typeof(FailingCommand).FullName, new object[0], null));
                Assert.Contains(typeof(FailingCommand).FullName, error.Message);
            }
        }

        [Fact]
        public void ServerRefusesInvocationsDuringAnUpgradeAndEndsCommandsThatRunTooLong()
        {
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

            var timeout = Assert.Throws<AppManagerInvocationException>(() => server.Invoke(CommandAssembly, typeof(SlowCommand).FullName, new object[0], null));
            Assert.Contains("timed out", timeout.InnerException.Message);
        }

        [Fact]
        public void ProxyChecksPreconditionsAndAnswersErrorWithoutAService()
        {
            using (IAppManager manager = AppManagerClientFactory.GetNewAppManager())
            {
                Assert.Throws<ArgumentException>(() => manager.Invoke(CommandAssembly, "", null, null));
                Assert.Throws<ArgumentOutOfRangeException>(() => manager.Upgrade(CommandAssembly, typeof(WriteFileCommand).FullName, null, -1));

                AppManagerResult result = manager.Invoke(CommandAssembly, typeof(WriteFileCommand).FullName, new object[] { "x", file }, null);
                Assert.Equal(AppManagerResultStatus.Error, result.Status);
                Assert.Equal(AppManagerClientProxy.RemotingErrorMessage, result.ErrorMessage);
            }
        }

        [Fact]
        public void ExecuteOrInvokeRunsInProcessForAnAdministrator()
        {
            AppManagerResult result = new WriteFileCommand("in process", file).ExecuteOrInvoke();

            Assert.Equal(AppManagerResultStatus.Success, result.Status);
            Assert.Equal("in process", File.ReadAllText(file));
        }
    }
}
