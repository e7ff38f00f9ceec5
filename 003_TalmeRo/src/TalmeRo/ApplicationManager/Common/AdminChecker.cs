using System.Security.Principal;

namespace TalmeRo.ApplicationManager.Common {
    internal static class AdminChecker {
        /// <summary>
        /// Whether the current Windows identity is in the Administrators role.
        /// </summary>
        public static bool IsAdmin() {
            using (var identity = WindowsIdentity.GetCurrent()) {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
