using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using Newtonsoft.Json.Linq;

namespace MelviRix.Math
{
    /// <summary>
    /// One calculated channel of a test's math setting: its tag (number, comment, unit, decimals,
    /// display range) and the expression that computes it.
    /// </summary>
    public class TagConfig
    {
        public TagInfo tagInfo = new TagInfo();
        public string expression = "";
        public int tlogTime;

        /// <summary>Reads one entry of "MathSetting"/"MathChannel" as the test editor saves it.</summary>
        public void ParseSetting(JToken token)
        {
            tagInfo.tagNo = (string)token["TagNo"] ?? "";
            tagInfo.tagComment = (string)token["TagComment"] ?? "";
            tagInfo.decimalPoint = (short?)token["DeciPos"] ?? 0;
            tagInfo.channelInfo.decimalPoint = tagInfo.decimalPoint;
            tagInfo.channelInfo.unit = (string)token["Unit"] ?? "";
            tagInfo.channelInfo.min = (double?)token["Min"] ?? 0.0;
            tagInfo.channelInfo.max = (double?)token["Max"] ?? 0.0;
            expression = (string)token["Expression"] ?? "";
            tlogTime = (int?)token["TLOGTime"] ?? 0;
        }
    }

    /// <summary>The calculated channels of a test, read from the math setting text the test keeps (TestSetting.Ext01).</summary>
    public class MathConfig
    {
        public List<TagConfig> TagList { get; set; } = new List<TagConfig>();

        /// <summary>Reads the calculated channels from the setting text; false when it is not a math setting.</summary>
        public bool LoadMathSetting(string mathSetting)
        {
            try
            {
                var tags = new List<TagConfig>();
                JToken setting = JToken.Parse(mathSetting)["MathSetting"];
                foreach (JToken channel in setting["MathChannel"])
                {
                    var tag = new TagConfig();
                    tag.ParseSetting(channel);
                    tags.Add(tag);
                }
                TagList = tags;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
