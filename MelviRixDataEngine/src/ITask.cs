/*
 * Declares the internal contract for a task and two related types. A task can be started, stopped
 * and executed, and it exposes its tags, data providers, raw data, data range, alarm state,
 * devices by index and tag writes. IExecutable takes a count through OnExecute, and TaskType names
 * two task kinds.
 */
using System.Collections.Generic;

using MelviRix.Data.Core;
using MelviRix.Test.Base;

namespace MelviRix.Data.Engine
{
    public interface IExecutable
    {
        void OnExecute(long count);
    }

    internal interface ITask
    {
        bool Start();
        void Stop();

        bool IsRunning();

        void Execute();

        bool GetTags(out List<TagInfo> tags);

        IDataProvider GetDataProvider();

        /// <summary>
        /// startNo and endNo are passed by ref, so an implementation can change the requested range
        /// and report back the range it used.
        /// </summary>
        IDataProvider GetDataProvider (ref long startNo, ref long endNo, int maxDataNum = -1);
        
        void GetRawData (ref long startNo, ref long endNo, out byte[] dataBuf);

        void GetDataRange (out long startNo, out long endNo);

        bool GetAlarmHold();

        void AckAlarm();

        int GetDeviceNum();

        IDevice GetDevice(int index);


        bool UpdateData();

        bool WriteData(int tagIndex, double value);
    }

    public enum TaskType
    {
        DAQTask,
        GA10Task,
    }
}
