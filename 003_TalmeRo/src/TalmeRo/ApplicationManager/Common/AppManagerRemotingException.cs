/*
 * Serializable RemotingException subtype for application manager remoting failures, with message,
 * inner-exception and deserialization constructors so it can cross the remoting boundary.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Serialization;

namespace TalmeRo.ApplicationManager.Common {
    [Serializable]
    public class AppManagerRemotingException : RemotingException {
        public AppManagerRemotingException() { }

        public AppManagerRemotingException(string message) : base(message) { }

        public AppManagerRemotingException(string message, System.Exception ex) : base(message, ex) { }

        protected AppManagerRemotingException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
