/*
 * Holds a configuration of tag entries and named numeric values that is saved as JSON and filled
 * with defaults when constructed. Save and Load read and write files through JsonHelper. Clone
 * makes a deep copy by serializing to a string and parsing it back.
 */
using MelviRix.Data.Core;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MelviRix.Math
{
    [DataContract]
    public class MathSetting
    {
        [DataMember]
        public List<TagConfig> Tags { get; set; }

        [DataMember]
        public List<Variable> Values { get; set; }

        /// <summary>
        /// Default contents are 50 tags built by MakeTagInfo for indexes 0 to 49, and 64 variables
        /// named K1 to K64, each created with 1.0 and an empty string.
        /// </summary>
        public MathSetting()
        {
            Tags = new List<TagConfig>();
            for (int ch = 0; ch < 50; ch++)
            {
                TagConfig config = new TagConfig();
                config.tagInfo = MakeTagInfo(ch);
                Tags.Add(config);
            }

            Values = new List<Variable>();
            for (int i = 0; i < 64; i++)
            {
                Values.Add(new Variable(string.Format("K{0}", i + 1), 1.0, ""));
            }
        }

        public bool Save(string path)
        {
            return JsonHelper.SaveJson<MathSetting>(path, this);
        }

        public static bool Load(string path, out MathSetting setting)
        {
            return JsonHelper.LoadJson<MathSetting>(path, out setting);
        }

        /// <summary>
        /// Only [DataMember] properties survive the round trip, so the copy shares no list with the
        /// original. Returns null if either conversion fails.
        /// </summary>
        public MathSetting Clone()
        {
            string jsonStr;
            if (!JsonHelper.ObjectToJsonString<MathSetting>(this, out jsonStr))
            {
                return null;
            }

            MathSetting res;
            if (!JsonHelper.JsonStringToObject<MathSetting>(jsonStr, out res))
            {
                return null;
            }
            return res;
        }

        /// <summary>
        /// Builds one tag's defaults from its zero-based index. For index 4, the tag number is A5,
        /// the comment is CHA005, and both devChNo and channelInfo.no are 0x40000005.
        /// </summary>
        static TagInfo MakeTagInfo(int tagIndex)
        {
            return new TagInfo() {
                index = (short)tagIndex,
                tagNo = string.Format("A{0}", tagIndex + 1),
                tagComment = string.Format("CHA{0:D3}", tagIndex + 1),
                decimalPoint = 3,
                dataType = 1028,
                devChNo = 0x40000000 + tagIndex + 1,
                devIndex = 0,
                channelInfo = new ChannelInfo() {
                    no = 0x40000000 + tagIndex + 1,
                    decimalPoint = 3,
                    unit = "",
                    type = 260,
                    min = -100.0,
                    max = 100.0,
                    origMin = -100.0,
                    origMax = 100.0,
                    rangeMin = -100.0,
                    rangeMax = 100.0,
                    tagNo = string.Format("A{0}", tagIndex + 1),
                    tagComment = string.Format("CHA{0:D3}", tagIndex + 1),
                }
            };
        }
    }
}
