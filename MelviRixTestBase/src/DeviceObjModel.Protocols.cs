/*
 * Plain data structs for a Modbus device: a port number plus a description holding a device name,
 * an option count and five option strings.
 */
using System;

namespace MelviRix.Test.Base
{
    public struct ModbusDeviceInfo
    {
        public SPModbusDescription description;
        public UInt16 portNo;
    }

    public struct SPModbusDescription
    {
        public String devName;
        public Int32 optionNum;
        public String options01;
        public String options02;
        public String options03;
        public String options04;
        public String options05;
    }

}
