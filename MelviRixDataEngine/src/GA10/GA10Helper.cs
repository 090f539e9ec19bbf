/*
 * Static GA10 helpers cover initializing, listing registered device IDs, registering an offline
 * device and unregistering. As written, each call does no work and returns an empty list or true.
 */
using System;
using System.Collections.Generic;

using MelviRix.Log;
using MelviRix.Test.Base;

namespace MelviRix.Data.Engine.GA10
{
    /// <summary>
    /// GA10绕过DataEngine操作GA10
    /// </summary>
    public class GA10Helper
    {
        public static void Initialize(bool cleanResidualWork)
        {

        }

        public static List<Guid> GetRegisterDevIDList()
        {
            // Each call returns a new empty list.
            return new List<Guid>();
        }

        //离线GA10，给Recovery使用
        public static bool RegisterOfflineGA10Device(DeviceSetting setting)
        {
            return true;
        }

        public static bool UnregisterGA10Device(Guid devID)
        {
            return true;
        }

    }
}
