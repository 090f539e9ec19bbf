using System;
using System.Collections.Generic;

using MelviRix.Data.Core;
using MelviRix.Test.Base;

namespace MelviRix.Data.Engine
{
    /// <summary>
    /// Contract for a measuring device: reference counting, start and stop, and access to its
    /// samples by sequence number or by time.
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// 添加一个引用
        /// </summary>
        /// <returns></returns>
        int AddReference();

        /// <summary>
        /// 移除一个引用
        /// </summary>
        /// <returns></returns>
        int Dereference();

        /// <summary>
        /// 启动驱动
        /// </summary>
        /// <returns></returns>
        bool Start();

        /// <summary>
        /// 停止驱动
        /// </summary>
        /// <returns></returns>
        bool Stop();

        /// <summary>
        /// 获取采集周期
        /// </summary>
        /// <returns></returns>
        long GetInterval();

        /// <summary>
        /// 获取设置
        /// </summary>
        /// <returns></returns>
        DeviceSetting GetSetting();


        /// <summary>
        /// 获取设备地址
        /// </summary>
        /// <returns></returns>
        string GetAddress();

        /// <summary>
        /// 获取设备通信状态
        /// </summary>
        /// <returns></returns>
        DeviceCommStatus GetCommStatus();

        /// <summary>
        /// 获取数据范围
        /// </summary>
        /// <param name="startNo"></param>
        /// <param name="endNo"></param>
        void GetDataRange(out long startNo, out long endNo);

        /// <summary>
        /// 获取数据提供者
        /// </summary>
        /// <returns></returns>
        IDataProvider GetData();

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="startNo"></param>
        /// <param name="endNo"></param>
        /// <param name="dataBuf"></param>
        /// <returns></returns>
        bool ReadData(ref long startNo, ref long endNo, out byte[] dataBuf);

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="dataBuf"></param>
        /// <returns></returns>
        bool ReadData(ref DateTime startTime, out byte[] dataBuf);

        /// <summary>
        /// 写数据
        /// </summary>
        /// <param name="DataDict"></param>
        /// <returns></returns>
        int WriteData(Dictionary<int, double> DataDict);
    }
}
