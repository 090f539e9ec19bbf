using System;

namespace MelviRix.Power.Base
{
  /// <summary>
  /// 与导出任务相关的参数，
  /// 1、当真的导出一个小时的文件时，需要创建一个新的文件，并清除事件处理任务
  /// 2、要根据StartNo, EndNo 来查询需要导出的数据，
  /// </summary>
  public class OnDataupdateArgs: EventArgs
  {
    /// <summary>
    /// 导出数的起始号
    /// </summary>
    public long StartNo
    {
      get;
      set;
    }
    /// <summary>
    /// 导出数据的读取时的截止号
    /// </summary>
    public long EndNo
    {
      get;
      set;
    }
    /// <summary>
    /// 最后一次更新的时间，主要用于设备是否在线
    /// </summary>
    public DateTime EndDataTime {
      // The time of the most recent data, used to judge whether the device is online.
      get;
      set;
    }
  }
}
