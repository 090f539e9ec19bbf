using Newtonsoft.Json;
using MelviRix.Test.Logic;
using System;
using System.Collections.Generic;

namespace MelviRix.Test.Editor
{
    /// <summary>
    /// Root object of a custom test type definition. Property names are the JSON keys, so renaming
    /// a property breaks files that were already saved. Nested objects and lists start non-null, so
    /// a new definition can be filled without null checks.
    /// </summary>
    public class TestTypeData
    {
        /// <summary>
        /// 全部试验
        /// </summary>
        public bool 全部试验 { get; set; } = true;

        /// <summary>
        /// 型式试验
        /// </summary>
        public bool 型式试验 { get; set; } = true;

        /// <summary>
        /// 例行试验
        /// </summary>
        public bool 例行试验 { get; set; } = true;

        /// <summary>
        /// 初始数据
        /// </summary>
        public 初始数据 初始数据 { get; set; } = new 初始数据();

        /// <summary>
        /// 演算
        /// </summary>
        public 演算 演算 { get; set; } = new 演算();


        /// <summary>
        /// 名称
        /// </summary>
        public string 名称 { get; set; } = "自定义测试";

        /// <summary>
        /// 报表处理类
        /// </summary>
        public string 报表处理类 { get; set; } = "TestReportMaker";

        /// <summary>
        /// 报表模板
        /// </summary>
        public string 报表模板 { get; set; } = "报告模板.docx";

        /// <summary>
        /// 类名
        /// </summary>
        public string 类名 { get; set; } = "CustomizedTestSetting";
    }

    /// <summary>
    /// Editor settings for one test type. 参数 and 指标 only grow through AddParam and AddMetric; this
    /// class has nothing that removes entries.
    /// </summary>
    public class 初始数据
    {
        /// <summary>
        /// 允许编辑
        /// </summary>
        public bool 允许编辑 { get; set; }

        /// <summary>
        /// 允许删除
        /// </summary>
        public bool 允许删除 { get; set; }

        /// <summary>
        /// 检测依据
        /// </summary>
        public string 检测依据 { get; set; } = "检测依据是国标XXX";

        /// <summary>
        /// 提示信息
        /// </summary>
        public string 提示信息 { get; set; } = "";

        /// <summary>
        /// 技术要求
        /// </summary>
        public string 技术要求 { get; set; } = "";

        /// <summary>
        /// 触发等待时间
        /// </summary>
        public int 触发等待时间 { get; set; } = 100;

        /// <summary>
        /// 脚本路径
        /// </summary>
        public string 脚本路径 { get; set; } = "Script\\OutputWaveDistortionScript.cs";

        /// <summary>
        /// 继续下个试验
        /// </summary>
        public bool 继续下个试验 { get; set; } = true;

        /// <summary>
        /// 参数
        /// </summary>
        public List<参数> 参数 { get; set; } = new List<参数>();

        /// <summary>
        /// 指标
        /// </summary>
        public List<指标> 指标 { get; set; } = new List<指标>();

        /// <summary>
        /// 低速采集设备
        /// </summary>
        public 低速采集设备 低速采集设备 { get; set; } = new 低速采集设备();

        /// <summary>
        /// 高速采集设备
        /// </summary>
        public 高速采集设备 高速采集设备 { get; set; } = new 高速采集设备();


        /// <summary>
        /// 监视面板
        /// </summary>
        public string 监视面板 { get; set; } = "";

        /// <summary>
        /// 显示設定
        /// </summary>
        public string 显示设定 { get; set; } = "";

        /// <summary>
        /// 添加参数
        /// </summary>
        /// <param name="item"></param>
        public void AddParam(TestParamItem item)
        {
            // 值 is typed object, so after a Json.NET round trip it may come back as a JSON
            // primitive of a different CLR type or as a JToken, not the type passed in.
            var param = new 参数() { 名字 = item.ParamName, 值 = item.ParamValue, 单位 = item.ParamUnit };
            参数.Add(param);
        }

