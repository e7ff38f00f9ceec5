using System;

namespace TalmeRo.ApplicationManager.Common {
    /// <summary>
    /// The named mutex that the process host waits for before it runs a command.
    /// </summary>
    [Serializable]
    public class MutexRequest {
        public string Name { get; set; }

        /// <summary>
        /// How long to wait for the mutex, in milliseconds.
        /// </summary>
        public int Timeout { get; set; }
    }
}
