/*
 * Turns a parsed Modbus channel definition into the ChannelInfo record the rest of the program
 * uses, and maps the alarm keywords from the definition file to AlarmType values.
 * ConvertDefineChannelToChannelInfo copies the scaling, name and unit fields and clears every
 * alarm slot. It then fills slots from each alarm row that has a default type, calling
 * ConvertAlarmType for the keyword. The keyword table is static and is only read here, so neither
 * method keeps state between calls.
 */
using MelviRix.Data.Core;
using MelviRix.Modbus;

namespace MelviRix.Driver
{
    public class ModbusSettingConvertor
    {
        /// <summary>
        /// Binds one keyword string to its AlarmType; alarmTypeTable is an array of these, searched
        /// in order.
        /// </summary>
        struct AlarmTypePair
        {
            public string alarmTypeStr;
            public AlarmType alarmType;

            public AlarmTypePair(string alarmTypeStr, AlarmType alarmType)
            {
                this.alarmTypeStr = alarmTypeStr;
                this.alarmType = alarmType;
            }
        }

        // alarm type keyword
        const string EALMSTR_None = "OFF"; // None (コード 0：警報無し)
        const string EALMSTR_High = "H"; // High （コード 1：上限値警報）
        const string EALMSTR_Low = "L"; // Low （コード 2： 下限値警報）
        const string EALMSTR_DifferenceHigh = "dH"; // Difference High（コード 3：相対値上限値警報）
        const string EALMSTR_DifferenceLow = "dL"; // Difference Low（コード 4：相対値下限値警報）
        const string EALMSTR_RateHigh = "RH"; // Rate High（コード 5：温度昇降上限値警報）
        const string EALMSTR_RateLow = "RL"; // Rate Low（コード 6：温度昇降下限値警報）
        const string EALMSTR_DelayHigh = "tH"; // Delay High（コード 7：偏差警報 遅延機能付き上限値警報）
        const string EALMSTR_DelayLow = "tL"; // Delay Low（コード 8：偏差警報 遅延機能付き下限値警報）
        const string EALMSTR_PvHigh = "PVH"; // PV High（コード 21：PV 入力値上限）
        const string EALMSTR_PvLow = "PVL"; // PV Low（コード 22：PV 入力値下限）
        const string EALMSTR_DevHigh = "DVH"; // Deviation High（コード 23：偏差警報 上限値警報）
        const string EALMSTR_DevLow = "DVL"; // Deviation Low（コード 24：偏差警報 下限値警報）
        const string EALMSTR_DevHighLow = "DVO"; // Deviation High Low（コード 25：偏差警報 範囲外警報）
        const string EALMSTR_DevWithin = "DVI"; // Deviation Within（コード 26：偏差警報 範囲内警報）
        const string EALMSTR_SpHigh = "SPH"; // SP High（コード 27：SP 上限）
        const string EALMSTR_SpLow = "SPL"; // SP Low （コード 28： SP 下限）
        const string EALMSTR_OutHigh = "OTH"; // Out High （コード 29：調節計出力上限）
        const string EALMSTR_OutLow = "OTL"; // Out Low（コード 30：調節計出力下限）
        /// <summary>
        /// The keyword ETC maps to AlarmType.ETC, but an unrecognized keyword is not sent here:
        /// ConvertAlarmType returns NONE for it.
        /// </summary>
        const string EALMSTR_Etc = "ETC"; // その他 （コード 31：未定義）

