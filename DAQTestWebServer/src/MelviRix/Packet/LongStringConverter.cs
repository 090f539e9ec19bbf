/*
 * Newtonsoft.Json converter that writes long and ulong values as strings through ToString and
 * reads them back by parsing the string token.
 */
namespace MelviRix.Packet
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// 64ビット整数を文字列としてシリアライズするコンバーター
    /// </summary>
    public class LongStringConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        /// <summary>
        /// Expects a string token; with a numeric token reader.Value is not a string, the cast
        /// gives null and Parse throws.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (objectType == typeof(ulong))
            {
                // Parses as unsigned, so ulong values above long.MaxValue can be read back.
                return ulong.Parse(reader.Value as string);
            }

            long number = long.Parse(reader.Value as string);

            return number;
        }

        public override bool CanConvert(Type objectType)
        {
            string typeName = objectType.FullName;
            return typeName == "System.Int64" || typeName == "System.UInt64";
        }
    }
}
