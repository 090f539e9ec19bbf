namespace MelviRix.Modbus
{
    /// <summary>
    /// Register data types by their define-file names (SMRRegister.dataType codes, the
    /// ModbusDefine.MRDATATYPE_* values). MODBUS.cs names them through a using alias, because
    /// MelviRix.Data.Core also has a DataType.
    /// </summary>
    public static class DataType
    {
        public const int INT16 = ModbusDefine.MRDATATYPE_Int16;
        public const int UINT16 = ModbusDefine.MRDATATYPE_UInt16;
        public const int INT32_B = ModbusDefine.MRDATATYPE_Int32B;
        public const int INT32_L = ModbusDefine.MRDATATYPE_Int32L;
        public const int UINT32_B = ModbusDefine.MRDATATYPE_UInt32B;
        public const int UINT32_L = ModbusDefine.MRDATATYPE_UInt32L;
        public const int FLOAT_B = ModbusDefine.MRDATATYPE_FloatB;
        public const int FLOAT_L = ModbusDefine.MRDATATYPE_FloatL;
        public const int DOUBLE_B = ModbusDefine.MRDATATYPE_DoubleB;
        public const int DOUBLE_L = ModbusDefine.MRDATATYPE_DoubleL;
    }
}