        // alarm type keyword map
        private static AlarmTypePair[] alarmTypeTable = {
             new AlarmTypePair( EALMSTR_None, AlarmType.NONE ),
             new AlarmTypePair( EALMSTR_High, AlarmType.Hi ),
             new AlarmTypePair( EALMSTR_Low, AlarmType.Lo ),
             new AlarmTypePair( EALMSTR_DifferenceHigh, AlarmType.DHi ),
             new AlarmTypePair( EALMSTR_DifferenceLow, AlarmType.DLo ),
             new AlarmTypePair( EALMSTR_RateHigh, AlarmType.RHi ),
             new AlarmTypePair( EALMSTR_RateLow, AlarmType.RLo ),
             new AlarmTypePair( EALMSTR_DelayHigh, AlarmType.THi ),
             new AlarmTypePair( EALMSTR_DelayLow, AlarmType.TLo ),
             new AlarmTypePair( EALMSTR_PvHigh, AlarmType.PVHi ),
             new AlarmTypePair( EALMSTR_PvLow, AlarmType.PVLo ),
             new AlarmTypePair( EALMSTR_DevHigh, AlarmType.DVHi ),
             new AlarmTypePair( EALMSTR_DevLow, AlarmType.DVLo ),
             new AlarmTypePair( EALMSTR_DevHighLow, AlarmType.DVOut ),
             new AlarmTypePair( EALMSTR_DevWithin, AlarmType.DVIn ),
             new AlarmTypePair( EALMSTR_SpHigh, AlarmType.SPHi ),
             new AlarmTypePair( EALMSTR_SpLow, AlarmType.SPLo ),
             new AlarmTypePair( EALMSTR_OutHigh, AlarmType.OTHi ),
             new AlarmTypePair( EALMSTR_OutLow, AlarmType.OTLo ),
             new AlarmTypePair( EALMSTR_Etc, AlarmType.ETC )
        };

        #region public
        /// <summary>
        /// chIndex is zero-based and becomes the one-based channel number, so index 0 yields no 1.
        /// channelInfo.alarmTypes and alarmValues must already hold at least VALARM_MAX entries,
        /// because every slot up to that bound is written.
        /// </summary>
        public static void ConvertDefineChannelToChannelInfo(int chIndex, SMRChannel ch, ref ChannelInfo channelInfo)
        {
            channelInfo.no = chIndex + 1;
            // min and max are copied into all three range pairs. A channel with min -50 and max
            // 150 gets -50/150 as min/max, origMin/origMax and rangeMin/rangeMax alike.
            channelInfo.min = ch.min;
            channelInfo.max = ch.max;
            channelInfo.origMin = ch.min; // 仕様変更で範囲フィールドを無くしたけどDBスキーマ上 NOT NULL なのでとりあえず最小最大と同じ値設定
            channelInfo.origMax = ch.max;
            channelInfo.rangeMin = ch.min;
            channelInfo.rangeMax = ch.max;
            channelInfo.decimalPoint = ch.deciPos;
            // The channel name fills both tagNo and tagComment.
            channelInfo.tagNo = ch.name; // as PNO
            channelInfo.tagComment = ch.name;
            channelInfo.type = TYPE.TYPE_DMMCH;
            channelInfo.unit = ch.unit;
            // Every slot is cleared first, so a reused ChannelInfo keeps no alarms from an earlier
            // channel. Slots with no usable row end as NONE with value 0.
            for (int i = 0; i < LogenieConstants.VALARM_MAX; i++)
            {
                channelInfo.alarmTypes[i] = (short)AlarmType.NONE;
                channelInfo.alarmValues[i] = 0;
            }
            if (ch.alarmNum > 0 && ch.alarms != null)
            {
                // The loop stops at the smaller of alarmNum and the array length; for example,
                // alarmNum 4 with 2 rows reads only rows 0 and 1.
                for (int i = 0; i < ch.alarmNum && i < ch.alarms.Length; i++) // 実際のアラーム行数に合わせて変更。デバイス側が設定させないようにしているかどうかは不明
                {
                    // A row with an empty defaultType keeps its cleared NONE/0 slot. defaultType
                    // must be non-null here, because its Length is read.
                    if (ch.alarms[i].defaultType.Length > 0)
                    {
                        // load default setting (initial setting via device configurator)
                        channelInfo.alarmTypes[i] = (short)ConvertAlarmType(ch.alarms[i].defaultType);
                        channelInfo.alarmValues[i] = ch.alarms[i].defaultSetValue;
                    }
                }
            }
        }

        /// <summary>
        /// Does a linear, case-sensitive search of alarmTypeTable and returns the first exact
        /// match. For example, "dH" gives DHi, while "DH" or null match nothing and give NONE.
        /// </summary>
        static public AlarmType ConvertAlarmType(string alarmTypeStr)
        {
            AlarmType retVal = AlarmType.NONE;

            for (int i = 0; i < alarmTypeTable.Length; i++)
            {
                if (alarmTypeStr == alarmTypeTable[i].alarmTypeStr)
                {
                    retVal = alarmTypeTable[i].alarmType;
                    break;
                }
            }

            return retVal;
        }
        #endregion
    }
}
