namespace TalmeRo.ApplicationManager.Common {
    public static class AppManagerClientFactory {
        /// <summary>
        /// Each client runs in an AppDomain of its own; dispose it to unload that domain.
        /// </summary>
        public static IAppManager GetNewAppManager() {
            return new AppManagerClientProxy();
        }
    }
}
