namespace TalmeRo.ApplicationManager.Common {
    /// <summary>
    /// A command that the process host creates by its type name and runs with the caller's state.
    /// </summary>
    public interface IAppManagerInvocable {
        AppManagerResult Invoke(bool waitedForMutex, object state);
    }
}