        /// <summary>
        /// 添加指标
        /// </summary>
        /// <param name="item"></param>
        public void AddMetric(TestMetricItem item)
        {
            // FormulaType keeps only the short type name of the check condition, not its namespace
            // or assembly, so two condition types with the same name in different namespaces
            // cannot be told apart. paramList is stored as the same list reference, not a copy, so
            // later edits to the condition's list show up in this metric. A null
            // TestCheckCondition throws NullReferenceException.
            var param = new 指标() { 名字 = item.Name, 注释 = item.Comment, 单位 = item.Unit, 小数点 = item.DeciPos, FormulaType = item.TestCheckCondition.GetType().Name, paramList = item.TestCheckCondition.paramList };
            指标.Add(param);
        }
    }

    /// <summary>
    /// Slow acquisition setup. 采集组 and 采集组名 are parallel lists that AddGroup fills together.
    /// </summary>
    public class 低速采集设备
    {
        /// <summary>
        /// 采集周期
        /// </summary>
        public double 采集周期 { get; set; } = 1.0;


        /// <summary>
        /// 采集组
        /// </summary>
        public List<List<List<string>>> 采集组 { get; set; } = new List<List<List<string>>>();

        /// <summary>
        /// 采集组名
        /// </summary>
        public List<string> 采集组名 { get; set; } = new List<string>();

        /// <summary>
        /// 添加组
        /// </summary>
        /// <param name="name">组名</param>
        /// <param name="deviceTypeList"></param>
        /// <param name="deviceNameList"></param>
        /// <param name="chNoList"></param>
        /// <param name="chNameList"></param>
        public void AddGroup(string name, List<string> deviceTypeList, List<string> deviceNameList, List<string> chNoList, List<string> chNameList)
        {
            采集组名.Add(name);
            var data = new List<List<string>>();
            // Row count follows deviceTypeList; the other three lists must be at least as long, or
            // indexing throws ArgumentOutOfRangeException and the group is left half-added. Extra
            // items in them are dropped. An empty deviceTypeList still adds an empty group.
            for (var i = 0; i < deviceTypeList.Count; i++)
            {
                // Each row has a fixed order of four strings: device type, device name, channel
                // number, channel name. Code that reads 采集组 relies on these positions, so the
                // order must not change.
                var item = new List<string>();
                item.Add(deviceTypeList[i]);
                item.Add(deviceNameList[i]);
                item.Add(chNoList[i]);
                item.Add(chNameList[i]);
                data.Add(item);
            }
            // Each entry of 采集组 lines up with the name at the same index of 采集组名; the name is
            // added first, so a throw while building rows leaves the name without a group.
            采集组.Add(data);
        }
    }

    public class 高速采集设备
    {
        /// <summary>
        /// 类型
        /// </summary>
        public string 类型 { get; set; } = "";

        /// <summary>
        /// 名字
        /// </summary>
        public string 名字 { get; set; } = "";

        /// <summary>
        /// 采集频率
        /// </summary>
        public int 采集频率 { get; set; } = 100000;
    }

    public class 参数
    {
        /// <summary>
        /// 名字
        /// </summary>
        public string 名字 { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public object 值 { get; set; }

        /// <summary>
        /// 单位
        /// </summary>
        public string 单位 { get; set; }

    }

    public class 指标
    {
        /// <summary>
        /// 名字
        /// </summary>
        public string 名字 { get; set; }

        /// <summary>
        /// 注释
        /// </summary>
        public string 注释 { get; set; }

        /// <summary>
        /// 单位
        /// </summary>
        public string 单位 { get; set; }

        /// <summary>
        /// 小数点
        /// </summary>
        public int 小数点 { get; set; }

        /// <summary>
        /// パラメータ
        /// </summary>
        public List<double> paramList { get; set; }

        /// <summary>
        /// 公式类型
        /// </summary>
        public String FormulaType { get; set; }

    }
}
