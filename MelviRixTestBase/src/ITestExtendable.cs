using System;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// StoreExtData folds runtime temporary files into the test setting, and RestoreExtData
    /// releases them back into runtime memory. ResetStatusInfo runs when a test starts, from both
    /// the local side and the web server.
    /// </summary>
    public interface ITestExtendable
    {
        TestSetting GetCompleteSetting();
        /// <summary>
        /// 将运行时记录的临时文件整合到测试设定中去
        /// </summary>
        void StoreExtData();
        /// <summary>
        /// 工序数据内存运行时主要记录测试运行的信息
        /// 将测试记录中的信息释放到测试记录运行时中
        /// </summary>
        void RestoreExtData();
        /// <summary>
        /// 在启动测试的时候需要重新初始化状态记录信息
        /// 该接口被Local和web Server同步使用
        /// </summary>
        void ResetStatusInfo();
        /// <summary>
        /// 生成报表的时候调用该接口
        /// </summary>
        /// 在这里将该报表使用的字体和样式进行管理
        /// <param name="dataFolder"></param>
        /// <param name="obj"></param>
        /// <param name="sysData"></param>
        /// <returns></returns>
        Boolean MakeReportData(String dataFolder, JToken obj, SystemData sysData);

    }
}
