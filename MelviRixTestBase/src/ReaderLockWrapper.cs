using System;
using System.Threading;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 读写锁定包装类，新建此类时锁定一个ReaderWriterLock,当dispose时解除该锁定
    /// </summary>
    public class ReaderLockWrapper : IDisposable
    {
        ReaderWriterLock _rwlock;

        /// <summary>
        /// Constructor : Acquires Reader lock
        /// </summary>
        /// <param name="rwlock">读写锁</param>
        /// <param name="millisecondsTimeout">等待加锁时间</param>
        public ReaderLockWrapper(ReaderWriterLock rwlock, int millisecondsTimeout)
        {
            // Throws if the timeout expires. The field is set only after the lock is held, so a
            // failed acquire leaves nothing to release.
            rwlock.AcquireReaderLock(millisecondsTimeout);
            _rwlock = rwlock;
        }
        #region IDisposable 成员

        /// <summary>
        /// Implements Dispose() method of IDisposable interface
        /// Releases Reader lock
        /// </summary>
        public void Dispose()
        {
            if (_rwlock != null)
            {
                // Clearing the field makes a second Dispose do nothing, so the lock is never
                // released twice.
                _rwlock.ReleaseReaderLock();
                _rwlock = null;
            }
        }

        #endregion
    }
}
