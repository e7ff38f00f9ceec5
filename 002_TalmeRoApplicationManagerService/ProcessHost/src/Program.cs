using System;
using StreamJsonRpc;

namespace TalmeRo.ApplicationManager.ProcessHost
{
    /// <summary>
    /// Runs the commands that AppManagerHostProcessLauncher sends over JSON-RPC on standard input and output.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var output = Console.OpenStandardOutput();
            var input = Console.OpenStandardInput();

            // What the commands write to the console must not reach the JSON-RPC stream.
            Console.SetOut(Console.Error);

            using (var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(output, input), new AppManagerProcessHost()))
            {
                rpc.StartListening();

                // The host ends when its input closes.
                rpc.Completion.ContinueWith(completion => { }).Wait();
            }
        }
    }
}
