using System;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 项目查找设置
    /// </summary>
    public class SearchSetting : Node
    {
        /// <summary>
        /// 项目名称
        /// </summary>
        public string ProjectName { get; set; }

        /// <summary>
        /// 测试名称
        /// </summary>
        public string TestName { get; set; }

        /// <summary>
        /// 试样编号
        /// </summary>
        public string SampleNo { get; set; }

        /// <summary>
        /// 试验者
        /// </summary>
        public string Tester { get; set; }

        /// <summary>
        /// 样品编码
        /// </summary>
        public string FileNo { get; set; }

        /// <summary>
        /// 样品名称
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// 产品型号
        /// </summary>
        public string ProductType { get; set; }

        /// <summary>
        /// 产品类别
        /// </summary>
        public string ProductCategory { get; set; }

        /// <summary>
        /// 项目编号
        /// </summary>
        public string ProjectNo { get; set; }

        /// <summary>
        /// 设备名称
        /// </summary>
        public long DeviceID { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime EndTime { get; set; }

        public SearchSetting()
        {
            ProjectName = "";
            TestName = "";
            SampleNo = "";
            Tester = "";
            FileNo = "";
            ProductName = "";
            ProductType = "";
            ProductCategory = "";
            ProjectNo = "";
            // A DeviceID of 0 is the default, meaning no device is chosen.
            DeviceID = 0;
            // The start and end are taken from two separate clock reads.
            StartTime = DateTime.Now.AddDays(-7);
            EndTime = DateTime.Now;
        }
    }
}
