using System;
using Newtonsoft.Json;

namespace TalmeRo.ApplicationManager.Common {
    /// <summary>
    /// Serializable so the result can cross AppDomains, remoting and JSON-RPC.
    /// </summary>
    [Serializable]
    public class AppManagerResult {
        public AppManagerResult(AppManagerResultStatus status) : this(status, null) { }

        [JsonConstructor]
        public AppManagerResult(AppManagerResultStatus status, string errorMessage) {
            Status = status;
            ErrorMessage = errorMessage;
        }

        public AppManagerResultStatus Status { get; }

        public string ErrorMessage { get; }
    }
}
