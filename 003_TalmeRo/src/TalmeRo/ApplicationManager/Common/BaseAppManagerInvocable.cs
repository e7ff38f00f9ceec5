/*
 * Base for actions that run either in-process or through an application manager client; subclasses
 * supply the work and a flat object[] state. Invoke sends the subclass's assembly location, full
 * type name and GetState() to the client, and the explicit interface Invoke restores that state
 * before executing.
 */
using System.Reflection;

namespace TalmeRo.ApplicationManager.Common {
    public abstract class BaseAppManagerInvocable : IAppManagerInvocable {
        protected abstract void DoExecute();

        protected abstract object[] GetState();
        protected abstract void RestoreState(object[] state);

        public AppManagerResult Execute() {
            DoExecute();
            return new AppManagerResult(AppManagerResultStatus.Success);
        }

        /// <summary>
        /// Runs directly when AdminChecker.IsAdmin() is true, otherwise goes through a new client.
        /// </summary>
        public AppManagerResult ExecuteOrInvoke() {
            if (AdminChecker.IsAdmin()) {
                return this.Execute();
            }

            return this.Invoke();
        }

        public AppManagerResult Invoke() {
            using (var client = AppManagerClientFactory.GetNewAppManager()) {
                var type = this.GetType();

                return client.Invoke(type.Assembly.Location, type.FullName, GetState(), null);
            }
        }

        AppManagerResult IAppManagerInvocable.Invoke(bool waitedForMutex, object state) {
            RestoreState((object[]) state);
            return Execute();
        }
    }
}
