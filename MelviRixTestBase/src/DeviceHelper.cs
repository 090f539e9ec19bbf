using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// All members are static, so every caller in the process shares one DeviceTypes, DevicePorts
    /// and ModbusDevices, and each call to Setup replaces them for everyone.
    /// </summary>
    public class DeviceHelper
    {
        #region Definition

        //デバイスタイプ(Definition.hから)
        public enum DeviceType
        {
            /// <summary>
            /// None, Modbus (1) and CustomDev (2) are small marker values compared as whole
            /// numbers; the other codes carry kind bits that DevType_KindMask reads, e.g. GX10
            /// 0x04110B01 &amp; 0x3C000000 = 0x04000000.
            /// </summary>
            None = 0,

            CX1000 = 0x04110351,
            CX2000 = 0x04110352,
            DX1000 = 0x04110321,
            DX2000 = 0x04110322,
            MV1000 = 0x04110341,
            MV2000 = 0x04110342,
            FX1000 = 0x04110381,

            MX100 = 0x04110111,
            MW100 = 0x04110112,

            uR10000 = 0x04110211,
            uR20000 = 0x04110212,

            DA100 = 0x04110101,
            DR130 = 0x04110103,
            DR230 = 0x04110104,
            DR240 = 0x04110105,

            /// <summary>
            /// The five GX/GP/GM types share port 34434 in devicePortDict and are the only
            /// non-custom types IsConfigable accepts.
            /// </summary>
            GX10 = 0x04110B01,
            GX20 = 0x04110B02,
            GP10 = 0x04110B03,
            GP20 = 0x04110B04,
            GM10 = 0x04110B05,

            // ゲージ開発
            GATE        = 0x3C110A05,
            /// <summary>
            /// These codes pass IsDAQWORXDevice because their series bits match, e.g. 0x3C110A0B
            /// &amp; 0x00FF3F00 = 0x00110A00 = DevType_DAQWORX, while GX10 gives 0x00110B00 and
            /// fails.
            /// </summary>
            DAQLOGGER   = 0x3C110A0B,
            DAQ32Plus   = 0x3C110A0A,
            MXLOGGER    = 0x3C110A0C,

            // Modbus
            Modbus = 0x00000001,

            // オシロスコープ
            SL1000      = 0x20110102,
            /// <summary>
            /// DPO4054B and DLSeries have 0x31 in the third byte, so they satisfy the 0x00310000
            /// test in IsTriggerOscilloscopeDevice; the other oscilloscope codes have 0x11 there
            /// and do not.
            /// </summary>
            DPO4054B    = 0x20310103,
            DL850E      = 0x20110104,
            DL350       = 0x20110105,
            DL950       = 0x20110106,
            WT5000DS    = 0x20110107,
            DLSeries    = 0x20310108,

            /// <summary>
            /// The kind bits give 0x24000000 for CA6549 (insulation check) and 0x28000000 for
            /// CS9917AX (dielectric check).
            /// </summary>
            CA6549      = 0x24110101,
            CS9917AX    = 0x28110101,

            /// <summary>
            /// 0x2C110101 masks to 0x2C000000, so DRS05 is the only built-in type that
            /// IsLocalDevice accepts.
            /// </summary>
            DRS05       = 0x2C110101,

            // ローカルデバイス
            CustomDev   = 0x00000002,
            /// <summary>
            /// 0x20110201 masks to 0x20000000, so by the mask checks PICO2000 counts as an
            /// oscilloscope kind and fails IsLocalDevice.
            /// </summary>
            PICO2000    = 0x20110201,
        }

        //デバイスポートNo. = 16進数
        private enum DevicePort
        {
            /// <summary>
            /// Ports are stored in decimal, with the hex form in the trailing comments. Several
            /// members share one value, which C# allows; the code only converts them to int when
            /// filling devicePortDict. A value of 0 means the type has no network port.
            /// </summary>
            None = 0,

            CX1000 = 34260,     //0x85D4
            CX2000 = 34260,     //0x85D4
            DX1000 = 34260,     //0x85D4
            DX2000 = 34260,     //0x85D4
            MV1000 = 34260,     //0x85D4
            MV2000 = 34260,     //0x85D4
            FX1000 = 34260,     //0x85D4

            MX100 = 34316,      //0x860C
            MW100 = 34316,      //0x860C

            uR10000 = 34260,    //0x85D4
            uR20000 = 34260,    //0x85D4

            DA100 = 34150,      //0x8566
            DR130 = 34150,      //0x8566
            DR230 = 34150,      //0x8566
            DR240 = 34150,      //0x8566

            GX10 = 34434,       //0x8682
            GX20 = 34434,       //0x8682
            GP10 = 34434,       //0x8682
            GP20 = 34434,       //0x8682
            GM10 = 34434,       //0x8682

            // ゲージ開発
            GATE        = 50295,
            DAQLOGGER   = 50280,
            DAQ32Plus   = 50278,
            MXLOGGER    = 50284,

            /// <summary>
            /// Modbus devices take their ports from each ModbusDeviceInfo.portNo in Setup, not from
            /// this member.
            /// </summary>
            Modbus      = 502,

            // オシロスコープ
            SL1000      = 21,
            /// <summary>
            /// devicePortDict maps every oscilloscope type through DevicePort.SL1000, so all of
            /// them default to port 21.
            /// </summary>
            DPO4054B    = 21,
            DL850E      = 21,
            DL350       = 21,
            DL950       = 21,
            WT5000DS    = 21,
            DLSeries    = 21,

            /// <summary>
            /// Through devicePortDict these types get port 0, so the plain Ethernet branch of
            /// MakeDefaultAddress would build "Ethernet,&lt;host&gt;,0" for them.
            /// </summary>
            CA6549      = 0,
            CS9917AX    = 0,

            DRS05       = 0,

            // ローカルデバイス
            CustomDev   = 0,
            PICO2000    = 0,
        }

        #endregion

        /// <summary>
        /// デバイスタイプ名のリスト
        /// </summary>
        private static Dictionary<string, int> deviceTypeDict = new Dictionary<string, int>()
        {
            { DeviceType.None.ToString(),    Convert.ToInt32(DeviceType.None) },

            { DeviceType.CX1000.ToString(),  Convert.ToInt32(DeviceType.CX1000) },
            { DeviceType.CX2000.ToString(),  Convert.ToInt32(DeviceType.CX2000) },
            { DeviceType.DX1000.ToString(),  Convert.ToInt32(DeviceType.DX1000) },
            { DeviceType.DX2000.ToString(),  Convert.ToInt32(DeviceType.DX2000) },
            { DeviceType.MV1000.ToString(),  Convert.ToInt32(DeviceType.MV1000) },
            { DeviceType.MV2000.ToString(),  Convert.ToInt32(DeviceType.MV2000) },
            { DeviceType.FX1000.ToString(),  Convert.ToInt32(DeviceType.FX1000) },
                                                         
            { DeviceType.MX100.ToString(),   Convert.ToInt32(DeviceType.MX100) },
            { DeviceType.MW100.ToString(),   Convert.ToInt32(DeviceType.MW100) },

            { DeviceType.uR10000.ToString(), Convert.ToInt32(DeviceType.uR10000) },
            { DeviceType.uR20000.ToString(), Convert.ToInt32(DeviceType.uR20000) },

            { DeviceType.DA100.ToString(),   Convert.ToInt32(DeviceType.DA100) },
            { DeviceType.DR130.ToString(),   Convert.ToInt32(DeviceType.DR130) },
            { DeviceType.DR230.ToString(),   Convert.ToInt32(DeviceType.DR230) },
            { DeviceType.DR240.ToString(),   Convert.ToInt32(DeviceType.DR240) },
            
            { DeviceType.GX10.ToString(),    Convert.ToInt32(DeviceType.GX10) },
            { DeviceType.GX20.ToString(),    Convert.ToInt32(DeviceType.GX20) },
            { DeviceType.GP10.ToString(),    Convert.ToInt32(DeviceType.GP10) },
            { DeviceType.GP20.ToString(),    Convert.ToInt32(DeviceType.GP20) },
            { DeviceType.GM10.ToString(),    Convert.ToInt32(DeviceType.GM10) },

            { DeviceType.GATE.ToString(),       Convert.ToInt32(DeviceType.GATE) },
            { DeviceType.DAQLOGGER.ToString(),  Convert.ToInt32(DeviceType.DAQLOGGER) },
            { DeviceType.DAQ32Plus.ToString(),  Convert.ToInt32(DeviceType.DAQ32Plus) },
            { DeviceType.MXLOGGER.ToString(),   Convert.ToInt32(DeviceType.MXLOGGER) },

            { DeviceType.SL1000.ToString(),   Convert.ToInt32(DeviceType.SL1000) },
            { DeviceType.DPO4054B.ToString(), Convert.ToInt32(DeviceType.DPO4054B) },
            { DeviceType.DL850E.ToString(),   Convert.ToInt32(DeviceType.DL850E) },
            { DeviceType.DL350.ToString(),    Convert.ToInt32(DeviceType.DL350) },
            { DeviceType.DLSeries.ToString(), Convert.ToInt32(DeviceType.DLSeries) },

            { DeviceType.CA6549.ToString(),   Convert.ToInt32(DeviceType.CA6549) },
            { DeviceType.CS9917AX.ToString(), Convert.ToInt32(DeviceType.CS9917AX) },

            { DeviceType.DRS05.ToString(),    Convert.ToInt32(DeviceType.DRS05) },

            { DeviceType.PICO2000.ToString(), Convert.ToInt32(DeviceType.PICO2000) },
        };

        /// <summary>
        /// Keeps bits 26 to 29 of a type code, the field that the Is*Device kind checks compare
        /// against the DevType_Kind* constants below.
        /// </summary>
        private const int DevType_KindMask      = 0x3C000000;   // 1006632960 dec
        /// <summary>
        /// Keeps the second byte and the low six bits of the third byte; IsDAQWORXDevice compares
        /// the result with DevType_DAQWORX.
        /// </summary>
        private const int DevType_SeriesMask    = 0x00FF3F00;   // 16727808 dec
        private const int DevType_DAQWORX       = 0x00110A00;   // 1116672 dec
        /// <summary>
        /// The Modbus and custom markers are compared with the whole type value, never masked.
        /// </summary>
        private const int DevType_Modbus        = 0x00000001;   // 1 dec
        private const int DevType_Custom        = 0x00000002;   // 2 dec
        /// <summary>
        /// Kind values as seen through DevType_KindMask. Any code whose kind bits match none of
        /// these four, including 0, 1 and 2, counts as a GA10 device.
        /// </summary>
        private const int DevType_KindOscilloscope  = 0x20000000;   // 536870912 dec
        private const int DevType_KindInsulatoin    = 0x24000000;   // 603979776 dec
        private const int DevType_KindDielectric    = 0x28000000;   // 671088640 dec
        private const int DevType_KindLocalDev      = 0x2C000000;   // 738197504 dec

        /// <summary>
        /// DeviceType names
        /// </summary>
        public static SortedDictionary<string, int> DeviceTypes { get; private set; }

        /// <summary>
        /// Settingc Modbus devices
        /// </summary>
        public static List<ModbusDeviceInfo> ModbusDevices { get; private set; }
        
        /// <summary>
        /// ポート番号
        /// </summary>
        private static Dictionary<string, int> devicePortDict = new Dictionary<string, int>()
        {
            { DeviceType.None.ToString(),    Convert.ToInt32(DevicePort.None) },
                                                              
            { DeviceType.CX1000.ToString(),  Convert.ToInt32(DevicePort.CX1000) },
            { DeviceType.CX2000.ToString(),  Convert.ToInt32(DevicePort.CX1000) },
            { DeviceType.DX1000.ToString(),  Convert.ToInt32(DevicePort.CX1000) },
            { DeviceType.DX2000.ToString(),  Convert.ToInt32(DevicePort.CX1000) },
            { DeviceType.MV1000.ToString(),  Convert.ToInt32(DevicePort.CX1000) },
            { DeviceType.MV2000.ToString(),  Convert.ToInt32(DevicePort.CX1000) },
            { DeviceType.FX1000.ToString(),  Convert.ToInt32(DevicePort.CX1000) },

            { DeviceType.MX100.ToString(),   Convert.ToInt32(DevicePort.MX100) },
            { DeviceType.MW100.ToString(),   Convert.ToInt32(DevicePort.MX100) },

            { DeviceType.uR10000.ToString(), Convert.ToInt32(DevicePort.CX1000) },
            { DeviceType.uR20000.ToString(), Convert.ToInt32(DevicePort.CX1000) },

            { DeviceType.DA100.ToString(),   Convert.ToInt32(DevicePort.DA100) },
            { DeviceType.DR130.ToString(),   Convert.ToInt32(DevicePort.DA100) },
            { DeviceType.DR230.ToString(),   Convert.ToInt32(DevicePort.DA100) },
            { DeviceType.DR240.ToString(),   Convert.ToInt32(DevicePort.DA100) },

            { DeviceType.GX10.ToString(),    Convert.ToInt32(DevicePort.GX10) },
            { DeviceType.GX20.ToString(),    Convert.ToInt32(DevicePort.GX10) },
            { DeviceType.GP10.ToString(),    Convert.ToInt32(DevicePort.GX10) },
            { DeviceType.GP20.ToString(),    Convert.ToInt32(DevicePort.GX10) },
            { DeviceType.GM10.ToString(),    Convert.ToInt32(DevicePort.GX10) },

            { DeviceType.GATE.ToString(),       Convert.ToInt32(DevicePort.GATE) },
            { DeviceType.DAQLOGGER.ToString(),  Convert.ToInt32(DevicePort.DAQLOGGER) },
            { DeviceType.DAQ32Plus.ToString(),  Convert.ToInt32(DevicePort.DAQ32Plus) },
            { DeviceType.MXLOGGER.ToString(),   Convert.ToInt32(DevicePort.MXLOGGER) },

            { DeviceType.SL1000.ToString(),   Convert.ToInt32(DevicePort.SL1000) },
            { DeviceType.DPO4054B.ToString(), Convert.ToInt32(DevicePort.SL1000) },
            { DeviceType.DL850E.ToString(),   Convert.ToInt32(DevicePort.SL1000) },
            { DeviceType.DL350.ToString(),    Convert.ToInt32(DevicePort.SL1000) },
            { DeviceType.DLSeries.ToString(), Convert.ToInt32(DevicePort.SL1000) },

            { DeviceType.CA6549.ToString(),   Convert.ToInt32(DevicePort.None) },
            { DeviceType.CS9917AX.ToString(), Convert.ToInt32(DevicePort.None) },

            { DeviceType.DRS05.ToString(),    Convert.ToInt32(DevicePort.None) },

            { DeviceType.PICO2000.ToString(), Convert.ToInt32(DevicePort.None) },
        };

        /// <summary>
        /// デバイスポート一覧
        /// </summary>
        public static SortedDictionary<string, int> DevicePorts { get; private set; }

        /// <summary>
        /// Starts the registries empty rather than null, so queries made before Setup return false,
        /// "" or 0 instead of throwing; until Setup runs, no value passes the ContainsValue checks.
        /// </summary>
        static DeviceHelper()
        {
            DeviceTypes = new SortedDictionary<string, int>();
            DevicePorts = new SortedDictionary<string, int>();

            ModbusDevices = new List<ModbusDeviceInfo>();
        }

        /// <summary>
        /// セットアップ
        /// </summary>
        /// <param name="devices"></param>
        public static void Setup(List<ModbusDeviceInfo> devices)
        {
            // Stores the caller's list reference, so GetModbusOptions, IsConfigable and
            // MakeDefaultAddress see any later changes the caller makes to that list. A null list
            // throws in the Where call below.
            ModbusDevices = devices;

            // The mode is chosen by whether at least one device has options05 equal to
            // "_DataEngineEx_"; one such device switches the whole registry to the
            // device-list-only layout.
            List<ModbusDeviceInfo> dataEngineExDevices = devices.Where(d => d.description.options05 == "_DataEngineEx_").ToList();
            if (dataEngineExDevices.Count() <= 0)
            {
                // Default mode: all built-in type names from deviceTypeDict are copied into a new
                // sorted dictionary, and each Modbus device is then added under its own name with
                // value 1.
                DeviceTypes = new SortedDictionary<string, int>();
                foreach (var key in deviceTypeDict.Keys)
                {
                    DeviceTypes.Add(key, deviceTypeDict[key]);
                }

                foreach (ModbusDeviceInfo device in devices)
                {
                    // Add throws ArgumentException on a repeated key, so a device named like a
                    // built-in type (e.g. "GX10") or two devices with one devName make Setup fail
                    // partway, leaving DeviceTypes half built and DevicePorts from the previous
                    // call.
                    DeviceTypes.Add(device.description.devName, Convert.ToInt32(DeviceType.Modbus));
                }

                DevicePorts = new SortedDictionary<string, int>();
                foreach (var key in devicePortDict.Keys)
                {
                    // devicePortDict has the same keys as deviceTypeDict, so each built-in type
                    // name also gets a default port here.
                    DevicePorts.Add(key, devicePortDict[key]);
                }

                foreach (ModbusDeviceInfo device in devices)
                {
                    // A Modbus device's port comes from its own portNo, not from the DevicePort
                    // table.
                    DevicePorts.Add(device.description.devName, device.portNo);
                }
            }
            else
            {

                // Device-list-only mode: built-in names are not added, so afterwards
                // GetDeviceType("GX10") returns 0 and MakeDefaultAddress throws
                // KeyNotFoundException for that name.
                DeviceTypes = new SortedDictionary<string, int>();
                foreach (ModbusDeviceInfo device in devices)
                {
                    // The exact string "MODBUS" in options01 selects value 1 (Modbus layout); any
                    // other value, including empty, registers the device as custom (value 2).
                    if (device.description.options01 == "MODBUS")
                    {
                        DeviceTypes.Add(device.description.devName, Convert.ToInt32(DeviceType.Modbus));
                    }
                    else
                    {
                        DeviceTypes.Add(device.description.devName, Convert.ToInt32(DeviceType.CustomDev));
                    }
                }

                // Ports again come only from each device's portNo; a repeated devName throws here
                // as above.
                DevicePorts = new SortedDictionary<string, int>();
                foreach (ModbusDeviceInfo device in devices)
                {
                    DevicePorts.Add(device.description.devName, device.portNo);
                }
            }
        }

        /// <summary>
        /// 指定したデバイスタイプがDAQWORX系であるか
        /// </summary>
        /// <param name="devType"></param>
        /// <returns></returns>
        public static bool IsDAQWORXDevice(int devType)
        {
            // The type value must be registered in DeviceTypes before the mask test counts, so
            // before Setup, or in device-list-only mode where built-in types are absent, this
            // returns false even for 0x3C110A05.
            bool ret = false;

            if (DeviceTypes.ContainsValue(devType))
            {
                ret = (devType & DevType_SeriesMask) == DevType_DAQWORX;
            }

            return ret;
        }

        /// <summary>
        /// 指定したデバイスタイプがModbus系であるか
        /// </summary>
        /// <param name="devType"></param>
        /// <returns></returns>
        public static bool IsModbusDevice(int devType)
        {
            // True only for the value 1 and only when at least one Modbus device name was
            // registered by Setup, since no built-in entry has that value.
            bool ret = false;
            
            if(DeviceTypes.ContainsValue(devType))
            {
                ret = (devType == DevType_Modbus);
            }
            
            return ret;
        }

        /// <summary>
        /// For custom devices, the answer depends on the named entry in ModbusDevices having a
        /// non-empty options02. For all other types, only the GX/GP/GM family counts; devName is
        /// then ignored.
        /// </summary>
        public static bool IsConfigable(int devType, string devName)
        {
            bool ret = false;

            if (IsCustomDevice(devType))
            {
                // When no device has that devName, FirstOrDefault gives the default element, and
                // the guard below treats a null description.devName as no match, leaving the
                // result false.
                ModbusDeviceInfo targetDevice = ModbusDevices.Where(d => d.description.devName == devName).FirstOrDefault();

                if (targetDevice.description.devName != null)
                {
                    // A null options02 on a matched device would throw here, because Length is
                    // read directly.
                    ret = (targetDevice.description.options02.Length > 0);
                }
            }
            else
            {
                // Exact value comparison, without the ContainsValue check used by the other
                // predicates.
                ret = (devType == (int)DeviceType.GX10
                    || devType == (int)DeviceType.GX20
                    || devType == (int)DeviceType.GP10
                    || devType == (int)DeviceType.GP20
                    || devType == (int)DeviceType.GM10);
            }

            return ret;
        }

        /// <summary>
        /// Pure mask test with no registry check. GX10 (kind 0x04000000), GATE (0x3C000000), Modbus
        /// 1 and CustomDev 2 (kind 0) all give true; SL1000, CA6549, CS9917AX and DRS05 give false.
        /// </summary>
        public static bool IsGA10Device(int devType)
        {
            return (((devType & DevType_KindMask) != DevType_KindOscilloscope) &&
                    ((devType & DevType_KindMask) != DevType_KindInsulatoin) &&
                    ((devType & DevType_KindMask) != DevType_KindDielectric) &&
                    ((devType & DevType_KindMask) != DevType_KindLocalDev));
        }

        public static bool IsOscilloscopeDevice(int devType)
        {
            return ((devType & DevType_KindMask) == DevType_KindOscilloscope);
        }

        /// <summary>
        /// Needs both the oscilloscope kind and all three bits of 0x00310000. DPO4054B 0x20310103
        /// gives 0x00310000 and passes; SL1000 0x20110102 gives 0x00110000 and fails.
        /// </summary>
        public static bool IsTriggerOscilloscopeDevice(int devType)
        {
            return ((devType & DevType_KindMask) == DevType_KindOscilloscope &&
                    (devType & 0x00310000) == 0x00310000);
        }

        /// <summary>
        /// This and the next two checks test only the kind bits, so any code with matching bits 26
        /// to 29 qualifies, registered or not.
        /// </summary>
        public static bool IsInsulatoinDevice(int devType)
        {
            return ((devType & DevType_KindMask) == DevType_KindInsulatoin);
        }

        public static bool IsDielectricDevice(int devType)
        {
            return ((devType & DevType_KindMask) == DevType_KindDielectric);
        }

        public static bool IsLocalDevice(int devType)
        {
            return ((devType & DevType_KindMask) == DevType_KindLocalDev);
        }

        /// <summary>
        /// デバイスタイプ名からModbusオプションを取得
        /// </summary>
        /// <param name="devName"></param>
        /// <returns></returns>
        public static string[] GetModbusOptions(string devName)
        {
            // Stays null when no device in ModbusDevices has this devName, so callers must handle
            // null as well as an empty array.
            string[] options = null;

            foreach (ModbusDeviceInfo device in ModbusDevices)
            {
                if (device.description.devName == devName)
                {
                    // The array length follows optionNum, but only options01 to options03 are ever
                    // copied: optionNum 0 gives an empty array, and values above 3 leave the extra
                    // slots null.
                    int numOfOption = device.description.optionNum;
                    options = new string[numOfOption];

                    if (numOfOption > 0)
                    {
                        options[0] = device.description.options01;
                    }

                    if (numOfOption > 1)
                    {
                        options[1] = device.description.options02;
                    }

                    if(numOfOption > 2)
                    {
                        options[2] = device.description.options03;
                    }

                    // The first device with a matching name wins; later duplicates are ignored.
                    break;
                }
            }
            
            return options;
        }

        /// <summary>
        /// 指定したデバイスタイプIDからデバイスタイプ名を取得
        /// </summary>
        /// <param name="devType"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public static string GetDeviceTypeName(int devType, string address)
        {
            // Returns "" when the type or the transport matches no branch, e.g. a Modbus type with
            // a "GPIB" address.
            string ret = "";
            string communicationType = "Ethernet";

            // Split on a non-null string always returns at least one element, so the first field
            // always replaces the "Ethernet" default; a null address throws here.
            string[] splits = address.Split(',');
            if (splits.Length > 0)
            {
                communicationType = splits[0];
            }

            // Modbus and custom are checked before the reverse lookup because many device names
            // share the values 1 and 2, so for these types the name has to be read from the
            // address itself.
            if(IsModbusDevice(devType))
            {
                if (communicationType == "Ethernet")
                {
                    string communicationTypeDummy;
                    string host;
                    int port;
                    string name;
                    int addr;
                    int timeout;
                    int interval;
                    string option01;
                    string option02;
                    string option03;

                    // Ethernet Modbus layout: the name is field 3, e.g.
                    // "Ethernet,localhost,502,Dev1,1,1000,5000" gives "Dev1"; with fewer than four
                    // fields the parser's default "UT35A" is returned.
                    ParseModbusAddress(address,
                                    out communicationTypeDummy,
                                    out host,
                                    out port,
                                    out name,
                                    out addr,
                                    out timeout,
                                    out interval,
                                    out option01,
                                    out option02,
                                    out option03);

                    ret = name;
                }
                else if (communicationType == "Serial")
                {
                    string communicationTypeDummy;
                    string serialCommunicationTypeDummy;
                    string name;
                    int serialCode;
                    int serialBaudRate;
                    int serialstopPosition;
                    int addr;
                    int interval;
                    int timeout;
                    string serialParity;
                    string option01;
                    string option02;
                    string option03;

                    // Serial Modbus layout puts six transport fields first, so the name is field
                    // 6.
                    ParseModbusAddress(address,
                                    out communicationTypeDummy,
                                    out serialCommunicationTypeDummy,
                                    out serialCode,
                                    out serialBaudRate,
                                    out serialParity,
                                    out serialstopPosition,
                                    out name,
                                    out addr,
                                    out timeout,
                                    out interval,
                                    out option01,
                                    out option02,
                                    out option03);

                    ret = name;
                }
            }
            else if(IsCustomDevice(devType))
            {
                if (communicationType == "Ethernet")
                {
                    string host;
                    int port;
                    string name;

                    // The parser overwrites communicationType with field 0, which is the same
                    // value already tested.
                    ParseCustomAddress(address, out communicationType, out host, out port, out name);

                    ret = name;
                }
                else if (communicationType == "Serial")
                {
                    string serialCommunicationType;
                    string serialParity;
                    string name;
                    int serialCode;
                    int serialBaudRate;
                    int serialstopPosition;

                    ParseCustomAddress(address, out communicationType, out serialCommunicationType, out serialCode, out serialBaudRate, out serialParity, out serialstopPosition, out name);

                    ret = name;
                }
                else if(communicationType == "GPIB")
                {
                    string host;
                    string name;
                    int port;

                    // GPIB addresses use the same four-field layout as Ethernet (type, host, port,
                    // name), as built by MakeDefaultAddress with an empty host and port 1.
                    ParseCustomAddress(address, out communicationType, out host, out port, out name);

                    ret = name;
                }
            }
            else
            {
                // Reverse lookup in key sort order; the first name whose value equals devType is
                // returned, and "" when none does.
                foreach(string deviceTypeName in DeviceTypes.Keys)
                {
                    if(DeviceTypes[deviceTypeName] == (int)devType)
                    {
                        ret = deviceTypeName;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 信号入力箱名のリストを作成
        /// </summary>
        /// <returns></returns>
        public static List<string> MakeDeviceTypeList()
        {
            // Returns a new list of the registered names in the SortedDictionary's key order;
            // changing it does not affect DeviceTypes.
            List<string> result = new List<string>();

            foreach (string key in DeviceTypes.Keys)
            {
                result.Add(key);
            }

            return result;
        }

        /// <summary>
        /// 指定したデバイスタイプIDからデバイスタイプ名を取得
        /// </summary>
        /// <param name="devType"></param>
        /// <returns></returns>
        public static string GetDeviceTypeName(int devType)
        {
            // Same reverse lookup without looking at the address, so for value 1 or 2 it returns
            // the alphabetically first Modbus or custom device name, not a specific device.
            string ret = "";

            foreach (string deviceTypeName in DeviceTypes.Keys)
            {
                if (DeviceTypes[deviceTypeName] == (int)devType)
                {
                    ret = deviceTypeName;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// デバイスのタイプを取得
        /// </summary>
        /// <param name="devTypeName"></param>
        /// <returns></returns>
        public static int GetDeviceType(string devTypeName)
        {
            // Linear scan for an exact, case-sensitive name. An unknown name gives 0, the same
            // value as the registered "None" entry, so callers cannot tell them apart.
            int ret = 0;

            foreach (string deviceTypeName in DeviceTypes.Keys)
            {
                if (deviceTypeName == devTypeName)
                {
                    ret = DeviceTypes[deviceTypeName];
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// デフォルトアドレスを作成
        /// </summary>
        /// <param name="communicationType"></param>
        /// <param name="devType"></param>
        /// <param name="devName"></param>
        /// <param name="host"></param>
        /// <returns></returns>
        public static string MakeDefaultAddress(string communicationType, int devType, string devName, string host)
        {
            // The first matching predicate decides the layout. The Ethernet branches look up
            // DevicePorts[devName], which throws KeyNotFoundException for an unregistered name.
            string address = "";

            if (IsDAQWORXDevice(devType))
            {
                // DAQWORX ignores the transport choice and always uses the four-field layout with
                // systemNo 0, e.g. GATE with host "localhost" gives "Ethernet,localhost,50295,0".
                int port = DevicePorts[devName];
                address = DeviceHelper.MakeDAQWORXAddress(communicationType, host, port, 0);
            }
            else if (IsModbusDevice(devType))
            {
                    if (communicationType == "Ethernet")
                    {
                        int port = DevicePorts[devName];
                        // Defaults addr 1, interval 1000 and timeout 5000, with empty options that
                        // MakeModbusAddress leaves out, e.g.
                        // "Ethernet,localhost,502,Dev1,1,1000,5000" for a device whose portNo is
                        // 502.
                        address = DeviceHelper.MakeModbusAddress(communicationType, host, port, devName, 1, 1000, 5000, "", "", "");
                    }
                    else
                    {
                        int serialCode = 1;
                        // Any non-Ethernet transport gets the serial Modbus layout, e.g.
                        // "Serial,RS-232C,1,9600,None,1,Dev1,1,1000,5000".
                        address = DeviceHelper.MakeModbusAddress(communicationType, "RS-232C", serialCode, 9600, "None", 1, devName, 1, 1000, 5000, "", "", "");
                    }
            }
            else if(IsCustomDevice(devType))
            {
                if (communicationType == "Ethernet")
                {
                    // The DevicePorts lookup runs before the override, so devName must be
                    // registered even when a matching device then supplies its portNo.
                    int port = DevicePorts[devName];

                    ModbusDeviceInfo targetDevice = ModbusDevices.Where(d => d.description.devName == devName).FirstOrDefault();

                    if (targetDevice.description.devName != null)
                    {
                        // In device-list-only mode DevicePorts already holds this same portNo, so
                        // the override only changes the result if ModbusDevices has been changed
                        // since Setup.
                        port = targetDevice.portNo;
                    }
                    

                    address = DeviceHelper.MakeCustomAddress(communicationType, host, port, devName);
                }
                else if(communicationType == "GPIB")
                {
                    // GPIB has no host and uses 1 in the port field, giving "GPIB,,1,<devName>".
                    address = DeviceHelper.MakeCustomAddress(communicationType, "", 1, devName);
                }
                else
                {
                    int serialCode = 1;
                    // Remaining transports get the seven-field serial custom layout, e.g.
                    // "Serial,RS-232C,1,9600,None,1,Dev1".
                    address = DeviceHelper.MakeCustomAddress(communicationType, "RS-232C", serialCode, 9600, "None", 1, devName);
                }
            }
            else
            {
                if (communicationType == "Ethernet")
                {
                    // Built-in types get only transport, host and port, e.g. GX10 gives
                    // "Ethernet,localhost,34434".
                    int port = DevicePorts[devName];
                    address = DeviceHelper.MakeAddress(communicationType, host, port);
                }
                else
                {
                    // Six-field serial layout with COM number 1, 9600 baud, no parity and stop
                    // value 1, matching the defaults of the serial ParseAddress.
                    address = DeviceHelper.MakeAddress(communicationType, "RS-232C", 1, 9600, "None", 1);
                }
            }

            return address;
        }

        /// <summary>
        /// 通信アドレスを作成
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public static string MakeAddress(string communicationType, string host, int port)
        {
            // Three-field layout read back by the first ParseAddress overload and produced by
            // MakeShortAdress.
            return string.Format("{0},{1},{2}", communicationType, host, port);
        }

        /// <summary>
        ///  シリアル通信アドレスを作成
        /// </summary>
        /// <param name="serialCommunicationType"></param>
        /// <param name="serialCode"></param>
        /// <param name="serialBaudRate"></param>
        /// <param name="serialstopPosition"></param>
        /// <returns></returns>
        public static string MakeAddress(string communicationType, string serialCommunicationType, int serialCode, int serialBaudRate, string serialParity, int serialstopPosition)
        {
            // Six-field serial layout; the serial ParseAddress reads it back and leaves
            // rs485Address at -1.
            return string.Format("{0},{1},{2},{3},{4},{5}", communicationType, serialCommunicationType, serialCode, serialBaudRate, serialParity, serialstopPosition);
        }

        /// <summary>
        /// シリアル通信アドレスを作成
        /// </summary>
        /// <param name="serialCommunicationType"></param>
        /// <param name="serialCode"></param>
        /// <param name="serialBaudRate"></param>
        /// <param name="serialstopPosition"></param>
        /// <param name="serialAddress"></param>
        /// <returns></returns>
        public static string MakeAddress(string communicationType, string serialCommunicationType, int serialCode, int serialBaudRate, string serialParity, int serialStopPosition, int serialAddress)
        {
            // The seventh field is read back by the serial ParseAddress as rs485Address.
            return string.Format("{0},{1},{2},{3},{4},{5},{6}", communicationType, serialCommunicationType, serialCode, serialBaudRate, serialParity, serialStopPosition, serialAddress);
        }

        /// <summary>
        /// DAQWORXアドレスを作成
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="systemNo"></param>
        /// <returns></returns>
        public static string MakeDAQWORXAddress(string communicationType, string host, int port, int systemNo)
        {
            // Field order matches ParseDAQWORXAddress: transport, host, port, systemNo.
            return string.Format("{0},{1},{2},{3}", communicationType, host, port, systemNo);
        }

        /// <summary>
        /// modbus通信アドレスを作成
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="name"></param>
        /// <param name="addr"></param>
        /// <param name="interval"></param>
        /// <param name="timeout"></param>
        /// <param name="option01"></param>
        /// <param name="option02"></param>
        /// <param name="option03"></param>
        /// <returns></returns>
        public static string MakeModbusAddress(string communicationType, string host, int port, string name, int addr, int interval, int timeout, string option01, string option02, string option03)
        {
            // Seven fixed fields in the order ParseModbusAddress reads them, with addr before
            // interval and timeout.
            string address = string.Format("{0},{1},{2},{3},{4},{5},{6}", communicationType, host, port, name, addr, interval, timeout);

            // Only non-empty options are appended, so with option01 empty and option02 "X" the
            // string ends in ",X" and ParseModbusAddress reads "X" back as option01. Null options
            // throw on Length.
            if (option01.Length > 0)
            {
                address += (("," + option01));
            }

            if (option02.Length > 0)
            {
                address += (("," + option02));
            }

            if (option03.Length > 0)
            {
                address += (("," + option03));
            }

            return address;
        }

        /// <summary>
        /// modbus通信アドレスを作成
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="name"></param>
        /// <param name="addr"></param>
        /// <param name="interval"></param>
        /// <param name="timeout"></param>
        /// <param name="option01"></param>
        /// <param name="option02"></param>
        /// <param name="option03"></param>
        /// <returns></returns>
        public static string MakeModbusAddress(string communicationType, string serialCommunicationType, int serialCode, int serialBaudRate, string serialParity, int serialstopPosition, string name, int addr, int interval, int timeout, string option01, string option02, string option03)
        {
            // Ten fixed fields, matching the serial ParseModbusAddress, where name is field 6 and
            // options start at field 10.
            string address = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}", communicationType, serialCommunicationType, serialCode, serialBaudRate, serialParity, serialstopPosition, name, addr, interval, timeout);

            if (option01.Length > 0)
            {
                address += (("," + option01));
            }

            if (option02.Length > 0)
            {
                address += (("," + option02));
            }

            if (option03.Length > 0)
            {
                address += (("," + option03));
            }

            return address;
        }

        /// <summary>
        /// カスタムデバイスか
        /// </summary>
        /// <param name="devType"></param>
        /// <returns></returns>
        public static bool IsCustomDevice(int devType)
        {
            // True only for the value 2 while some device is registered with it, which happens
            // only in Setup's device-list-only mode for devices whose options01 is not "MODBUS".
            bool ret = false;

            if (DeviceTypes.ContainsValue(devType))
            {
                ret = (devType == DevType_Custom);
            }

            return ret;
        }

        /// <summary>
        /// カスタムデバイス通信アドレスを作成
        /// </summary>
        /// <param name="communicationType"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string MakeCustomAddress(string communicationType, string host, int port, string name)
        {
            // Same four-field layout for Ethernet and GPIB, read back by the four-output
            // ParseCustomAddress.
            return string.Format("{0},{1},{2},{3}", communicationType, host, port, name);
        }

        /// <summary>
        /// カスタムデバイスシリアル通信アドレスを作成
        /// </summary>
        /// <param name="communicationType"></param>
        /// <param name="serialCommunicationType"></param>
        /// <param name="serialCode"></param>
        /// <param name="serialBaudRate"></param>
        /// <param name="serialstopPosition"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string MakeCustomAddress(string communicationType, string serialCommunicationType, int serialCode, int serialBaudRate, string serialParity, int serialstopPosition, string name)
        {
            // Seven fields with the name last, matching the serial ParseCustomAddress.
            return string.Format("{0},{1},{2},{3},{4},{5},{6}", communicationType, serialCommunicationType, serialCode, serialBaudRate, serialParity, serialstopPosition, name);
        }

        /// <summary>
        /// カスタムデバイスアドレスを解析
        /// </summary>
        /// <param name="address"></param>
        /// <param name="communicationType"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="name"></param>
        public static void ParseCustomAddress(string address, out string communicationType, out string host, out int port, out string name)
        {
            // Missing trailing fields keep the defaults set below, so "Ethernet,localhost" yields
            // port 502 and name "UT35A".
            string[] sts = address.Split(',');

            communicationType = "Ethernet";
            host = "localhost";
            port = 502;
            name = "UT35A";

            if (sts.Length > 0)
            {
                communicationType = sts[0];
            }

            if (sts.Length > 1)
            {
                host = sts[1];
            }

            if (sts.Length > 2)
            {
                // A field that is present but not numeric makes TryParse set port to 0, not keep
                // 502; e.g. "Ethernet,h,abc" gives port 0.
                Int32.TryParse(sts[2], out port);
            }

            if (sts.Length > 3)
            {
                name = sts[3];
            }
        }        

        /// <summary>
        /// カスタムデバイスアドレスを解析
        /// </summary>
        /// <param name="address"></param>
        /// <param name="communicationType"></param>
        /// <param name="serialCommunicationType"></param>
        /// <param name="serialCode"></param>
        /// <param name="serialBaudRate"></param>
        /// <param name="serialParity"></param>
        /// <param name="serialstopPosition"></param>
        /// <param name="name"></param>
        public static void ParseCustomAddress(string address, out string communicationType, out string serialCommunicationType, out int serialCode, out int serialBaudRate, out string serialParity, out int serialstopPosition, out string name)
        {
            // Each field is read by position only; the transport in field 0 is not checked, so the
            // Ethernet layout passed here would put the host into serialCommunicationType and the
            // port into serialCode.
            string[] sts = address.Split(',');

            communicationType = "Ethernet";

            serialCommunicationType = "RS-232C";
            serialCode = 1;
            serialBaudRate = 9600;
            serialParity = "None";
            serialstopPosition = 1;

            name = "UT35A";

            if (sts.Length > 0)
            {
                communicationType = sts[0];
            }

            if (sts.Length > 1)
            {
                serialCommunicationType = sts[1];
            }

            if(sts.Length > 2)
            {
                // As with the other parsers, a present but non-numeric field sets the value to 0
                // rather than keeping its default.
                Int32.TryParse(sts[2], out serialCode);
            }

            if(sts.Length > 3)
            {
                Int32.TryParse(sts[3], out serialBaudRate);
            }

            if (sts.Length > 4)
            {
                serialParity = sts[4];
            }

            if (sts.Length > 5)
            {
                Int32.TryParse(sts[5], out serialstopPosition);
            }

            if (sts.Length > 6)
            {
                name = sts[6];
            }
        }

        /// <summary>
        /// 簡易アドレスを作成
        /// </summary>
        /// <param name="devType"></param>
        /// <param name="address"></param>
        public static string MakeShortAdress(int devType, string address)
        {
            // Drops the device-specific fields (name, addr, interval, timeout, options) and keeps
            // only the transport part, e.g. "Ethernet,localhost,502,Dev1,1,1000,5000" becomes
            // "Ethernet,localhost,502".
            string ret = "";
            string communicationType = "Ethernet";

            string[] splits = address.Split(',');
            if (splits.Length > 0)
            {
                communicationType = splits[0];
            }

            if (IsModbusDevice(devType))
            {
                if (communicationType == "Ethernet")
                {
                    string communicationTypeDummy;
                    string host;
                    int port;
                    string name;
                    int addr;
                    int timeout;
                    int interval;
                    string option01;
                    string option02;
                    string option03;

                    DeviceHelper.ParseModbusAddress(address,
                                    out communicationTypeDummy,
                                    out host,
                                    out port,
                                    out name,
                                    out addr,
                                    out timeout,
                                    out interval,
                                    out option01,
                                    out option02,
                                    out option03);

                    // Rebuilds from parsed values, so defaults fill any missing fields, e.g.
                    // "Ethernet" alone becomes "Ethernet,localhost,502".
                    ret = DeviceHelper.MakeAddress(communicationType, host, port);
                }
                else if (communicationType == "Serial")
                {
                    string communicationTypeDummy;
                    string serialCommunicationTypeDummy;
                    string name;
                    int serialCode;
                    int serialBaudRate;
                    int serialstopPosition;
                    int addr;
                    int interval;
                    int timeout;
                    string serialParity;
                    string option01;
                    string option02;
                    string option03;

                    DeviceHelper.ParseModbusAddress(address,
                                    out communicationTypeDummy,
                                    out serialCommunicationTypeDummy,
                                    out serialCode,
                                    out serialBaudRate,
                                    out serialParity,
                                    out serialstopPosition,
                                    out name,
                                    out addr,
                                    out timeout,
                                    out interval,
                                    out option01,
                                    out option02,
                                    out option03);

                    // Keeps the six serial transport fields and drops the name and polling fields.
                    ret = DeviceHelper.MakeAddress(communicationType, serialCommunicationTypeDummy, serialCode, serialBaudRate, serialParity, serialstopPosition); ;
                }
            }
            else if(IsCustomDevice(devType))
            {
                if (communicationType == "Ethernet")
                {
                    string host;
                    int port;
                    string name;

                    ParseCustomAddress(address, out communicationType, out host, out port, out name);

                    // Custom devices shorten the same way; GPIB addresses match neither branch and
                    // return "".
                    ret = MakeAddress(communicationType, host, port);
                }
                else if (communicationType == "Serial")
                {
                    string serialCommunicationType;
                    string serialParity;
                    string name;
                    int serialCode;
                    int serialBaudRate;
                    int serialstopPosition;

                    ParseCustomAddress(address, out communicationType, out serialCommunicationType, out serialCode, out serialBaudRate, out serialParity, out serialstopPosition, out name);

                    ret = MakeAddress(communicationType, serialCommunicationType, serialCode, serialBaudRate, serialParity, serialstopPosition);
                }
            }
            else
            {
                // Built-in types already use the short layout, so the address is returned
                // unchanged.
                ret = address;
            }

            return ret;
        }

        /// <summary>
        /// 通信アドレスを解析
        /// </summary>
        /// <param name="address"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        public static void ParseAddress(string address, out string communicationType, out string host, out int port)
        {
            // Unlike the Modbus and custom parsers, a missing port defaults to 0 here.
            string[] sts = address.Split(',');

            communicationType = "Ethernet";
            host = "localhost";
            port = 0;

            if (sts.Length > 0)
            {
                communicationType = sts[0];
            }

            if (sts.Length > 1)
            {
                host = sts[1];
            }

            if (sts.Length > 2)
            {
                Int32.TryParse(sts[2], out port);
            }
        }

        /// <summary>
        /// シリアル通信アドレスを解析
        /// </summary>
        /// <param name="address"></param>
        /// <param name="serialCommunicationType"></param>
        /// <param name="commNo"></param>
        /// <param name="baudRate"></param>
        /// <param name="stopBit"></param>
        /// <param name="rs485Address"></param>
        public static void ParseAddress(string address, 
                                        out string communicationType, 
                                        out string serialCommunicationType, 
                                        out int commNo, 
                                        out int baudRate, 
                                        out string parity, 
                                        out int stopBit, 
                                        out int rs485Address)
        {
            // Defaults apply to missing trailing fields only; rs485Address stays -1 unless a
            // seventh field is present, as written by the seven-argument MakeAddress.
            string[] sts = address.Split(',');

            communicationType = "Serial";
            commNo = 1;

            serialCommunicationType = "RS-232C";
            baudRate = 9600;
            parity = "None";
            stopBit = 1;
            rs485Address = -1;

            if(sts.Length > 0)
            {
                communicationType = sts[0];
            }

            if (sts.Length > 1)
            {
                serialCommunicationType = sts[1];
            }

            if(sts.Length > 2)
            {
                Int32.TryParse(sts[2], out commNo);
            }

            if (sts.Length > 3)
            {
                Int32.TryParse(sts[3], out baudRate);
            }

            if(sts.Length > 4)
            {
                parity = sts[4];
            }

            if (sts.Length > 5)
            {
                Int32.TryParse(sts[5], out stopBit);
            }

            if (sts.Length > 6)
            {
                // A non-numeric seventh field sets rs485Address to 0, not -1.
                Int32.TryParse(sts[6], out rs485Address);
            }
        }

        /// <summary>
        /// DAQWORXアドレスを解析
        /// </summary>
        /// <param name="address"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="systemNo"></param>
        public static void ParseDAQWORXAddress(string address, out string communicationType, out string host, out int port, out int systemNo)
        {
            // Reads the layout written by MakeDAQWORXAddress; a missing port defaults to 502 and a
            // missing system number to 0.
            string[] sts = address.Split(',');

            communicationType = "Ethernet";
            host = "localhost";
            port = 502;
            systemNo = 0;

            if (sts.Length > 0)
            {
                communicationType = sts[0];
            }

            if (sts.Length > 1)
            {
                host = sts[1];
            }

            if (sts.Length > 2)
            {
                Int32.TryParse(sts[2], out port);
            }

            if (sts.Length > 3)
            {
                Int32.TryParse(sts[3], out systemNo);
            }
        }

        /// <summary>
        /// modbusアドレスを解析
        /// </summary>
        /// <param name="address"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="name"></param>
        /// <param name="addr"></param>
        /// <param name="interval"></param>
        /// <param name="timeout"></param>
        /// <param name="option01"></param>
        /// <param name="option02"></param>
        /// <param name="option03"></param>
        public static void ParseModbusAddress(string address, out string communicationType, out string host, out int port, 
                                                out string name, out int addr, out int interval, out int timeout,
                                                out string option01, out string option02, out string option03)
        {
            // Ten-field Ethernet Modbus layout: transport, host, port, name, addr, interval,
            // timeout, then up to three options, each default used when its field is missing.
            string[] sts = address.Split(',');

            communicationType = "Ethernet";
            host = "localhost";
            port = 502;
            name = "UT35A";
            addr = 1;
            interval = 1000;
            timeout = 5000;

            option01 = "";
            option02 = "";
            option03 = "";

            if (sts.Length > 0)
            {
                communicationType = sts[0];
            }

            if (sts.Length > 1)
            {
                host = sts[1];
            }

            if (sts.Length > 2)
            {
                // Non-numeric numeric fields become 0 through TryParse, e.g. "Ethernet,h,502,D,x"
                // gives addr 0, not 1.
                Int32.TryParse(sts[2], out port);
            }

            if (sts.Length > 3)
            {
                name = sts[3];
            }

            if (sts.Length > 4)
            {
                Int32.TryParse(sts[4], out addr);
            }

            if (sts.Length > 5)
            {
                Int32.TryParse(sts[5], out interval);
            }

            if (sts.Length > 6)
            {
                Int32.TryParse(sts[6], out timeout);
            }

            // Fields past index 9 are ignored, so extra comma-separated text after option03 is
            // dropped.
            if (sts.Length > 7)
            {
                option01 = sts[7];
            }

            if (sts.Length > 8)
            {
                option02 = sts[8];
            }

            if (sts.Length > 9)
            {
                option03 = sts[9];
            }
        }

        /// <summary>
        /// シリアル通信modbusアドレスを解析
        /// </summary>
        /// <param name="address"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="name"></param>
        /// <param name="addr"></param>
        /// <param name="interval"></param>
        /// <param name="timeout"></param>
        /// <param name="option01"></param>
        /// <param name="option02"></param>
        /// <param name="option03"></param>
        public static void ParseModbusAddress(string address, 
            out string communicationType, 
            out string serialCommunicationType,
            out int serialCode,
            out int serialBaudRate,
            out string serialParity,
            out int serialstopPosition,
            out string name, out int addr, out int interval, out int timeout,
                                                out string option01, out string option02, out string option03)
        {
            // Thirteen-field serial layout: six transport fields, then name, addr, interval,
            // timeout and up to three options; communicationType defaults to "Ethernet" here even
            // though the layout is serial.
            string[] sts = address.Split(',');

            communicationType = "Ethernet";

            serialCommunicationType = "RS-232C";
            serialCode = 1;
            serialBaudRate = 9600;
            serialParity = "None";
            serialstopPosition = 1;

            name = "UT35A";
            addr = 1;
            interval = 1000;
            timeout = 5000;

            option01 = "";
            option02 = "";
            option03 = "";

            if (sts.Length > 0)
            {
                communicationType = sts[0];
            }

            if (sts.Length > 1)
            {
                serialCommunicationType = sts[1];
            }

            if(sts.Length > 2)
            {
                Int32.TryParse(sts[2], out serialCode);
            }

            if(sts.Length > 3)
            {
                Int32.TryParse(sts[3], out serialBaudRate);
            }

            if (sts.Length > 4)
            {
                serialParity = sts[4];
            }

            if (sts.Length > 5)
            {
                Int32.TryParse(sts[5], out serialstopPosition);
            }

            if (sts.Length > 6)
            {
                // The name position (6) is the field that GetDeviceTypeName returns for serial
                // Modbus addresses.
                name = sts[6];
            }

            if (sts.Length > 7)
            {
                Int32.TryParse(sts[7], out addr);
            }

            if (sts.Length > 8)
            {
                Int32.TryParse(sts[8], out interval);
            }

            if (sts.Length > 9)
            {
                Int32.TryParse(sts[9], out timeout);
            }

            // Options are read by position, so an option left empty when the address was built
            // shifts later options down one slot.
            if (sts.Length > 10)
            {
                option01 = sts[10];
            }

            if (sts.Length > 11)
            {
                option02 = sts[11];
            }

            if (sts.Length > 12)
            {
                option03 = sts[12];
            }
        }
    }
}
