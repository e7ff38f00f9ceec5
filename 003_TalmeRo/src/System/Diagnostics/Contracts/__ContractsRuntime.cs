/*
 * Throws a caller-chosen exception type when a precondition is false, after first raising the
 * contract-failure event to get the message to show. The exception is built by reflection, so any
 * TException with a suitable string constructor works, and ArgumentException covers types that
 * have none.
 */
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Diagnostics.Contracts.Internal;
using System.Reflection;
using System.Runtime.ConstrainedExecution;

namespace System.Diagnostics.Contracts
{
    static class __ContractsRuntime

    {
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        [DebuggerNonUserCode]
        internal static void Requires<TException>(bool condition, string msg, string conditionTxt) where TException : Exception
        {
            // A true condition returns at once, so passing checks cost nothing beyond this test.
            if (!condition)
            {
                string displayMessage = ContractHelper.RaiseContractFailedEvent(ContractFailureKind.Precondition, msg, conditionTxt, null);

                Exception exception = null;
                var exceptionConstructor = typeof(TException).GetConstructor(new[] { typeof(string), typeof(string) });
                if (exceptionConstructor != null)
                {
                    // Argument exceptions differ in order: ArgumentOutOfRangeException(paramName,
                    // message) starts with paramName and ArgumentException(message, paramName)
                    // does not. Either way msg goes in the paramName slot and displayMessage in
                    // the message slot. For example, the timeout check's msg "The timeout cannot
                    // be less than zero." becomes the paramName.
                    if (exceptionConstructor.GetParameters()[0].Name == "paramName")
                    {
                        exception = exceptionConstructor.Invoke(new object[] { msg, displayMessage }) as Exception;
                    }
                    else
                    {
                        exception = exceptionConstructor.Invoke(new object[] { displayMessage, msg }) as Exception;
                    }
                }
                else
                {
                    exceptionConstructor = typeof(TException).GetConstructor(new[] { typeof(string) });
                    if (exceptionConstructor != null)
                    {
                        exception = exceptionConstructor.Invoke(new object[] { displayMessage }) as Exception;
                    }
                }

                // This is reached when TException has neither a (string, string) nor a (string)
                // constructor.
                if (exception == null)
                    throw new ArgumentException(displayMessage, msg);
                throw exception;

            }
        }

    }
}
