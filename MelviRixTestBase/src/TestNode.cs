using System;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 测试节点
    /// </summary>
    public class TestNode : Node
    {
        /// <summary>
        /// GUID,测试项目定义文件名
        /// </summary>
        public string InnerName { get; set; }
        /// <summary>
        /// 测试实现类名（GUID）
        /// </summary>
        public string ClassName { get; set; }
        /// <summary>
        /// 样品编号
        /// </summary>
        public string TestSampleNo { get; set; }
        /// <summary>
        /// 产品型号
        /// </summary>
        public string TestProductType { get; set; }
        /// <summary>
        /// 产品类别
        /// </summary>
        public string TestCategory { get; set; }
        /// <summary>
        /// 测试规则
        /// </summary>
        public string TestRule { get; set; }
        /// <summary>
        /// 测试开始时间
        /// </summary>
        public DateTime StartTime { get; set; }
        /// <summary>
        /// 测试结束时间
        /// </summary>
        public DateTime EndTime { get; set; }

        /// <summary>
        /// 测试采集通信间隔，单位秒
        /// </summary>
        public double Interval { get; set; }
        /// <summary>
        /// 测试者
        /// </summary>
        public string Tester { get; set; }
        /// <summary>
        /// 测试状态
        /// </summary>
        public TestRunStatus Status { get; set; }
        /// <summary>
        /// 测试使用到的机种ID，每个ID之间逗号","
        /// </summary>
        public string DeivceIDs { get; set; } = "";
        /// <summary>
        /// 测试备注
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Interval defaults to 1 second. Times of MinValue mean the test has not run.
        /// </summary>
        public TestNode()
        {
            this.InnerName = "";
            this.ClassName = "";
            this.TestSampleNo = "";
            this.TestProductType = "";
            this.TestCategory = "";
            this.TestRule = "";
            this.StartTime = DateTime.MinValue;
            this.EndTime = DateTime.MinValue;
            this.Interval = 1;
            this.Tester = "";
            this.Status = TestRunStatus.None;
        }
    }
}
