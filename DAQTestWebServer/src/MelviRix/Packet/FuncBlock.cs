/*
 * Encodes and decodes one binary request/reply packet. The layout is five little-endian Int32
 * values (size, version, func, reqNo, ret), a length-prefixed retMsg string, then an Int32 byte
 * count and the UTF-8 JSON of the parameter object. MakePacket writes this layout and then
 * rewrites size with the real length; ParsePacket reads it back and checks that size equals header
 * plus data. The succeed and failed callbacks are not part of the wire format; only Clone copies
 * them.
 */
using Newtonsoft.Json;
using MelviRix.Log;
using System;
using System.IO;
using System.Text;

namespace MelviRix.Packet
{
    public class FuncBlock
    {
        /// <summary>
        /// Counts only the five Int32 fields (5 × 4 = 20 bytes); retMsg follows, so a real header
        /// is always longer.
        /// </summary>
        public const int HeaderSize = 20;
        public const int LatestVersion = 1;

        public int size;
        public int version;
        public int func;
        public int reqNo;
        public int ret;
        public string retMsg;
        public FuncParam param;
        public Action<bool, object> succeed;
        public Action<FuncBlock> failed;

        public FuncBlock()
        {
            size = HeaderSize;
            version = LatestVersion;
            func = 0;
            reqNo = 0;
            ret = 0;
            retMsg = "";
            param = null;
        }

        public byte[] MakePacket()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(size);
            writer.Write(version);
            writer.Write(func);
            writer.Write(reqNo);
            writer.Write(ret);
            // BinaryWriter writes a 7-bit encoded length followed by UTF-8 bytes, so an empty
            // retMsg takes one byte.
            writer.Write(retMsg);
            StoreData(writer);

            // 回頭寫入實際封包長度
            writer.Seek(0, SeekOrigin.Begin);
            // Example: an empty retMsg and no param give 20 + 1 + 4 = 25 bytes, and 25 overwrites
            // the placeholder size.
            size = (int)writer.BaseStream.Length;
            writer.Write(size);
            writer.Close();
            stream.Close();
            // A MemoryStream's buffer can still be read with ToArray after Close, so the bytes are
            // taken last.
            return stream.ToArray();
        }

        public bool ParsePacket(byte[] buffer, int len)
        {
            // Buffers shorter than 20 bytes fail without being read; after this check, reading
            // goes by the buffer's own length, not len.
            bool result = len >= HeaderSize;
            if (result)
            {
                try
                {
                    MemoryStream stream = new MemoryStream(buffer);
                    BinaryReader reader = new BinaryReader(stream);
                    size = reader.ReadInt32();
                    version = reader.ReadInt32();
                    func = reader.ReadInt32();
                    reqNo = reader.ReadInt32();
                    ret = reader.ReadInt32();
                    retMsg = reader.ReadString();
                    // The position after retMsg is the true header length, e.g. 20 + 1 = 21 for an
                    // empty message.
                    int headerLength = (int)reader.BaseStream.Position;
                    int dataLength = RestoreData(reader);

                    // Valid only if the declared size matches what was read and either a parameter
                    // was decoded or the function takes none.
                    result = size == headerLength + dataLength && (param != null || (param == null && IsNoParamFunc(func)));
                    if (!result)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            string.Format("ParsePacket error in FuncBlock.cs. size:{0}, func:{1}, retMsg:{2}, dataLength:{3}, param is null:{4}",
                                size, func, retMsg, dataLength, param == null));
                    }

                    reader.Close();
                    stream.Close();
                }
                catch
                {
                    // Any read or JSON error, such as a truncated buffer, yields false without
                    // logging.
                    result = false;
                }
            }
            return result;
        }

        public FuncBlock Clone()
        {
            // Cloning goes through a full encode and decode, so param becomes a new object
            // deserialized from JSON, while the callbacks are shared.
            byte[] packet = MakePacket();
            FuncBlock block = new FuncBlock();
            block.ParsePacket(packet, packet.Length);
            block.succeed = succeed;
            block.failed = failed;
            return block;
        }

        protected void StoreData(BinaryWriter writer)
        {
            string json = "";
            if (param != null)
            {
                // A null param leaves the JSON empty, so only a 4-byte zero length is written.
                json = JsonConvert.SerializeObject(param, new LongStringConverter());
            }

            byte[] data = Encoding.UTF8.GetBytes(json);
            writer.Write(data.Length);
            writer.Write(data);
        }

        protected int RestoreData(BinaryReader reader)
        {
            param = null;
            // A length of 0 leaves param null.
            int length = reader.ReadInt32();
            if (length > 0)
            {
                byte[] data = reader.ReadBytes(length);
                string json = Encoding.UTF8.GetString(data);

                // 依功能代碼取得對應的參數型別
                Type paramType = Type.GetType("MelviRix.Packet.FuncParam" + ((FuncType)func).ToString());
                if (paramType != null && json.Length > 0)
                {
                    param = JsonConvert.DeserializeObject(json, paramType) as FuncParam;
                }
            }
            // Returns the bytes consumed, the 4-byte length plus the data, e.g. 30 bytes of JSON
            // count as 34.
            return length + 4;
        }

        public static FuncBlock MakeBlock(int func, int reqNo, int errorCode, string errorMessage, Action<bool, object> succeed = null, Action<FuncBlock> failed = null)
        {
            // Casts to FuncType and defers to the typed overload; values outside the enum are kept
            // unchanged.
            return MakeBlock((FuncType)func, reqNo, errorCode, errorMessage, succeed, failed);
        }

        public static FuncBlock MakeBlock(FuncType func, int reqNo, int errorCode, string errorMessage, Action<bool, object> succeed = null, Action<FuncBlock> failed = null)
        {
            return new FuncBlock()
            {
                func = (int)func,
                reqNo = reqNo,
                ret = errorCode,
                retMsg = errorMessage,
                version = LatestVersion,
                param = null,
                succeed = succeed,
                failed = failed
            };
        }

        private static bool IsNoParamFunc(int func)
        {
            // Functions 20, 3 and 5 may arrive without a parameter; any other code with a null
            // param fails ParsePacket.
            return func == 20 || func == 3 || func == 5;
        }
    }
}
