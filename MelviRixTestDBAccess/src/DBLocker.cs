/*
 * Holds the static reader-writer lock and 60-second timeout the database accessors share.
 */
using System.Threading;

namespace MelviRix.Test.DBAccess
{
    public class DBLocker
    {
        public const int timeout = 60000; // milliseconds
        public static ReaderWriterLock rwLock = new ReaderWriterLock();
    }
}
