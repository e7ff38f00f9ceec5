using System.Threading;

namespace TalmeRo.ApplicationManager.Service
{
    /// <summary>
    /// One process-wide lock: invocations share read locks and an upgrade takes the write lock.
    /// Locks belong to the thread, so each Begin and its End must run on the same thread.
    /// </summary>
    public static class AppManagerUpgradeCircuitBreaker
    {
        private static ReaderWriterLockSlim upgradeLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Begin invocation of an app manager command. Blocks for exclusive write access to begin an upgrade.
        /// </summary>
        public static bool BeginInvoke()
        {
            try
            {
                // Zero timeout: a request is refused at once, not queued, while a writer holds or
                // is waiting for the lock.
                return upgradeLock.TryEnterReadLock(0);
            }
            catch (LockRecursionException)
            {
                // This should only be an issue in DEBUG mode if the caller, that created this As the Same THREAD is used in this service.
                return false;
            }
        }

        /// <summary>
        /// End successful invocation of an app manager command. Releases any read lock currently held.
        /// </summary>
        public static void EndInvoke()
        {
            if (upgradeLock.IsReadLockHeld)
            {
                upgradeLock?.ExitReadLock();
            }
        }

        /// <summary>
        /// Begin upgrade of the service. This will block any new invocations until the upgrade is completed. Do not call this method the same thread BeginInvoke is called (i.e. don't run inside AppManagerService).
        /// </summary>
        public static bool BeginUpgrade(int timeout)
        {
            try
            {
                // Only one thread can hold the upgradeable read lock, so a second concurrent
                // upgrade is refused immediately.
                if (!upgradeLock.TryEnterUpgradeableReadLock(0))
                {
                    return false;
                }
            }
            catch (LockRecursionException)
            {
                // This should only be an issue in DEBUG mode if the caller, that created this As the Same THREAD is used in this service.
                return false;
            }

            // The timeout is in seconds, e.g. 30 becomes 30000 ms of waiting for active
            // invocations to release their read locks. If it expires, the upgradeable read lock
            // stays held until EndUpgrade.
            return upgradeLock.TryEnterWriteLock(timeout * 1000);
        }

        /// <summary>
        /// End upgrade of the service. This will release any write lock and then release any upgradeable read lock that is currently held.
        /// </summary>
        public static void EndUpgrade()
        {
            // Locks are released in reverse order of entry: the write lock first, then the
            // upgradeable read lock.
            if (upgradeLock.IsWriteLockHeld)
            {
                upgradeLock?.ExitWriteLock();
            }

            if (upgradeLock.IsUpgradeableReadLockHeld)
            {
                upgradeLock?.ExitUpgradeableReadLock();
            }
        }
    }
}
