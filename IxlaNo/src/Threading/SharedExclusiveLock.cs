/*
 * Wraps ReaderWriterLockSlim in disposable handles: the handle constructors enter the read or
 * write lock and Dispose exits it, so a using block holds shared or exclusive access for its
 * scope. The parameterless constructor uses the library's default recursion policy.
 */
using System.Threading;

namespace IxlaNo.Threading
{
    public class SharedExclusiveLock
    {
        private readonly ReaderWriterLockSlim _rwLock;

        public SharedExclusiveLock()
        {
            _rwLock = new ReaderWriterLockSlim();
        }

        public SharedExclusiveLock(LockRecursionPolicy lockRecursionPolicy)
        {
            _rwLock = new ReaderWriterLockSlim(lockRecursionPolicy);
        }

        public ReadLockSlim GetSharedLock()
        {
            return new ReadLockSlim(_rwLock);
        }

        public WriteLockSlim GetExclusiveLock()
        {
            return new WriteLockSlim(_rwLock);
        }
    }

    public class WriteLockSlim : System.IDisposable
    {
        private readonly ReaderWriterLockSlim _lockSlim;

        public WriteLockSlim(ReaderWriterLockSlim lockSlim)
        {
            _lockSlim = lockSlim;
            // Blocks until no reader or writer holds the lock.
            _lockSlim.EnterWriteLock();
        }

        public void Dispose()
        {
            // IsWriteLockHeld refers to the calling thread, so Dispose on a thread that does not
            // hold the write lock does nothing rather than throw.
            if (_lockSlim.IsWriteLockHeld)
                _lockSlim.ExitWriteLock();
        }
    }

    public class ReadLockSlim : System.IDisposable
    {
        private readonly ReaderWriterLockSlim _lockSlim;

        public ReadLockSlim(ReaderWriterLockSlim lockSlim)
        {
            _lockSlim = lockSlim;
            _lockSlim.EnterReadLock();
        }

        public void Dispose()
        {
            // Same check for the read lock on the calling thread.
            if (_lockSlim.IsReadLockHeld)
                _lockSlim.ExitReadLock();
        }
    }
}
