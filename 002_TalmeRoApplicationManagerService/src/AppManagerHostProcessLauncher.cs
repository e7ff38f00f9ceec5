/*
 * Launches a separate host executable that matches the target framework of a given assembly, and
 * returns a JSON-RPC proxy that talks to that host over the child's standard input and output.
 * CreateProxyForAssembly reads the assembly's TargetFrameworkAttribute through DetectFramework. It
 * then picks the net48 or net8.0-windows host folder under the running assembly's directory,
 * starts the host and attaches the proxy. The process, its two streams, the message handler and
 * the RPC connection are kept in fields so that Dispose can kill the host and release them.
 * Calling CreateProxyForAssembly again overwrites these fields.
 */
using StreamJsonRpc;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Versioning;

namespace TalmeRo.ApplicationManager.Service
{
    public class AppManagerHostProcessLauncher : IDisposable
    {
        private Process process;

        private Stream sender;
        private Stream reader;
        private JsonRpc rpc;
        private HeaderDelimitedMessageHandler messageHandler;

        /// <summary>
        /// Creates a proxy for the specified assembly.
        /// </summary>
        public TalmeRo.ApplicationManager.Common.IAppManagerAsync CreateProxyForAssembly(string assemblyPath)
        {
            if (!File.Exists(assemblyPath))
            {
                throw new ArgumentException("Assembly file not found.", assemblyPath);
            }

            string runtimePath;
            // Example: an attribute value of ".NETCoreApp,Version=v8.0" upper-cases to text
            // containing ".NETCOREAPP" and selects the net8.0-windows host, while an assembly
            // without the attribute yields ".NETFRAMEWORK" and selects net48.
            string frameworkVersion = DetectFramework(assemblyPath);
            if (frameworkVersion.ToUpperInvariant().Contains(".NETFRAMEWORK"))
            {
                var serviceDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                runtimePath = Path.Combine(serviceDirectory, "ProcessHost", "net48");
            }
            else if (frameworkVersion.ToUpperInvariant().Contains(".NETCOREAPP"))
            {
                var serviceDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                runtimePath = Path.Combine(serviceDirectory, "ProcessHost", "net8.0-windows");
            }
            else
            {
                // Any other framework name, such as a ".NETStandard,Version=v2.0" target, ends
                // here before any process is started.
                throw new Exception("The runtime environment for the specified dll is not supported.");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(runtimePath, "TalmeRo.ApplicationManager.ProcessHost.exe"));
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            // Redirecting the standard streams requires UseShellExecute to be false, and the two
            // redirected pipes carry all of the RPC traffic.
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = runtimePath;

            process = Process.Start(startInfo);

            sender = process.StandardInput.BaseStream;
            reader = process.StandardOutput.BaseStream;
            // Requests are written to the child's input and replies are read from its output, with
            // each message framed by headers.
            messageHandler = new HeaderDelimitedMessageHandler(sender, reader);

            rpc = new JsonRpc(messageHandler);
            // Listening has to start before the proxy is used, or replies from the host would
            // never be read.
            rpc.StartListening();

            // Each call on the returned proxy becomes an RPC request to the host process, and the
            // proxy works only until Dispose tears down the connection.
            return rpc.Attach<TalmeRo.ApplicationManager.Common.IAppManagerAsync>();
        }

        /// <summary>
        /// Detects the framework version in a specified dll.
        /// </summary>
        /// <param name="dllPath">Path to the dll to inspect.</param>
        /// <returns>The target framework name of the dll.</returns>
        public static string DetectFramework(string dllPath)
        {
            using (var fileStream = File.OpenRead(dllPath))
            using (var peReader = new PEReader(fileStream))
            {
                MetadataReader reader = peReader.GetMetadataReader();

                string frameworkValue = null;
                // Only attributes applied to the assembly itself are scanned, and the first
                // TargetFrameworkAttribute found ends the loop.
                foreach (var currentHandle in reader.GetCustomAttributes(EntityHandle.AssemblyDefinition))
                {
                    CustomAttribute attribute = reader.GetCustomAttribute(currentHandle);

                    EntityHandle ctor = attribute.Constructor;
                    string name;
                    // A constructor defined in the inspected assembly itself is a method
                    // definition rather than a member reference, so it gets no name here and its
                    // attribute is never matched.
                    if (ctor.Kind == HandleKind.MemberReference)
                    {
                        name = GetTypeFullName(reader, (MemberReferenceHandle)ctor);
                    }
                    else
                    {
                        name = null;
                    }

                    // The comparison is against
                    // "System.Runtime.Versioning.TargetFrameworkAttribute", the same
                    // namespace-plus-name form that GetTypeFullName builds.
                    if (name == typeof(TargetFrameworkAttribute).FullName)
                    {
                        BlobReader argumentData = reader.GetBlobReader(attribute.Value);

                        // See CustomAttribute shape: https://github.com/dotnet/corefx/blob/3c6454f3f6466b9d69a2ef595cc57bb0b264e25c/src/System.Reflection.Metadata/specs/Ecma-335-Augments.md#DecodingCustomAttributes
                        // Prolog
                        if (argumentData.ReadUInt16() != 1)
                        {
                            throw new BadImageFormatException("Invalid custom attribute prolog");
                        }

                        // The first fixed argument is the framework name string, for example
                        // ".NETFramework,Version=v4.8".
                        frameworkValue = argumentData.ReadSerializedString();
                        break;
                    }
                }

                // The assembly version / type was not detected.  The assembly must be a .NET Framework assembly
                if (frameworkValue == null)
                {
                    return ".NETFRAMEWORK";
                }
                return frameworkValue;
            }
        }

        private static string GetTypeFullName(MetadataReader reader, MemberReferenceHandle ctor)
        {
            MemberReference memberReference = reader.GetMemberReference(ctor);
            EntityHandle parent = memberReference.Parent;

            if (parent.Kind == HandleKind.TypeReference)
            {
                TypeReference typeReference = reader.GetTypeReference((TypeReferenceHandle)parent);
                // The namespace and name are joined with a dot, so a type in the global namespace
                // would come out with a leading dot.
                return reader.GetString(typeReference.Namespace) + "." + reader.GetString(typeReference.Name);
            }

            // Other parents, such as a type specification, give null, and null never equals the
            // attribute name.
            return null;
        }

        /// <summary>Cleans up resources</summary>
        public void Dispose()
        {
            if (process != null)
            {
                try
                {
                    // Any exception from HasExited, Kill or the wait is swallowed, so disposal
                    // always reaches the finally block and the RPC cleanup below.
                    if (!process.HasExited)
                    {
                        process.Kill();

                        // Wait for the process to exit, with a timeout of 1 second
                        process.WaitForExit(1000);
                    }
                }
                catch
                {
                    // Ignore any errors that may occur while killing the process
                }
                finally
                {
                    process.Dispose();
                    process = null;
                }
            }

            // The RPC connection is torn down only after the host process is gone, and then the
            // message handler, whose asynchronous disposal is waited on synchronously.
            rpc?.Dispose();

            messageHandler?.DisposeAsync().GetAwaiter().GetResult();

            // Mono's FileStream throws when two threads close it at once, and the message handler may
            // still be closing these streams after the host process ended.
            try
            {
                sender?.Dispose();
                reader?.Dispose();
            }
            catch (IOException)
            {
            }
        }
    }
}
