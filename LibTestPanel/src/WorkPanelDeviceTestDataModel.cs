/*
 * Drives a device test from a work panel by building a TestSetting from the DeviceSetting held as
 * the node. It asks the test service to start and stop the run, and leaves the data file,
 * statistics, export and report hooks empty. OpenTest must come first: it fills Setting and the
 * display setting, resets the read counters and start time, and starts the update timer that
 * CloseTest stops. StartTest stores the ID returned by the service in Setting. StopTest sends
 * whatever ID Setting holds, which is 0 until a start succeeds.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.Windows;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 设备试验数据模型
    /// </summary>
    class WorkPanelDeviceTestDataModel : WorkPanelTestRunnerDataModel
    {
        /// 设备试验设置
        public DeviceSetting DevSetting { get { return Node as DeviceSetting; } }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="serverDataModel">サーバデータ</param>
        /// <param name="node">設備設定</param>
        /// <param name="subNodes">設備チャンネルリスト</param>
        /// <param name="mode">編集モード</param>
        public WorkPanelDeviceTestDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
        }

        /// <summary>
        /// 試験を開く
        /// </summary>
        /// <returns>Error code</returns>
        public override ErrorCode OpenTest()
        {
            // 設定構築
            Setting = ConstructTestSetting();

            // 表示設定構築
            ConstructDisplaySetting();

            // 変数初期化
            provider = null;
            // Resetting to -1 and DateTime.MaxValue keeps values from an earlier run from being
            // reused; StartTest replaces testStartTime with the actual start time.
            readDataNo = -1;
            readMarkNo = -1;
            testStartTime = DateTime.MaxValue;

            // 定期的にデータ更新を行うタイマーを開始
            updateDataTimer.Start();

            return ErrorCode.NO_ERROR;
        }

        /// <summary>
        /// 試験を閉じる
        /// </summary>
        /// <returns>Error code</returns>
        public override ErrorCode CloseTest()
        {
            // Only the timer is stopped here; stopping the running test on the server is done by
            // StopTest.
            updateDataTimer.Stop();

            return ErrorCode.NO_ERROR;
        }

        /// <summary>
        /// 試験を開始する
        /// </summary>
        /// <returns>Error code</returns>
        public override ErrorCode StartTest()
        {
            // 初期化
            this.Initialize();

            // 試験開始
            long testID = -1;
            // TestServiceExecutor runs the lambda with a service client and reports the outcome as
            // its returned error code. testID stays -1 unless the service call fills the out
            // parameter.
            ErrorCode err = TestServiceExecutor.Execute(client =>
            {
                client.StartTestDevice(Setting, out testID);
            });

            // IDを設定
            if (err == ErrorCode.NO_ERROR)
            {
                // The ID, the start time and the busy indicator are set only on success. On
                // failure Setting keeps ID 0 and the error code is returned as it came.
                Setting.ID = testID;

                // 試験開始時刻記録
                testStartTime = DateTime.Now;

                ((Application.Current.MainWindow as IBusyIndicator)).ShowProgressIndicator(Resource.IDS_LinkToDevice);
            }

            return err;
        }

        /// <summary>
        /// 試験を停止する
        /// </summary>
        /// <returns>Error code</returns>
        public override ErrorCode StopTest()
        {
            // 試験停止
            return TestServiceExecutor.Execute(client =>
            {
                // 時間が足りないことを防止するため、1分とする
                TimeSpan span = client.InnerChannel.OperationTimeout;
                // The previous OperationTimeout was saved above and is restored after the call, so
                // only this stop request runs with the one-minute limit.
                client.InnerChannel.OperationTimeout = new TimeSpan(0, 1, 0);
                // Setting is null before OpenTest has run; in that case no stop request is sent.
                if (Setting != null)
                {
                    client.StopTestDevice(Setting.ID);
                }
                client.InnerChannel.OperationTimeout = span;
            });
        }

        /// <summary>
        /// データファイル相対パスを作成する
        /// </summary>
        /// <returns>データファイルパス</returns>
        public override string MakeDataFileRelativePath()
        {
            // Device tests build no data file path here, so an empty string is returned.
            return "";
        }

        /// <summary>
        /// 統計する
        /// </summary>
        public override void ExecStatistic()
        {
        }

        /// <summary>
        /// ODファイルをエクスポートする
        /// </summary>
        /// <param name="path">エクスポート先ファイルパス</param>
        public override void ExportBinary(string path)
        {
        }

        /// <summary>
        /// 試験結果のレポートを生成する
        /// </summary>
        /// <param name="sysData">システムデータ</param>
        /// <param name="obj">レポートオブジェクト</param>
        public override void GenerateReport(SystemData sysData, JToken obj)
        {
        }

        /// <summary>
        /// 試験設定を構築する
        /// </summary>
        /// <returns>試験設定</returns>
        private TestSetting ConstructTestSetting()
        {
            // 設定構築
            TestSetting result = new TestSetting()
            {
                ID = 0,
                Type = 17,
                ParentID = 0,
                ParentType = 4,
                DisplayName = "",
                Name = DevSetting.Name,
                CreateTime = DateTime.Now,
                UpdateTime = DateTime.Now,
                OwnerID = 1,
                Category = "category01",
                ProductName = "productName01",
                ProductType = "productType01",
                ProductCategory = "productCategory01",
                SampleNo = "sampleNo01",
                ProductNo = "productNo01",
                FileNo = "fileNo01",
                ProjectNo = "projectNo01",
                StartTime = DateTime.MinValue,
                EndTime = DateTime.MinValue,
                Comment = "comment01",
                Interval = 1.0,
                Status = TestRunStatus.Created,
                Groups = new ObservableCollection<TestGroupSetting>(),
            };

            // 試験グループ設定
            int groupNum = 0;
            // Channels are split in their original order into groups of at most 50. For example,
            // 120 channels give Group1 and Group2 with 50 each and Group3 with 20; zero channels
            // give no groups.
            int chCnt = 0;
            TestGroupSetting groupSetting = null;
            for (int i = 0; i < DevSetting.Channels.Count; i++)
            {
                // グループがない場合
                if (groupSetting == null)
                {
                    // グループ設定構築
                    groupSetting = new TestGroupSetting()
                    {
                        Name = string.Format("Group{0}", groupNum + 1),
                        Channels = new ObservableCollection<TestChannelSetting>(),
                    };
                    // The group is added to result as soon as it is created and then filled
                    // through the same reference.
                    result.Groups.Add(groupSetting);
                }

                // チャンネル情報
                DeviceChannelSetting devChannel = DevSetting.Channels[i];

                // 試験チャンネル設定
                TestChannelSetting testChannel = new TestChannelSetting()
                {
                    DevID = DevSetting.ID,
                    DevChID = devChannel.ID,
                    BenchID = -1,
                    TerminalID = -1,
                    Name = devChannel.Channel.tagComment,
                    Terminal = null,
                    Channel = devChannel,
                };
                // Each test channel keeps the device ID and device channel ID, has BenchID and
                // TerminalID of -1 and no terminal, and takes its name from the channel's
                // tagComment.
                groupSetting.Channels.Add(testChannel);

                // グループ内50チャンネル過ぎるか？
                chCnt++;
                // Setting groupSetting to null makes the next channel open a new group. When the
                // channel count is an exact multiple of 50, no empty trailing group is created.
                if (chCnt >= 50)
                {
                    chCnt = 0;
                    groupNum++;
                    groupSetting = null;
                }
            }
            return result;
        }
    }
}
