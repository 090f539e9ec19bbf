/*
 * Pairs a free hard-disk space figure with a trial-mode flag as one value.
 */
using System;

namespace MelviRix.Test.Base
{
    public struct ServerStatus
    {
        public long HardDiskFreeSpace { get; set;}
        public Boolean trialMode { get; set; }    
    }
}
