using System.Collections.Generic;
using MelviRix.Data.Core;


namespace MelviRix.Test.Base
{
    #region 系统数据
    /// <summary>
    /// 数据中心相关信息
    /// </summary>
    public class SystemData
    {
        /// <summary>
        /// 测试所属项目名称
        /// </summary>
        public string parentName;
        /// <summary>
        /// 设备名称列表(包括ID)
        /// </summary>
        public List<NameValueItem> deviceList;
        /// <summary>
        /// 试验台列表(包括ID)
        /// </summary>
        public List<NameValueItem> benchList;
        /// <summary>
        /// 动作间隔名称和间隔(单位为秒)
        /// </summary>
        public List<NameValueItem> intervalList;
        /// <summary>
        /// 用户列表
        /// </summary>
        public List<NameValueItem> userList;
        /// <summary>
        /// 时间模式
        /// </summary>
        public TrendTimeMode timeMode;
        /// <summary>
        /// 数据提供者
        /// </summary>
        public IDataProvider dataProvider;
        /// <summary>
        /// 显示设置
        /// </summary>
        public DisplaySetting dispSetting;
    }
    #endregion
}
