using MelviRix.Log;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace MelviRix.Math
{
    /// <summary>
    /// The calculated channels of a test, as its setting stores them in Ext01 (the 演算 JSON:
    /// {"MathSetting":{"MathChannel":[...]}}).
    /// </summary>
    public class MathConfig
    {
        public List<TagConfig> TagList { get; set; } = new List<TagConfig>();

        /// <summary>
        /// Replaces TagList with the channels of the given 演算 JSON text, indexed by their
        /// position; false (TagList unchanged) when the text is not such JSON.
        /// </summary>
        public bool LoadMathSetting(string mathSetting)
        {
            try
            {
                List<TagConfig> tags = new List<TagConfig>();
                JToken channels = JToken.Parse(mathSetting)["MathSetting"]?["MathChannel"];
                if (channels != null)
                {
                    foreach (JToken channel in channels)
                    {
                        TagConfig tag = new TagConfig();
                        tag.ParseSetting(channel);
                        tag.tagInfo.index = (short)tags.Count;
                        tags.Add(tag);
                    }
                }
                TagList = tags;
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in LoadMathSetting(). Detail:{0}", ex.Message));
                return false;
            }
        }
    }
}
