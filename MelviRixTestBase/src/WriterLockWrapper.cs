/*
 * Holds a ReaderWriterLock's writer lock for the length of a using block. The constructor acquires
 * the lock and Dispose releases it.
 */
using System;
using System.Threading;

namespace MelviRix.Test.Base
{
    public class WriterLockWrapper : IDisposable
    {
        private ReaderWriterLock _rwlock;

        public WriterLockWrapper(ReaderWriterLock rwlock, Int32 millisecondsTimeout)
        {
            rwlock.AcquireWriterLock(millisecondsTimeout);
            _rwlock = rwlock;
        }

        public void Dispose()
        {
            if (_rwlock != null)
            {
                _rwlock.ReleaseWriterLock();
                // Clearing the field makes any later Dispose do nothing.
                _rwlock = null;
            }
        }
    }
}
