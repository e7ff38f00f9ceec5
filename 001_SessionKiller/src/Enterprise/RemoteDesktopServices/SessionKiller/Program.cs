/*
 * Ends every process with a given name in the caller's own Windows session, after an optional
 * OK/Cancel prompt listing those that have windows. Leaving out the first argument, or passing
 * anything other than the integer 2, turns the prompt on. The second argument names the process
 * and defaults to mstsc. The exit code is -1 when the user cancels and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Enterprise.RemoteDesktopServices.SessionKiller
{
    public static class Program
    {
        /// <summary>
        /// Wraps a raw handle so the message box is owned by whatever window is in the foreground.
        /// </summary>
        private class Window : IWin32Window
        {
            private readonly IntPtr handle;

            internal Window(IntPtr handle) { this.handle = handle; }

            public IntPtr Handle { get { return handle; } }
        }

        [DllImport("user32.dll", SetLastError = false)]
        private static extern IntPtr GetForegroundWindow();

        [STAThread]
        public static int Main(string[] argv)
        {
            int type;

            // Example: "2" skips the prompt, while "1", "abc" or no argument shows it.
            var confirmClose = argv.Length == 0 || !int.TryParse(argv[0], out type) || type != 2;

            var processName = argv.Length > 1 ? argv[1] : "mstsc";

            // Any name other than mstsc is labelled Citrix in the prompt.
            var appName = processName == "mstsc" ? "Remote Desktop" : "Citrix";

            IEnumerable<Process> processes;

            var sessionId = Process.GetCurrentProcess().SessionId;

            if (confirmClose)
            {
                Application.EnableVisualStyles();

                Application.SetCompatibleTextRenderingDefault(false);

                // Only titled windows are listed, since the prompt shows each title. The query is
                // lazy, so it runs again at Count and at Select.
                processes = Process.GetProcessesByName(processName).Where(p => p.SessionId == sessionId && !p.HasExited && !string.IsNullOrEmpty(p.MainWindowTitle));

                // With no matching windows, no prompt appears and the processes are ended.
                if (processes.Count() > 0 && MessageBox.Show(new Window(GetForegroundWindow()), $"The following {appName} applications will be automatically closed:\r\n{string.Join("\r\n", processes.Select(p => "    " + p.MainWindowTitle))}", "TalmeRo One " + appName + " Services", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.Cancel)
                {
                    return -1;
                }
            }

            // The process list is fetched again without the title filter, so processes of this
            // name in this session that have no window are also ended.
            processes = Process.GetProcessesByName(processName).Where(p => p.SessionId == sessionId);

            foreach (var process in processes)
            {
                // A process may exit after the list is taken, so exited ones are skipped.
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }

            return 0;
        }
    }
}
