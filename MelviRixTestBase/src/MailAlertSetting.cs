namespace MelviRix.Test.Base
{
    /// <summary>
    /// 邮件提示设置
    /// </summary>
    public class MailAlertSetting
    {
        /// <summary>
        /// 检查加密锁
        /// </summary>
        public bool KeyCheck { get; set; }

        /// <summary>
        /// 检查硬盘剩余空间
        /// </summary>
        public bool DiskSpaceCheck { get; set; }

        /// <summary>
        /// 硬盘剩余空间提示阀值
        /// </summary>
        public double SpaceAlert { get; set; }

        /// <summary>
        /// 检查客户机访问
        /// </summary>
        public bool ClientCheck { get; set; }

        /// <summary>
        /// 客户机访问提示阀值
        /// </summary>
        public int ClientAlertCount { get; set; }

        /// <summary>
        /// 检查测试时间超限
        /// </summary>
        public bool TestCheck { get; set; }

        /// <summary>
        /// 测试时间提示阀值
        /// </summary>
        public int TestAlertCount { get; set; }

        /// <summary>
        /// Defaults: every check off, a space threshold of 10 and count thresholds of 5.
        /// </summary>
        public MailAlertSetting()
        {
            KeyCheck = false;
            DiskSpaceCheck = false;
            SpaceAlert = 10;
            ClientCheck = false;
            ClientAlertCount = 5;
            TestCheck = false;
            TestAlertCount = 5;
        }

        /// <summary>
        /// A shallow copy is a full copy here, because every field is a value type.
        /// </summary>
        public MailAlertSetting Clone()
        {
            return MemberwiseClone() as MailAlertSetting;
        }
    }
}
