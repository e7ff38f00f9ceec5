/*
 * A command-line example that builds an AppendLineCommand from a file path and a text, then
 * invokes it. It prints the status and any error message, and exits with 0 only on Success. The
 * parameterless constructor, GetState and RestoreState let the command be rebuilt elsewhere from
 * its two strings.
 */
using System;
using System.IO;
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.Examples
{
    /// <summary>Appends a line of text to a file, run by the App Manager service.</summary>
    public sealed class AppendLineCommand : BaseAppManagerInvocable
    {
        private string path;
        private string text;

        public AppendLineCommand() { }

        public AppendLineCommand(string path, string text)
        {
            this.path = path;
            this.text = text;
        }

        protected override void DoExecute() => File.AppendAllText(path, text + Environment.NewLine);

        protected override object[] GetState() => new object[] { path, text };

        protected override void RestoreState(object[] state)
        {
            path = (string)state[0];
            text = (string)state[1];
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: AppendLine.exe <file> <text>");
                return 1;
            }

            // The path is made absolute here, because a relative path would resolve against the
            // working directory of whichever process runs the command.
            AppManagerResult result = new AppendLineCommand(Path.GetFullPath(args[0]), args[1]).Invoke();
            Console.WriteLine($"{result.Status} {result.ErrorMessage}");
            return result.Status == AppManagerResultStatus.Success ? 0 : 1;
        }
    }
}
