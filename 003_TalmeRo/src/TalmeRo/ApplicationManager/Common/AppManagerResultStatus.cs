/*
 * Outcome of a call; CircuitBroken marks one refused during an upgrade.
 */
namespace TalmeRo.ApplicationManager.Common {
    public enum AppManagerResultStatus {
        Success,
        Error,
        CircuitBroken
    }
}
