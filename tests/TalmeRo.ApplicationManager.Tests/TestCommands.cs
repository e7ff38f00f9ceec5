/*
 * Commands the tests load by type name. WriteFileCommand overwrites a file with its text,
 * FailingCommand throws InvalidOperationException, and SlowCommand sleeps thirty seconds to exceed
 * a server time limit. Each has a public parameterless constructor, which the host's
 * Activator.CreateInstance needs, and gives its state as an object array.
 */
using System;
using System.IO;
using System.Threading;
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.Tests
{
    /// <summary>Writes its text to its file; its state is the two strings.</summary>
    public sealed class WriteFileCommand : BaseAppManagerInvocable
    {
        private string text;
        private string path;

        public WriteFileCommand() { }

        public WriteFileCommand(string text, string path)
        {
            this.text = text;
            this.path = path;
        }

        protected override void DoExecute() => File.WriteAllText(path, text);

        protected override object[] GetState() => new object[] { text, path };

        protected override void RestoreState(object[] state)
        {
            // The order must match GetState: the text first, then the path.
            text = (string)state[0];
            path = (string)state[1];
        }
    }

    public sealed class FailingCommand : BaseAppManagerInvocable
    {
        protected override void DoExecute() => throw new InvalidOperationException("The command failed.");

        protected override object[] GetState() => new object[0];

        protected override void RestoreState(object[] state) { }
    }

    public sealed class SlowCommand : BaseAppManagerInvocable
    {
        protected override void DoExecute() => Thread.Sleep(TimeSpan.FromSeconds(30));

        protected override object[] GetState() => new object[0];

        protected override void RestoreState(object[] state) { }
    }
}
