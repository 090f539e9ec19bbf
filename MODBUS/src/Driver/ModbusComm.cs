/*
 * Polls the registers of one Modbus device and turns the cached raw 16-bit words into integers,
 * doubles or table-mapped strings. Callers list the values to poll with InsertModbusRegister and
 * then call InsertModbusRegisterFinished to sort them. ReadData splits a sorted list into runs of
 * contiguous addresses under one function code, at most registerMaxNum words per request, and
 * stores each word in the registers cache. The Get*Value methods decode only from that cache, so
 * they see the latest successful read. Named and batch reads fill the same cache.
 */
using MelviRix.Log;
using MelviRix.Modbus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Driver
{
    /// <summary>
    /// ModbusTCP/RTU通信用クラス
    /// </summary>
    internal class ModbusComm
    {
        /// <summary>現場との通信に使用するポート</summary>
        private ModbusMasterProxy port;
        /// <summary>機器のスレーブアドレス</summary>
        private byte slaveAddress;
        /// <summary>機器のレジスタ定義</summary>
        private Dictionary<string, SMRRegister> devRegisters = null;
        /// <summary>文字列変換テーブル</summary>
        private SMRTransTable[] transTables = null;

        /// <summary>レジスタ値(以下の配列のレジスタアドレス順)</summary>
        private Dictionary<ModbusRegister, ushort> registers = new Dictionary<ModbusRegister, ushort>();
        /// <summary>レジスタアドレス順のレジスタの配列</summary>
        private ModbusRegister[] sortedRegisters = null;
        /// <summary>レジスタ取得用バッファ</summary>
        private const int registerMaxNum = 100;
        /// <summary>
        /// Sized to registerMaxNum because ReadData never asks for more words in one request. It is
        /// reused for every request and overwritten from index 0.
        /// </summary>
        private ushort[] registerBuffer = new ushort[registerMaxNum];
        /// <summary>レジスタのグループ(レジスタアドレス順)</summary>
        private Dictionary<int, ModbusRegister[]> batchReadRegisterGroups = new Dictionary<int, ModbusRegister[]>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="port">通信に使用するポート</param>
        /// <param name="slaveAddress">機器のスレーブアドレス</param>
        /// <param name="devRegisters">機器のレジスタ定義</param>
        /// <param name="transTables">文字列変換テーブル</param>
        public ModbusComm(ModbusMasterProxy port, byte slaveAddress, SMRRegister[] devRegisters, SMRTransTable[] transTables)
        {
            this.port = port;
            this.slaveAddress = slaveAddress;
            // Definitions with a null or empty name are dropped, so they can never be looked up. A
            // repeated name makes ToDictionary throw ArgumentException.
            this.devRegisters = devRegisters.Where(reg => !string.IsNullOrEmpty(reg.name)).ToDictionary(reg => reg.name, reg => reg);
            // May be null, in which case every table lookup finds nothing.
            this.transTables = transTables;
        }

        /// <summary>
        /// 登録済みのレジスタ群を、レジスタアドレス順(機能コード別）に取得する。
        /// </summary>
        /// <returns>処理結果</returns>
        public bool ReadData()
        {
            // sortedRegisters is null until InsertModbusRegisterFinished or ClearRegisters runs,
            // so one of them must come first. Registers inserted after the last sort are not
            // polled here until the sort runs again.
            return ReadData(sortedRegisters);
        }
        /// <summary>
        /// 指定したレジスタ群を、レジスタアドレス順(機能コード別）に取得する。
        /// </summary>
        /// <param name="registerNames">レジスタ名のリスト</param>
        /// <returns>処理結果</returns>
        public bool ReadData(HashSet<string> registerNames)
        {
            // レジスタ名をレジスタ構造体の配列へ変換（登録順でなく、レジスタアドレス順でソート）
            var regArray = ConvertToSortedRegArray(registerNames);
            // 取得処理
            return ReadData(regArray);
        }
        /// <summary>
        /// 指定したレジスタ群に対するバッチ取得グループを作成する。
        /// </summary>
        /// <param name="registerNames">レジスタ名のリスト</param>
        /// <returns>グループ番号</returns>
        public int CreateBatchReadRegisterGroup(HashSet<string> registerNames)
        {
            // The names are resolved and sorted once, so the group keeps this address list even if
            // the polled registers change later. Unknown names are skipped, and an empty result
            // still gets a group number.
            var regArray = ConvertToSortedRegArray(registerNames);
            // Numbers start at 1 and continue from the highest existing key, e.g. groups 1 and 2
            // give 3. ClearRegisters leaves groups untouched.
            var newBatchNo = batchReadRegisterGroups.Any() ? batchReadRegisterGroups.Keys.Max() + 1 : 1;
            batchReadRegisterGroups.Add(newBatchNo, regArray);
            return newBatchNo;
        }
        /// <summary>
        /// （バッチ取得グループ単位で）指定したレジスタ群を、レジスタアドレス順(機能コード別）に取得する。
        /// </summary>
        /// <param name="batchReadGroupNo">バッチ取得グループ番号</param>
        /// <returns>処理結果</returns>
        public bool ReadData(int batchReadGroupNo)
        {
            // An unknown group number returns false without sending any request.
            return batchReadRegisterGroups.TryGetValue(batchReadGroupNo, out var regArray)
                && ReadData(regArray);
        }
        /// <summary>
        /// 登録済みのレジスタ数を取得する。
        /// </summary>
        /// <returns>レジスタ数</returns>
        public int GetRegisterNum()
        {
            // Counts every cached address, including the trailing words of 32- and 64-bit values
            // and addresses added by named or batch reads, so a single float counts as 2.
            return registers.Count();
        }

        /// <summary>
        /// レジスタのリストに指定のReadレジスタを追加する
        /// </summary>
        /// <param name="value">Readレジスタ</param>
	    public void InsertModbusRegister(SMRMODBUSValue value)
        {
            // Entries not marked used are ignored, as are names missing from the register
            // definitions.
            if (!value.used) return;
            var reg = FindRegister(value);
            if (reg == null) return;

            // This constructor sets the word count to 1; InsertRegister replaces it from the data
            // type.
            var modbusReg = new ModbusRegister(reg.Value.functionCode, reg.Value.address);
            InsertRegister(reg.Value.dataType, modbusReg);
        }
        /// <summary>
        /// addレジスタが完了した際にソートする。
        /// </summary>
        public void InsertModbusRegisterFinished()
        {
            // Sorting by function code, then address (ModbusRegister.CompareTo), puts contiguous
            // words side by side, which ReadData needs in order to merge them into one request.
            sortedRegisters = registers.Keys.ToArray();
            Array.Sort(sortedRegisters);
        }
        /// <summary>
        /// 追加したレジスタをクリアする
        /// </summary>
        public void ClearRegisters()
        {
            registers.Clear();
            // An empty array rather than null lets ReadData() run and return true without any
            // request.
            sortedRegisters = new ModbusRegister[] { };
        }

        /// <summary>
        /// Readデータを取得する。
        /// </summary>
        /// <param name="value">取得するためのデータ構造</param>
        /// <param name="str">文字列へ変換したレジスタ値</param>
        public void GetModbusStrValue(SMRMODBUSValue value, ref string str)
        {
            // Resetting first means every early return leaves an empty string, as does a value
            // with no table entry.
            str = "";

            var reg = FindRegister(value);
            if (reg == null) return;

            // Floating-point types are not mapped to strings and give an empty string.
            if (reg.Value.dataType == SMRRegister.DATATYPE.TFLOATB ||
                reg.Value.dataType == SMRRegister.DATATYPE.TFLOATL ||
                reg.Value.dataType == SMRRegister.DATATYPE.TDOUBLEB ||
                reg.Value.dataType == SMRRegister.DATATYPE.TDOUBLEL) return;

            var modbusReg = new ModbusRegister(reg.Value.functionCode, reg.Value.address);
            // Round drops any fraction before the value is used as the integer table key.
            var tempValue = Round(GetValue(reg.Value.dataType, value.mask, modbusReg));
            // Only tables with this name and the TSTRING target type are searched.
            GetStrValueFromTransTable(transTables, value.transTableName, (int)tempValue, ref str);
        }
        /// <summary>
        /// 整数でReadデータを取得する。
        /// </summary>
        /// <param name="value">取得するためのデータ構造</param>
        /// <returns>整数へ変換したレジスタ値</returns>
        public int GetModbusLongValue(SMRMODBUSValue value)
        {
            var ret = 0;

            var reg = FindRegister(value);
            if (reg == null) return ret;

            // Floating-point types return 0 here; GetModbusDoubleValue handles them.
            if (reg.Value.dataType == SMRRegister.DATATYPE.TFLOATB ||
                reg.Value.dataType == SMRRegister.DATATYPE.TFLOATL ||
                reg.Value.dataType == SMRRegister.DATATYPE.TDOUBLEB ||
                reg.Value.dataType == SMRRegister.DATATYPE.TDOUBLEL) return ret;

            var modbusReg = new ModbusRegister(reg.Value.functionCode, reg.Value.address);
            var tempValue = (int)Round(GetValue(reg.Value.dataType, value.mask, modbusReg));

            // With a table name the result is the table's parsed value, or 0 when no entry matches
            // or parses. Without one, the decoded value is returned as is.
            if (value.transTableName != null && value.transTableName.Length > 0)
            {
                GetLongValueFromTransTable(transTables, value.transTableName, tempValue, ref ret);
            }
            else
            {
                ret = tempValue;
            }
            return ret;
        }
        /// <summary>
        /// 小数でReadデータを取得する。
        /// </summary>
        /// <param name="value">取得するためのデータ構造</param>
        /// <param name="deciPos">小数点以下の桁数</param>
        /// <returns>小数へ変換したレジスタ値</returns>
        public double GetModbusDoubleValue(SMRMODBUSValue value, int deciPos)
        {
            double val = 0.0;

            var reg = FindRegister(value);
            if (reg == null) return val;

            var modbusReg = new ModbusRegister(reg.Value.functionCode, reg.Value.address);

            // Floating-point types skip rounding, table lookup, the mask flag and decimal scaling.
            if (reg.Value.dataType == SMRRegister.DATATYPE.TFLOATB ||
                reg.Value.dataType == SMRRegister.DATATYPE.TFLOATL ||
                reg.Value.dataType == SMRRegister.DATATYPE.TDOUBLEB ||
                reg.Value.dataType == SMRRegister.DATATYPE.TDOUBLEL)
            {
                // value.mask is passed on, but GetValue does not apply it to these types.
                val = GetValue(reg.Value.dataType, value.mask, modbusReg);
            }
            else
            {
                var tempValue = Round(GetValue(reg.Value.dataType, value.mask, modbusReg));
                long retValue = 0;
                // The order is: table first, then mask flag, then raw value. With a table but no
                // matching entry, buff stays 0.
                if (value.transTableName != null && value.transTableName.Length > 0)
                {
                    var buff = 0;
                    GetLongValueFromTransTable(transTables, value.transTableName, (int)tempValue, ref buff);
                    retValue = buff;
                }
                else if (value.maskUsed)
                {
                    // With a mask in use the value becomes a 0/1 flag that is still scaled below.
                    // For example, raw 0x0040 under mask 0x0040 gives 1, and with deciPos 0 the
                    // result is 1.0.
                    retValue = (tempValue == 0) ? 0 : 1;
                }
                else
                {
                    retValue = tempValue;
                }
                // Scales by the decimal position, e.g. 1234 with deciPos 2 gives 12.34. A negative
                // deciPos multiplies instead, since Math.Pow then returns a fraction.
                val = retValue / Math.Pow(10, deciPos);
            }
            return val;
        }

        /// <summary>
        /// Modbus通信でレジスタへ書き込み要求を出す
        /// </summary>
        /// <param name="slaveAddress">機器のスレーブアドレス</param>
        /// <param name="startAddress">データアドレス</param>
        /// <param name="buffer">書き込むバッファ</param>
        /// <returns>処理結果</returns>
        public bool WrtieRegister(byte slaveAddress, ushort startAddress, ushort[] buffer)
        {
            bool ret = false;

            try
            {
                // The slaveAddress parameter is used here, not the field. Two or more words go out
                // as one multiple-register write, and one word as a single-register write.
                if (buffer.Length > 1)
                {
                    port.WriteMultipleRegisters(slaveAddress, startAddress, buffer);
                }
                else if (buffer.Length == 1)
                {
                    port.WriteSingleRegister(slaveAddress, startAddress, buffer[0]);
                }
                // An empty buffer sends nothing and still reaches this success result.
                ret = true;
            }
            catch (Exception ex)
            {
                // Exceptions from the port are logged and reported as false instead of being
                // thrown.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Error happened in WrtieRegister. Message:{0}", ex.Message));
            }

            return ret;
        }

        /// <summary>
        /// Readデータをレジスタの配列分まとめて取得する。
        /// </summary>
        private bool ReadData(ModbusRegister[] regs)
        {
            // regs must be sorted by function code and address, with one entry for every word.
            // ConvertToSortedRegArray and InsertModbusRegisterFinished produce such arrays. An
            // empty array makes no request and returns true.
            var ret = true;
            var head = 0;
            var tail = 0;

            // Each pass builds one request starting at head and leaves tail on the first entry not
            // included, which becomes the next head. The loop stops at the first failed request,
            // and runs already stored stay in the cache.
            for (var i = 0; i < regs.Length && ret; i = tail)
            {
                head = i;
                tail = i;
                ushort regCount = 0;
                // The run grows while the next entry has the same function code and sits exactly
                // at the next address. For example, addresses 10, 11, 12 merge, but 10, 12 start a
                // second request.
                do
                {
                    // A multi-word value is never split across requests. If its words would push
                    // the run past registerMaxNum, the run ends before it; with 99 words taken, a
                    // 2-word float starts the next request.
                    if (regCount + regs[tail].indivisibleCount > registerMaxNum)
                    {
                        break;
                    }
                    regCount += regs[tail].indivisibleCount;
                    // Jumping by indivisibleCount passes over the trailing words of a multi-word
                    // value; regCount has already counted them, and their own entries carry a
                    // count of 1.
                    tail += regs[tail].indivisibleCount;
                } while (tail < regs.Length && regs[head].funcCode == regs[tail].funcCode && regs[head].address + regCount == regs[tail].address);

                // If the read fails, registerBuffer still holds data from an earlier read, so the
                // copy below is skipped.
                ret = ReadRegisters(regs[head].funcCode, regs[head].address, regCount, ref registerBuffer);

                // The run holds one entry per consecutive address, so entry j maps to buffer
                // offset j - head, and copying stops after regCount entries. Assigning through the
                // indexer adds registers not yet cached, which is how named and batch reads become
                // visible to the Get methods.
                for (var j = head; ret && j < regs.Length; j++)
                {
                    registers[regs[j]] = registerBuffer[j - head];
                    if (j - head + 1 == regCount)
                    {
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// ModbusRegisterをレジスタのリストに挿入する
        /// </summary>
        private void InsertRegister(int dataType, ModbusRegister registor)
        {
            // The first word's key carries the word count that ReadData uses. An address already
            // present keeps its earlier key and count, because equality ignores the count.
            var registerNum = GetRegisterNum(dataType);
            registor.indivisibleCount = (byte)registerNum;
            if (!registers.ContainsKey(registor))
            {
                registers.Add(registor, 0x0000);
            }
            // Each trailing word gets its own entry at the next address, so reads cover it and
            // GetNext can find it. For example, a double at 100 adds 101, 102 and 103.
            for (var i = 1; i < registerNum; i++)
            {
                var appendRegister = new ModbusRegister(registor.funcCode, (ushort)(registor.address + i));
                if (!registers.ContainsKey(appendRegister))
                {
                    registers.Add(appendRegister, 0x0000);
                }
            }
        }
        /// <summary>
        /// ModbusRegisterを指定のリストに挿入する
        /// </summary>
        private void InsertRegister(HashSet<ModbusRegister> dstRegSet, int dataType, ModbusRegister registor)
        {
            // This is the same expansion into a caller's set. HashSet.Add keeps the first of two
            // equal registers, so an earlier count at that address wins.
            var registerNum = GetRegisterNum(dataType);
            registor.indivisibleCount = (byte)registerNum;
            dstRegSet.Add(registor);

            for (var i = 1; i < registerNum; i++)
            {
                var appendRegister = new ModbusRegister(registor.funcCode, (ushort)(registor.address + i));
                dstRegSet.Add(appendRegister);
            }
        }
        /// <summary>
        /// 取得するデータ型から、レジスタ数を取得する。
        /// </summary>
        private int GetRegisterNum(int dataType)
        {
            // Data types not listed below count as one word.
            var getRegNum = 1;
            switch (dataType)
            {
                case SMRRegister.DATATYPE.TINT16:
                case SMRRegister.DATATYPE.TUINT16:
                    break;

                // 32-bit integers and single floats take two 16-bit words.
                case SMRRegister.DATATYPE.TINT32B:
                case SMRRegister.DATATYPE.TINT32L:
                case SMRRegister.DATATYPE.TUINT32B:
                case SMRRegister.DATATYPE.TUINT32L:
                case SMRRegister.DATATYPE.TFLOATB:
                case SMRRegister.DATATYPE.TFLOATL:
                    getRegNum = 2;
                    break;

                // Doubles take four 16-bit words.
                case SMRRegister.DATATYPE.TDOUBLEB:
                case SMRRegister.DATATYPE.TDOUBLEL:
                    getRegNum = 4;
                    break;
            }
            return getRegNum;
        }

        /// <summary>
        /// 指定したデータ型、ビットマスク、レジスタから値を取得する
        /// </summary>
        private double GetValue(int dataType, uint mask, ModbusRegister registor)
        {
            // Unknown data types give 0. The mask affects only the integer types.
            var ret = 0.0;

            switch (dataType)
            {
                case SMRRegister.DATATYPE.TINT16:
                    // The mask is cut to 16 bits and the result is read back as signed, e.g. raw
                    // 0xFFFE with mask 0xFFFF gives -2.
                    ret = (Int16)(GetValueINT16(registor) & (UInt16)mask);
                    break;
                case SMRRegister.DATATYPE.TUINT16:
                    ret = GetValueUINT16(registor) & mask;
                    break;
                case SMRRegister.DATATYPE.TINT32B:
                    // An Int32 combined with a uint mask is computed as 64-bit, and the cast back
                    // restores the sign. For example, -1 with mask 0xFFFFFFFF gives -1, and with
                    // mask 0x0000FFFF gives 65535.
                    ret = (Int32)(GetValueINT32B(registor) & mask);
                    break;
                case SMRRegister.DATATYPE.TINT32L:
                    ret = (Int32)(GetValueINT32L(registor) & mask);
                    break;
                case SMRRegister.DATATYPE.TUINT32B:
                    ret = GetValueUINT32B(registor) & mask;
                    break;
                case SMRRegister.DATATYPE.TUINT32L:
                    ret = GetValueUINT32L(registor) & mask;
                    break;
                case SMRRegister.DATATYPE.TFLOATB:
                    ret = GetValueFLOATB(registor);
                    break;
                case SMRRegister.DATATYPE.TFLOATL:
                    ret = GetValueFLOATL(registor);
                    break;
                case SMRRegister.DATATYPE.TDOUBLEB:
                    ret = GetValueDOUBLEB(registor);
                    break;
                case SMRRegister.DATATYPE.TDOUBLEL:
                    ret = GetValueDOUBLEL(registor);
                    break;
            }

            return ret;
        }

        /// <summary>
        /// 符号付整数（2バイト）型で値を取得する。
        /// </summary>
        private Int16 GetValueINT16(ModbusRegister registor)
        {
            Int16 ret = 0;
            // A register missing from the cache decodes as 0.
            if (registers.ContainsKey(registor))
            {
                // The cast reinterprets the word's bits, so 0x8000 becomes -32768.
                ret = (Int16)registers[registor];
            }
            return ret;
        }
        /// <summary>
        /// 符号なし整数（2バイト）型で値を取得する。
        /// </summary>
        private UInt16 GetValueUINT16(ModbusRegister registor)
        {
            UInt16 ret = 0;
            if (registers.ContainsKey(registor))
            {
                ret = registers[registor];
            }
            return ret;
        }
        /// <summary>
        /// 符号付整数（4バイト・ビッグエンディアン）型で値を取得する。
        /// </summary>
        private Int32 GetValueINT32B(ModbusRegister registor)
        {
            Int32 ret = 0;
            ModbusRegister nextRegister;
            // Both words must be cached under the same function code; otherwise 0 is returned.
            if (registers.ContainsKey(registor) && GetNext(registor, out nextRegister))
            {
                UInt16 head = registers[registor];
                UInt16 tail = registers[nextRegister];

                Byte[] value = new Byte[4];
                // On a little-endian host BitConverter writes each word low byte first, so the
                // first register becomes the high word: 0x1234 then 0x5678 give 0x12345678.
                Array.Copy(BitConverter.GetBytes(head), 0, value, 2, 2);
                Array.Copy(BitConverter.GetBytes(tail), 0, value, 0, 2);

                ret = BitConverter.ToInt32(value, 0);
            }
            return ret;
        }
        /// <summary>
        /// 符号付整数（4バイト・リトルエンディアン）型で値を取得する。
        /// </summary>
        private Int32 GetValueINT32L(ModbusRegister registor)
        {
            Int32 ret = 0;
            ModbusRegister nextRegister;
            if (registers.ContainsKey(registor) && GetNext(registor, out nextRegister))
            {
                UInt16 head = registers[registor];
                UInt16 tail = registers[nextRegister];

                Byte[] value = new Byte[4];
                // Here the first register is the low word, so 0x1234 then 0x5678 give 0x56781234.
                Array.Copy(BitConverter.GetBytes(head), 0, value, 0, 2);
                Array.Copy(BitConverter.GetBytes(tail), 0, value, 2, 2);

                ret = BitConverter.ToInt32(value, 0);
            }
            return ret;
        }
        /// <summary>
        /// 符号なし整数（4バイト・ビッグエンディアン）型で値を取得する。
        /// </summary>
        private UInt32 GetValueUINT32B(ModbusRegister registor)
        {
            UInt32 ret = 0;
            ModbusRegister nextRegister;
            if (registers.ContainsKey(registor) && GetNext(registor, out nextRegister))
            {
                UInt16 head = registers[registor];
                UInt16 tail = registers[nextRegister];

                Byte[] value = new Byte[4];
                // Same word order as the signed big-endian case, but read unsigned: 0xFFFF then
                // 0xFFFF give 4294967295 instead of -1.
                Array.Copy(BitConverter.GetBytes(head), 0, value, 2, 2);
                Array.Copy(BitConverter.GetBytes(tail), 0, value, 0, 2);

                ret = BitConverter.ToUInt32(value, 0);
            }
            return ret;
        }
        /// <summary>
        /// 符号なし整数（4バイト・リトルエンディアン）型で値を取得する。
        /// </summary>
        private UInt32 GetValueUINT32L(ModbusRegister registor)
        {
            UInt32 ret = 0;
            ModbusRegister nextRegister;
            if (registers.ContainsKey(registor) && GetNext(registor, out nextRegister))
            {
                UInt16 head = registers[registor];
                UInt16 tail = registers[nextRegister];

                Byte[] value = new Byte[4];
                // Same word order as the signed little-endian case, read unsigned.
                Array.Copy(BitConverter.GetBytes(head), 0, value, 0, 2);
                Array.Copy(BitConverter.GetBytes(tail), 0, value, 2, 2);

                ret = BitConverter.ToUInt32(value, 0);
            }
            return ret;
        }
        /// <summary>
        /// 浮動小数（4バイト・ビッグエンディアン）型で値を取得する。
        /// </summary>
        private Single GetValueFLOATB(ModbusRegister registor)
        {
            Single ret = 0.0f;
            ModbusRegister nextRegister;
            if (registers.ContainsKey(registor) && GetNext(registor, out nextRegister))
            {
                UInt16 head = registers[registor];
                UInt16 tail = registers[nextRegister];

                Byte[] value = new Byte[4];
                // The bytes are read as an IEEE 754 single with the first register high, so 0x3F80
                // then 0x0000 give 1.0.
                Array.Copy(BitConverter.GetBytes(head), 0, value, 2, 2);
                Array.Copy(BitConverter.GetBytes(tail), 0, value, 0, 2);

                ret = BitConverter.ToSingle(value, 0);
            }
            return ret;
        }
        /// <summary>
        /// 浮動小数（4バイト・リトルエンディアン）型で値を取得する。
        /// </summary>
        private Single GetValueFLOATL(ModbusRegister registor)
        {
            Single ret = 0.0f;
            ModbusRegister nextRegister;
            if (registers.ContainsKey(registor) && GetNext(registor, out nextRegister))
            {
                UInt16 head = registers[registor];
                UInt16 tail = registers[nextRegister];

                Byte[] value = new Byte[4];
                // The first register is the low word here, so 0x0000 then 0x3F80 give 1.0.
                Array.Copy(BitConverter.GetBytes(head), 0, value, 0, 2);
                Array.Copy(BitConverter.GetBytes(tail), 0, value, 2, 2);

                ret = BitConverter.ToSingle(value, 0);
            }
            return ret;
        }
        /// <summary>
        /// 浮動小数（8バイト・ビッグエンディアン）型で値を取得する。
        /// </summary>
        private double GetValueDOUBLEB(ModbusRegister registor)
        {
            var ret = 0.0;
            ModbusRegister nextRegister, nextNextRegister, nextNextNextRegister;
            // All four consecutive words must be cached; a gap at any of them gives 0.
            if (registers.ContainsKey(registor) &&
                GetNext(registor, out nextRegister) &&
                GetNext(nextRegister, out nextNextRegister) &&
                GetNext(nextNextRegister, out nextNextNextRegister))
            {
                UInt16 r1 = registers[registor];
                UInt16 r2 = registers[nextRegister];
                UInt16 r3 = registers[nextNextRegister];
                UInt16 r4 = registers[nextNextNextRegister];

                Byte[] value = new Byte[8];
                // The first register supplies the most significant word and the fourth the least,
                // so 0x3FF0, 0, 0, 0 decode as 1.0.
                Array.Copy(BitConverter.GetBytes(r1), 0, value, 6, 2);
                Array.Copy(BitConverter.GetBytes(r2), 0, value, 4, 2);
                Array.Copy(BitConverter.GetBytes(r3), 0, value, 2, 2);
                Array.Copy(BitConverter.GetBytes(r4), 0, value, 0, 2);

                ret = BitConverter.ToDouble(value, 0);
            }
            return ret;
        }
        /// <summary>
        /// 浮動小数（8バイト・リトルエンディアン）型で値を取得する。
        /// </summary>
        private double GetValueDOUBLEL(ModbusRegister registor)
        {
            var ret = 0.0;
            ModbusRegister nextRegister, nextNextRegister, nextNextNextRegister;
            if (registers.ContainsKey(registor) &&
                GetNext(registor, out nextRegister) &&
                GetNext(nextRegister, out nextNextRegister) &&
                GetNext(nextNextRegister, out nextNextNextRegister))
            {
                UInt16 r1 = registers[registor];
                UInt16 r2 = registers[nextRegister];
                UInt16 r3 = registers[nextNextRegister];
                UInt16 r4 = registers[nextNextNextRegister];

                Byte[] value = new Byte[8];
                // The word order is reversed: the fourth register is most significant, so 0, 0, 0,
                // 0x3FF0 decode as 1.0.
                Array.Copy(BitConverter.GetBytes(r1), 0, value, 0, 2);
                Array.Copy(BitConverter.GetBytes(r2), 0, value, 2, 2);
                Array.Copy(BitConverter.GetBytes(r3), 0, value, 4, 2);
                Array.Copy(BitConverter.GetBytes(r4), 0, value, 6, 2);

                ret = BitConverter.ToDouble(value, 0);
            }
            return ret;
        }

        /// <summary>
        /// 指定したインデックスを、文字列変換テーブルを使用して変換する。
        /// </summary>
        private bool GetStrValueFromTransTable(SMRTransTable[] tables, string transName, int index, ref string str)
        {
            var ret = false;

            // Tables are scanned in order, and the first entry equal to index in a table with this
            // name and TSTRING type wins. from and to are read as parallel arrays. With no match,
            // str keeps the caller's value.
            if (tables != null)
            {
                for (var i = 0; i < tables.Length && !ret; i++)
                {
                    if (tables[i].transTable == transName && tables[i].toDataType == SMRTransTable.DATATYPE.TSTRING)
                    {
                        for (var j = 0; j < tables[i].from.Length && !ret; j++)
                        {
                            if (tables[i].from[j] == index)
                            {
                                str = tables[i].to[j];
                                ret = true;
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 指定したインデックスを、文字列変換テーブルを使用して変換する。
        /// </summary>
        private bool GetLongValueFromTransTable(SMRTransTable[] tables, string transName, int index, ref int value)
        {
            var ret = false;

            if (tables != null)
            {
                for (var i = 0; i < tables.Length && !ret; i++)
                {
                    if (tables[i].transTable == transName && tables[i].toDataType == SMRTransTable.DATATYPE.TLONG)
                    {
                        for (var j = 0; j < tables[i].from.Length && !ret; j++)
                        {
                            if (tables[i].from[j] == index)
                            {
                                // A matching entry whose text does not parse sets value to 0 and
                                // leaves ret false. The search then goes on through later entries
                                // and tables until one parses.
                                ret = int.TryParse(tables[i].to[j], out value);
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 指定したレジスタ名を変換した、レジスタアドレス順の配列を取得する。
        /// </summary>
        /// <param name="registerNames">レジスタ名のリスト</param>
        /// <returns>レジスタアドレス順の配列</returns>
        private ModbusRegister[] ConvertToSortedRegArray(HashSet<string> registerNames)
        {
            // The set merges addresses shared by several names, such as two names on one word or
            // one value's trailing word overlapping another's start.
            var regSet = new HashSet<ModbusRegister>();
            foreach (var name in registerNames)
            {
                var reg = FindRegister(name);
                // Names missing from the definitions are skipped silently.
                if (reg == null) continue;

                var modbusReg = new ModbusRegister(reg.Value.functionCode, reg.Value.address);
                InsertRegister(regSet, reg.Value.dataType, modbusReg);
            }

            var regArray = regSet.ToArray();
            // Sorted so that ReadData can merge contiguous addresses into single requests.
            Array.Sort(regArray);
            return regArray;
        }

        /// <summary>
        /// 次のレジスタを確認する
        /// </summary>
        private bool GetNext(ModbusRegister value, out ModbusRegister nextValue)
        {
            // Looks only at the registers cache, so a multi-word value decodes only once its
            // following addresses have been inserted or read.
            nextValue = new ModbusRegister(value.funcCode, (ushort)(value.address + 1));
            return registers.ContainsKey(nextValue);
        }

        /// <summary>
        /// レジスタを名前から検索する
        /// </summary>
        private SMRRegister? FindRegister(SMRMODBUSValue value)
        {
            return FindRegister(value.registerName);
        }
        /// <summary>
        /// レジスタを名前から検索する
        /// </summary>
        /// <param name="regName">レジスタ名</param>
        /// <returns>レジスタ（存在しない場合はnull）</returns>
        private SMRRegister? FindRegister(string regName)
        {
            SMRRegister? reg = null;
            // Returns null when no definition has that name. Callers treat this as nothing to
            // poll, or as an empty or zero result.
            if (devRegisters != null && devRegisters.ContainsKey(regName))
            {
                reg = devRegisters[regName];
            }
            return reg;
        }

        /// <summary>
        /// 多倍長演算同様の四捨五入処理を行う
        /// </summary>
        private static Int64 Round(double value)
        {
            var ret = 0L;
            const long BASE = 10000;

            // Values above 0.0001 add 0.5/BASE, and the cast to long then drops the fraction
            // toward zero: 2.6 becomes 2.60005 and then 2, while 2.99996 becomes 3.00001 and then
            // 3. Other values subtract it, so -2.6 gives -2 and 0 gives 0.
            if (value > 0.0001)
            {
                ret = (long)((value * BASE + 0.5) / BASE);
            }
            else
            {
                ret = (long)((value * BASE - 0.5) / BASE);
            }

            return ret;
        }

        /// <summary>
        /// Modbus通信でレジスタ値を取得する
        /// </summary>
        /// <param name="functionCode">機能コード（３（読出保持）or ４（読出入力））</param>
        /// <param name="startAddress">データアドレス（レジスタ）</param>
        /// <param name="registerNum">データ個数（レジスタ）</param>
        /// <param name="buffer">データを取得するバッファ</param>
        /// <returns>処理結果</returns>
        private bool ReadRegisters(byte functionCode, ushort startAddress, ushort registerNum, ref ushort[] buffer)
        {
            bool ret = false;
            // Without a port the read fails and no request is sent.
            if (port != null)
            {
                ret = ReadRegister(slaveAddress, functionCode, startAddress, registerNum, ref buffer);
            }
            return ret;
        }
        /// <summary>
        /// Modbus通信でレジスタ値を取得する
        /// </summary>
        /// <param name="slaveAddress">機器のスレーブアドレス</param>
        /// <param name="functionCode">機能コード</param>
        /// <param name="startAddress">データアドレス（レジスタ）</param>
        /// <param name="registerNum">データ個数（レジスタ）</param>
        /// <param name="buffer">データを取得するバッファ</param>
        /// <returns>処理結果</returns>
        private bool ReadRegister(byte slaveAddress, byte functionCode, ushort startAddress, ushort registerNum, ref ushort[] buffer)
        {
            bool ret = false;
            try
            {
                ushort[] regs = null;
                // Only function codes 3 and 4 send a request: 3 to holding registers and 4 to
                // input registers.
                if (functionCode == 3)
                    regs = port.ReadHoldingRegisters(slaveAddress, startAddress, registerNum);
                else if (functionCode == 4)
                    regs = port.ReadInputRegisters(slaveAddress, startAddress, registerNum);

                if (regs != null && regs.Length > 0)
                {
                    // An answer shorter than registerNum makes Array.Copy throw, which is logged
                    // below and returns false.
                    Array.Copy(regs, buffer, registerNum);
                }
                ret = true;
            }
            catch (Exception ex)
            {
                // Communication errors are logged and turned into false, which stops ReadData from
                // sending its remaining requests.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Error happened in ReadRegister. Message:{0}", ex.Message));
            }
            return ret;
        }
    }
}
