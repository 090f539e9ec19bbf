/*
 * Data classes for a test bench and its terminals. A bench node carries a comment and a terminal
 * collection, and each terminal ties a bench ID and a channel number to a channel setting.
 */
using System;
using System.Collections.ObjectModel;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// TestBench
    /// </summary>
    public class BenchSetting : Node
    {
        public String Comment { get; set; }
        public ObservableCollection<BenchTerminalSetting> Terminals { get; set; }

        public BenchSetting()
            : base()
        {
            Comment = "";
            // Terminals starts as null, not as an empty collection, so a caller must create it
            // before adding terminals.
            Terminals = null;
            // Set after base() so the bench takes the moment it was constructed as its creation
            // time.
            CreateTime = DateTime.Now;
        }
    }

    public class BenchTerminalSetting
    {
        public Int64 ID { get; set; }
        public Int64 BenchID { get; set; }
        /// <summary>
        /// "通道"的号
        /// </summary>
        public Int64 ChID { get; set; }
        public String TerminalNo { get; set; }
        public String TerminalName { get; set; }
        public DeviceChannelSetting Channel { get; set; }


        public BenchTerminalSetting()
        {
            // All three IDs start at -1 and Channel starts at null until a caller links them.
            ID = -1;
            BenchID = -1;
            ChID = -1;
            TerminalNo = "01";
            TerminalName = "terminal01";
            Channel = null;
        }
    } 
}
