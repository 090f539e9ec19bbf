/*
 * Plain value types for a device's runtime state: an index, a working status, a communication
 * status and a one-byte quality value. Both enums start at None = 0, so a zeroed DeviceState reads
 * as None/None.
 */
using System;

namespace MelviRix.Test.Base
{
    public struct DeviceState
    {
        public Int32 index;
        public DeviceStatus status;
        public DeviceCommStatus commSts;
        public Byte commQuality;
    }

    public enum DeviceStatus
    {
        None = 0,       // 没有初始化, 或者是发生故障了
        Acquiring,      // 正在正常数据采集
        Calculating,    // 正在计算趋势数据
        Recording       // 正在记录数据
    }

    public enum DeviceCommStatus
    {
        None = 0,       // 没有初始化, 或者是发生故障了
        Normal,
        Error,
        Retrying
    }
}
