/*
 * Drives the service executable's Main with command lines and checks what it leaves behind. These
 * are the ImagePath registry values of both services and the usage text on standard output. It
 * also checks the channel type filter, which reads a MutexRequest back but throws
 * SecurityException for an AppManagerResult.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using Microsoft.Win32;
using TalmeRo.ApplicationManager.Common;
using TalmeRo.ApplicationManager.Service;
using TalmeRo.ApplicationManager.Service.ChannelSink;
using Xunit;

namespace TalmeRo.ApplicationManager.Tests
{
    public class ServiceProgramTests
    {
        private static readonly string ServicePath = typeof(Program).Assembly.Location;

        /// <summary>
        /// Reads the service's registry value directly; null comes back when the key or the value
        /// is absent.
        /// </summary>
        private static object ImagePath(string serviceName) =>
            Registry.GetValue($@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{serviceName}", "ImagePath", null);

        [Fact]
        public void ConfigureServicesWritesBothImagePaths()
        {
            Program.Main(new[] { "ConfigureServices", "ConfigureTest" });

            var configuration = new AppManagerConfiguration("ConfigureTest");
            // With settings, each image path is the quoted executable, then the run command, then
            // the settings: "Run ConfigureTest" for the main service, "RunLegacy ConfigureTest"
            // for the legacy one.
            Assert.Equal($"\"{ServicePath}\" Run ConfigureTest", ImagePath(configuration.ServiceShortName));
            Assert.Equal($"\"{ServicePath}\" RunLegacy ConfigureTest", ImagePath(configuration.LegacyServiceShortName));

            Program.Main(new[] { "ConfigureServices" });

            // Without settings, the legacy image path is the quoted executable alone.
            Assert.Equal($"\"{ServicePath}\"", ImagePath(AppManagerConfiguration.Instance.LegacyServiceShortName));
        }

        [Fact]
        public void UnknownCommandPrintsTheUsage()
        {
            var output = new StringWriter();
            TextWriter original = System.Console.Out;
            // Main writes its usage to Console.Out, which is swapped for a StringWriter and
            // restored in finally because the console is shared by the whole process.
            System.Console.SetOut(output);
            try
            {
                Program.Main(new[] { "Unknown" });
            }
            finally
            {
                System.Console.SetOut(original);
            }

            Assert.StartsWith("Usage: AppManagerService.exe <command> [settings]", output.ToString());
        }

        [Fact]
        public void TypeFilterLetsAMutexRequestThroughAndRefusesOtherTypes()
        {
            var request = new MemoryStream();
            new BinaryFormatter().Serialize(request, new MutexRequest { Name = "filtered", Timeout = 10 });
            request.Position = 0;
            // The filtering formatter reads the MutexRequest back with its name intact.
            Assert.Equal("filtered", ((MutexRequest)AppManagerTypeFilterChannelSink.CreateBinaryFormatter().Deserialize(request)).Name);

            var result = new MemoryStream();
            new BinaryFormatter().Serialize(result, new AppManagerResult(AppManagerResultStatus.Success));
            result.Position = 0;
            Assert.Throws<SecurityException>(() => AppManagerTypeFilterChannelSink.CreateBinaryFormatter().Deserialize(result));
        }
    }
}
