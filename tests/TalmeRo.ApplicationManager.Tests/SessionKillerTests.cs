/*
 * Starts a renamed copy of /bin/sleep and runs the SessionKiller program with the arguments 2 and
 * that name. It expects the killer to exit with 0 and the sleeping process to end within five
 * seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TalmeRo.ApplicationManager.Tests
{
    public class SessionKillerTests
    {
        [Fact]
        public void TypeTwoKillsEveryProcessOfTheNameWithoutAsking()
        {
            // A copy of sleep under a name of its own, short enough for the kernel's process name.
            string name = "sk" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name)).FullName;
            string sleep = Path.Combine(directory, name);
            File.Copy("/bin/sleep", sleep);

            using (var victim = Process.Start(new ProcessStartInfo(sleep, "60") { UseShellExecute = false }))
            using (var killer = Process.Start(new ProcessStartInfo(typeof(Enterprise.RemoteDesktopServices.SessionKiller.Program).Assembly.Location, "2 " + name) { UseShellExecute = false }))
            {
                killer.WaitForExit();

                Assert.Equal(0, killer.ExitCode);
                Assert.True(victim.WaitForExit(5000));
            }

            // The folder is removed only after both processes have been disposed.
            Directory.Delete(directory, true);
        }
    }
}
