/*
 * Presents a test's data provider to scripts as a device with measurement and control channels,
 * plus a queue of output commands confirmed by feedback. Setup sorts the provider's tags by
 * comment suffix and creates one value history per channel. Each UpdateChData call appends every
 * sample recorded since the last call and then advances the output queue. Queued commands go out
 * one at a time. After each write, the finish and result control channels are compared before and
 * after through caller-supplied checkers. On success the next command is sent, while a failed
 * check, a failed write or a 30-second timeout clears the queue. OutputStatus moves from NotOutput
 * to Outputing and then to Done or Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Test.Panel
{
    public class TestVirtualDevice : Script.IVirtualDevice
    {
        private long testID; // 测试编号
        private Data.Core.IDataProvider provider; // 测量数据来源。
        /// <summary>
        /// -1 means no sample has been cached yet, so the next update starts at sample number 0.
        /// </summary>
        private long measDataNo; // 已经缓存的测量数据编号。

        private Queue<OutputCommand> commands = new Queue<OutputCommand>(); // 等待发送命令队列
        /// <summary>
        /// Starts at MaxValue, so Now minus it is negative and the timeout test cannot pass before
        /// a command has been sent.
        /// </summary>
        private DateTime dtSendTime = DateTime.MaxValue; // 命令的发送时间
        /// <summary>
        /// Baselines taken just before the current command was written. The checkers compare them
        /// with the latest values to detect completion and success.
        /// </summary>
        private double oldFinishCtrlChValue; // 命令发送前的完成通道的值
        private double oldResultCtrlChValue; // 命令发送前的结果通道的值
        private const int sendTimeout = 30; // 命令的发送超时时间长

        /// <summary>
        /// Invoked by Trigger, and its boolean result becomes Trigger's return value.
        /// </summary>
        public TriggerEventHandler TriggerEvent;

        public TestVirtualDevice(long testID)

        {
            this.testID = testID;
            this.provider = null;

            // The channel lists and histories stay null until Setup, so the value lookups must not
            // be called before Setup.
            this.MeasChDatas = null;
            this.CtrlChDatas = null;
            this.CtrlChList = null;
            this.CtrlInChList = null;
            this.CtrlOutChList = null;

            measDataNo = -1;
            CursorAIndex = -1;
            CursorBIndex = -1;
            OutputStatus = Script.DeviceOutputStatus.NotOutput;
        }

        /// <summary>
        /// Resets the sample counter, cursors and output status, then rebuilds every channel list
        /// from the new provider's tags.
        /// </summary>
        public void Setup(Data.Core.IDataProvider provider)
        {
            this.provider = provider;
            measDataNo = -1;
            CursorAIndex = -1;
            CursorBIndex = -1;
            OutputStatus = Script.DeviceOutputStatus.NotOutput;

            SetupChannels(provider);
        }

        /// <summary>
        /// A tag is a control channel when its comment ends in "[I]" (input) or "[O]" (output). Any
        /// other tag is a measurement channel.
        /// </summary>
        public static bool IsCtrlCh(string tagComment)
        {
            return tagComment.EndsWith("[I]") || tagComment.EndsWith("[O]");
        }

        public static bool IsCtrlInCh(string tagComment)
        {
            return tagComment.EndsWith("[I]");
        }

        public static bool IsCtrlOutCh(string tagComment)
        {
            return tagComment.EndsWith("[O]");
        }

        /// <summary>
        /// Returns the provider's sampling interval, or 1.0 when no provider has been set up.
        /// </summary>
        public double Interval
        {
            get
            {
                double interval = 1.0;
                if (provider != null)
                {
                    interval = provider.Interval;
                }

                return interval;
            }
        }
        
        public int CursorAIndex { get; set; }

        public int CursorBIndex { get; set; }

        public List<string> MeasChList { get; private set; }

        public List<string> CtrlChList { get; private set; }

        public List<string> CtrlOutChList { get; private set; }

        public List<string> CtrlInChList { get; private set; }

        // Provide the lastest values for each meas ch.
        public Dictionary<string, List<double>> MeasChDatas { get; private set; }

        // Provide the lastest value for each control ch.
        public Dictionary<string, List<double>> CtrlChDatas { get; private set; }

        public Script.DeviceOutputStatus OutputStatus { get; private set; }

        /// <summary>
        /// Resolves the name through GetTagIndex, which also accepts the name without its "[O]"
        /// suffix. It returns false without writing when no tag matches.
        /// </summary>
        public bool OutputCh(string chName, double value)
        {
            bool ret = false;
            int index = GetTagIndex(chName);
            if(index >= 0)
            {
                ret = OutputCh(index, value);
            }
            return ret;
        }

        /// <summary>
        /// Only queues the command, and nothing is written until the next UpdateChData runs
        /// ExecuteOutput. New commands are refused only while Outputing, so several can be queued
        /// before the first update, and new ones are accepted again after Done or Failed.
        /// </summary>
        public bool OutputChAsync(string chName, double value, string finishChName, string resultChName, Script.OutputChecker finishChecker, Script.OutputChecker resultChecker)
        {
            bool ret = true;

            if (!IsDeviceBusy())
            {
                // add the command to the queue.
                commands.Enqueue(new OutputCommand()
                {
                    chName = chName,
                    value = value,
                    finishChName = finishChName,
                    resultChName = resultChName,
                    finishChecker = finishChecker,
                    resultChecker = resultChecker
                });
            }
            else
            {
                ret = false;
                System.Console.WriteLine("由于上次的输出未完成，不能向输出队列中插入新的命令。");
            }

            return ret;
        }

        public bool OutputCh(int chIndex, double value)
        {
            bool ret = false;
            if (IsOutputCh(chIndex))
            {
                Message.ErrorCode errorCode = Message.ErrorCode.Success;
                // Success is judged solely by the resulting error code. Any other code logs a
                // fatal-error entry and returns false.
                errorCode = TestServer.TestServiceExecutor.Execute(client =>
                {

                    errorCode = client.WriteTestData(testID, chIndex, value);
                });

                string tagComment = provider.Tags[chIndex].tagComment;
                if (errorCode == Message.ErrorCode.Success)
                {
                    ret = true;
                    System.Console.WriteLine("通道输出成功, 通道序号:{0}, 通道名:{1}, 值:{2}", chIndex, tagComment, value);
                }
                else
                {
                    System.Console.WriteLine("通道输出失败, 通道序号:{0}, 通道名:{1}, 值:{2}", chIndex, tagComment, value);
                    Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.FatalError, string.Format("Failed to write data to test. chIndex:{0}, value:{1}", chIndex, value));
                }
            }
            else
            {
                System.Console.WriteLine("由于指定通道不存在，通道输出失败, 通道序号:{0},", chIndex);
                Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.FatalError, string.Format("Failed to write data to test. chIndex:{0}, value:{1} because it is not output channel.", chIndex, value));

            }

            return ret;
        }

        /// <summary>
        /// Appends every sample from measDataNo + 1 up to NextNo - 1. For example, measDataNo 4 and
        /// NextNo 7 append samples 5 and 6 and leave measDataNo at 6. The output queue is advanced
        /// after the append, so the checkers see the newest control values. The method always
        /// returns true.
        /// </summary>
        public bool UpdateChData()
        {
            if (provider != null)
            {
                if (provider.TagNum > 0 && provider.OriginNo >= 0 && provider.NextNo > measDataNo)
                {
                    for (long i = measDataNo + 1; i < provider.NextNo; ++i)
                    {
                        AppendData(i);
                    }
                    measDataNo = provider.NextNo - 1;
                }

                ExecuteOutput();
            }

            return true;
        }

        public bool IsDeviceBusy()
        {
            return OutputStatus == Script.DeviceOutputStatus.Outputing;
        }

        /// <summary>
        /// Returns the newest sample of the channel. It returns 0.0 for an unknown name or an empty
        /// history, and NaN when the newest sample was not recorded.
        /// </summary>
        public double GetMeasChInstValue(string chName)
        {
            double value = 0.0;
            if (MeasChDatas.ContainsKey(chName))
            {
                List<double> list = MeasChDatas[chName];
                if (list.Count > 0)
                {
                    value = list.Last();
                }
            }

            return value;
        }

        public double GetCtrlChInstValue(string chName)
        {
            double value = 0.0;
            if (CtrlChDatas.ContainsKey(chName))
            {
                List<double> list = CtrlChDatas[chName];
                if (list.Count > 0)
                {
                    value = list.Last();
                }
            }

            return value;
        }

        /// <summary>
        /// Returns true when no handler is attached.
        /// </summary>
        public bool Trigger(int triggerNo)
        {
            bool ret = true;

            if(TriggerEvent!= null)
            {
                ret = TriggerEvent(this, triggerNo);
            }

            return ret;
        }

        #region Private

        /// <summary>
        /// Tags with the same comment share one list entry and one history. List order follows tag
        /// order, and "[I]" and "[O]" tags go into both the combined control list and their own
        /// direction list.
        /// </summary>
        private void SetupChannels(Data.Core.IDataProvider provider)
        {
            MeasChList = new List<string>();
            CtrlChList = new List<string>();
            CtrlInChList = new List<string>();
            CtrlOutChList = new List<string>();

            MeasChDatas = new Dictionary<string, List<double>>();
            CtrlChDatas = new Dictionary<string, List<double>>();

            for (int i = 0; i < provider.TagNum; ++i)
            {
                string tagComment = provider.Tags[i].tagComment;
                if (IsCtrlInCh(tagComment))
                {
                    // control input channel
                    if (!CtrlChList.Contains(tagComment))
                    {
                        CtrlChList.Add(tagComment);
                    }
                    if (!CtrlInChList.Contains(tagComment))
                    {
                        CtrlInChList.Add(tagComment);
                    }
                    if (!CtrlChDatas.ContainsKey(tagComment))
                    {
                        CtrlChDatas.Add(tagComment, new List<double>());
                    }
                }
                else if (IsCtrlOutCh(tagComment))
                {
                    // control output channel
                    if (!CtrlChList.Contains(tagComment))
                    {
                        CtrlChList.Add(tagComment);
                    }
                    if (!CtrlOutChList.Contains(tagComment))
                    {
                        CtrlOutChList.Add(tagComment);
                    }
                    if (!CtrlChDatas.ContainsKey(tagComment))
                    {
                        CtrlChDatas.Add(tagComment, new List<double>());
                    }
                }
                else
                {
                    // meas ch
                    if (!MeasChList.Contains(tagComment))
                    {
                        MeasChList.Add(tagComment);
                    }
                    if (!MeasChDatas.ContainsKey(tagComment))
                    {
                        MeasChDatas.Add(tagComment, new List<double>());
                    }
                }
            }
        }

        /// <summary>
        /// Adds one value per tag for this sample number, with NaN when the provider has no record.
        /// This keeps every history's index aligned with the sample sequence, although a comment
        /// shared by several tags gets several values per sample.
        /// </summary>
        private void AppendData(long dataNo)
        {
            for (int i = 0; i < provider.TagNum; ++i)
            {
                string tagComment = provider.Tags[i].tagComment;

                double da;
                byte upperLimitNum;
                Data.Core.DataStatus status = Data.Core.DataStatus.gdfNoRecord;
                provider.GetData(i, dataNo, out da, out status, out upperLimitNum);
                if (MeasChDatas.ContainsKey(tagComment))
                {
                    // meas data channel.
                    if (status == Data.Core.DataStatus.gdfRecord)
                    {
                        MeasChDatas[tagComment].Add(da);
                    }
                    else
                    {
                        MeasChDatas[tagComment].Add(double.NaN);
                    }
                }
                else if (CtrlChDatas.ContainsKey(tagComment))
                {
                    // control data channel.
                    if (status == Data.Core.DataStatus.gdfRecord)
                    {
                        CtrlChDatas[tagComment].Add(da);
                    }
                    else
                    {
                        CtrlChDatas[tagComment].Add(double.NaN);
                    }
                }
            }
        }

        /// <summary>
        /// Matches either the exact comment or the name plus "[O]". The loop condition stops at the
        /// first match, and -1 means no tag matched.
        /// </summary>
        private int GetTagIndex(string tagName)
        {
            int tagIndex = -1;
            string tagName2 = tagName + "[O]";
            for (int i = 0; tagIndex < 0 && i < provider.TagNum; i++)
            {
                if(tagName == provider.Tags[i].tagComment || tagName2 == provider.Tags[i].tagComment)
                {
                    tagIndex = i;
                }
            }

            return tagIndex;
        }

        private bool IsOutputCh(int tagIndex)
        {
            bool ret = true;

            return ret;
        }

        /// <summary>
        /// When the device is not busy, the head command has not been sent yet, so the baselines
        /// are recorded and it is written. When busy, the head is waiting for feedback. Once the
        /// finish checker passes it is dequeued, and then the result checker decides whether to
        /// send the next command or fail.
        /// </summary>
        private void ExecuteOutput()
        {
            if(commands.Count > 0)
            {
                OutputCommand command = commands.First();
                if (!IsDeviceBusy())
                {
                    oldFinishCtrlChValue = GetCtrlChInstValue(command.finishChName);
                    oldResultCtrlChValue = GetCtrlChInstValue(command.resultChName);
                    OutputCommand();
                }
                else
                {
                    // 命令已发送，查询返回是否成功。
                    double newFinishChValue = GetCtrlChInstValue(command.finishChName);
                    double newResultChValue = GetCtrlChInstValue(command.resultChName);

                    if(command.finishChecker(oldFinishCtrlChValue, newFinishChValue))
                    {
                        commands.Dequeue(); // 发送命令完成，从队列中去掉。
                        // Logs the high byte of each finish-channel value.
                        System.Console.WriteLine("发送命令完成，判断完成通道的旧值：{0}，新值：{1}。", (ushort)(oldFinishCtrlChValue) >> 8, (ushort)(newFinishChValue)>>8);

                        // 发送的是命令，还要根据命令的返回结果判断命令是否设置成功。
                        if (command.resultChecker(oldResultCtrlChValue, newResultChValue))
                        {
                            if(commands.Count > 0)
                            {
                                // 命令成功，发送下一条命令。
                                oldFinishCtrlChValue = newFinishChValue;
                                oldResultCtrlChValue = newResultChValue;
                                OutputCommand();
                            }
                            else
                            {
                                OutputStatus = Script.DeviceOutputStatus.Done; // 全部发送完成。
                                System.Console.WriteLine("队列中的命令全部发送完成。");
                            }
                        }
                        else
                        {
                            System.Console.WriteLine("发送命令完成，但输出失败，判断结果通道的旧值：{0}，新值：{1}。", GetCmdStatus((int)oldResultCtrlChValue), GetCmdStatus((int)newResultChValue));
                            // 命令失败，停止命令的发送。
                            OnOutputCommandError();
                        }
                    }
                    else
                    {
                        // 比较发送命令前后的完成通道的值，如果30秒（假设超时的时间）值没有发生变化则超时失败。
                        if((DateTime.Now - dtSendTime).TotalSeconds > sendTimeout)
                        {
                            System.Console.WriteLine("由于在超时时间内没有返回状态，发送命令失败。");

                            // 超时，停止命令的发送。
                            OnOutputCommandError();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The head command stays in the queue until its finish checker passes. A write that fails
        /// is not retried and clears the whole queue.
        /// </summary>
        private void OutputCommand()
        {
            if(commands.Count > 0)
            {
                OutputCommand command = commands.First();
                if (OutputCh(command.chName, command.value))
                {
                    // only try once
                    OutputStatus = Script.DeviceOutputStatus.Outputing;
                    dtSendTime = DateTime.Now;
                }
                else
                {
                    OnOutputCommandError();
                }
            }
        }

        /// <summary>
        /// Clearing the queue and leaving Outputing means later OutputChAsync calls are accepted
        /// again.
        /// </summary>
        private void OnOutputCommandError()
        {
            commands.Clear(); // 如果命令发送失败，去掉队列里面的所有命令。
            OutputStatus = Script.DeviceOutputStatus.Failed; // 命令发送失败后，将设备置为结束状态。
        }

        /// <summary>
        /// Turns a result-channel code into a text label for the failure log, with codes outside 0
        /// to 3 given the unknown-status label.
        /// </summary>
        private string GetCmdStatus(int status)
        {
            string str = "初始";
            if(status == 0)
            {
                str = "初始";
            }
            else if(status == 1)
            {
                str = "设置成功";
            }
            else if(status == 2)
            {
                str = "设置失败";
            }
            else if(status == 3)
            {
                str = "参数无效";
            }
            else
            {
                str = "未知状态";
            }

            return str;
        }

        #endregion
    }
}
