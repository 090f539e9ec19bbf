/*
 * Describes one channel used in a test: its device and device-channel IDs, an optional bench
 * terminal, group, name, a scaling flag with A and B coefficients, a math expression and extension
 * text. It also links to the device-channel and terminal objects. TestGroupSetting writes and
 * reads these records in groups.
 */
namespace MelviRix.Test.Base
{
    /// <summary>
    /// 测试通道设置
    /// </summary>
    public class TestChannelSetting
    {
        /// <summary>
        /// 记录ID
        /// </summary>
        public long ID
        {
            get;
            set;
        }

        /// <summary>
        /// 设备ID
        /// </summary>
        public long DevID
        {
            get;
            set;
        }

        /// <summary>
        /// 设备通道ID
        /// </summary>
        public long DevChID
        {
            get;
            set;
        }

        /// <summary>
        /// 试验台ID
        /// </summary>
        public long BenchID
        {
            get;
            set;
        }

        /// <summary>
        /// 试验台终端ID
        /// </summary>
        public long TerminalID
        {
            get;
            set;
        }

        /// <summary>
        /// 所属组号
        /// </summary>
        public long GroupID
        {
            get;
            set;
        }

        /// <summary>
        /// 通道名称
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// 标度变换使能标志
        /// </summary>
        public bool Scaling
        {
            get;
            set;
        }

        /// <summary>
        /// 标度变换a系数
        /// </summary>
        public double A
        {
            get;
            set;
        }

        /// <summary>
        /// 标度变换b系数
        /// </summary>
        public double B
        {
            get;
            set;
        }

        /// <summary>
        /// 数学公式
        /// </summary>
        public string MathExpression
        {
            get;
            set;
        }

        /// <summary>
        /// 扩展信息
        /// </summary>
        public string Ext
        {
            get;
            set;
        }

        /// <summary>
        /// 所属设备真实测试通道
        /// </summary>
        public DeviceChannelSetting Channel
        {
            get;
            set;
        }

        /// <summary>
        /// 所属设备虚拟测试通道
        /// </summary>
        public BenchTerminalSetting Terminal
        {
            get;
            set;
        }

        /// <summary>
        /// IDs start at -1. Scaling, A, B, MathExpression and Ext take the same values that
        /// ToObject assigns when it reads version-0 data, which has no such fields.
        /// </summary>
        public TestChannelSetting()
        {
            ID = -1;
            DevID = -1;
            DevChID = -1;
            // When BenchID or TerminalID is negative, ToObject leaves Terminal null when the
            // record is read back.
            BenchID = -1;
            TerminalID = -1;
            GroupID = -1;
            Name = "terminal";
            Scaling = false;
            A = 1;
            B = 0;
            MathExpression = "";
            Ext = "";
            // GetBytes takes the channel info from Channel, or from Terminal.Channel when Channel
            // is null, so at least one of them must be set before serialising.
            Channel = null;
            Terminal = null;
        }
    }
}
