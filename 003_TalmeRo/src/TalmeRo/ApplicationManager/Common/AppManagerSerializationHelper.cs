using System;
using Newtonsoft.Json.Converters;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace TalmeRo.ApplicationManager.Common {
    public static class AppManagerSerializationHelper {
        /// <summary>
        /// A new formatter on every read, because a formatter belongs to one JsonRpc. System.Version
        /// travels as its text.
        /// </summary>
        public static JsonMessageFormatter StreamMessageFormatter {
            get {
                var formatter = new JsonMessageFormatter();
                formatter.JsonSerializer.Converters.Add(new VersionConverter());
                return formatter;
            }
        }

        /// <summary>
        /// Rebuilds the application manager exception that a remote call failed with, its inner
        /// exceptions included. Any other exception type becomes an <see cref="AppManagerInvocationException"/>.
        /// </summary>
        public static Exception ReconstructExceptionFromRemoteInvocationException(CommonErrorData errorData) {
            if (errorData == null) {
                return new AppManagerInvocationException("The remote invocation failed without error data.");
            }

            Exception inner = errorData.Inner == null ? null : ReconstructExceptionFromRemoteInvocationException(errorData.Inner);

            if (errorData.TypeName == typeof(AppManagerRemotingException).FullName) {
                return new AppManagerRemotingException(errorData.Message, inner);
            }

            return new AppManagerInvocationException(errorData.Message, inner);
        }
    }
}
