/*
 * Exception for failed application manager invocations, sent over remoting as a serializable
 * RemotingException subtype with the usual message, inner-exception and deserialization
 * constructors.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Serialization;

namespace TalmeRo.ApplicationManager.Common {
    [Serializable]
    public class AppManagerInvocationException : RemotingException {
        public AppManagerInvocationException() { }

        public AppManagerInvocationException(string message) : base(message) { }

        /// <summary>
        /// Folds both values into the message, e.g. assemblyPath:'a.dll';typeName:'N.T', and keeps
        /// ex as the inner exception.
        /// </summary>
        public AppManagerInvocationException(string assemblyPath, string typeName, System.Exception ex) : this($"assemblyPath:'{assemblyPath}';typeName:'{typeName}'", ex) {

        }

        public AppManagerInvocationException(string message, System.Exception ex) : base(message, ex) { }

        protected AppManagerInvocationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
