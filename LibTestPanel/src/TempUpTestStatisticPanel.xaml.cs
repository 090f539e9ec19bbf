/*
 * Shows temperature-rise statistics in a grouped grid. The constructor stores the provider, the
 * test setting and the server model, then Setup computes statistics for the optional cursor range,
 * wraps each channel for display and builds a summary string with each group's minimum and
 * maximum. MakeSystemData turns the server model's bench, device and user lists into name/value
 * lookups, which the wrapped channels use to resolve names. The panel binds to itself and exposes
 * the grouped view, the summary and the base temperature text.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelviRix.Data.Core;
using MelviRix.Test.Logic;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// TempUpTestStatisticPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class TempUpTestStatisticPanel : UserControl
    {
        private IDataProvider Provider;
        private TempUpTestSetting TestSetting;

        public ICollectionView StatisticView { private get; set; }
        public string MaxMinInfoStr { get; set; } = "";
        public string BaseTemperatureStr { get; private set; }

        private IServerDataModel serverDataModel;
        private List<TempUpTestStatisticValue> channels;

        /// <summary>
        /// 統計パネルの初期化を行う
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="testSetting"></param>
        /// <param name="model"></param>
        /// <param name="cursorA"></param>
        /// <param name="cursorB"></param>
        public TempUpTestStatisticPanel(IDataProvider provider, TempUpTestSetting testSetting, IServerDataModel model, long cursorA = -1L, long cursorB = -1L)
        {
            InitializeComponent();
            Provider = provider;
            TestSetting = testSetting;
            serverDataModel = model;
            // All three fields must be assigned before Setup, which reads them; the cursors are
            // passed on unchanged.
            Setup(cursorA, cursorB);

            if (testSetting.UseBaseTemperature)
            {
                // The base temperature is shown with one decimal, e.g. 25 gives "25.0", and as "-"
                // when it is not used.
                BaseTemperatureStr = testSetting.BaseTemperature.ToString("F1");
            }
            else
            {
                BaseTemperatureStr = "-";
            }
            // The min/max summary row is 22 high only in "ToiletCover" mode and 0 high otherwise.
            // In "UL" mode the dgcUpper column is hidden.
            rdMinMax.Height = new GridLength(model.ProductMode == "ToiletCover" ? 22 : 0);
            if (serverDataModel.ProductMode == "UL")
            {
                dgcUpper.Visibility = Visibility.Collapsed;
            }
        }

        private void Setup(long cursorA = -1L, long cursorB = -1L)
        {
            var dsta = new TempUpDataStatistics(TestSetting, Provider, cursorA, cursorB);
            var res = dsta.GenerateStatisticResult();

            channels = new List<TempUpTestStatisticValue>();
            var sysData = MakeSystemData(serverDataModel);
            MaxMinInfoStr = "";
            for (int grp = 0; grp < res.statisticGroups.Length; grp++)
            {
                // 最大最小グループ温度
                double maxTemp = double.MinValue;
                double minTemp = double.MaxValue;
                int maxTempDeci = 0;
                int minTempDeci = 0;

                for (int ch = 0; ch < res.statisticGroups[grp].statisticChannels.Length; ch++)
                {
                    var sch = res.statisticGroups[grp].statisticChannels[ch];

                    channels.Add(new TempUpTestStatisticValue(sch, sysData));

                    // 最大最小グループ温度検索
                    if (!double.IsNaN(sch.maxTemper))
                    {
                        if (sch.maxTemper > maxTemp)
                        {
                            maxTemp = sch.maxTemper;
                            maxTempDeci = sch.deciPos;
                        }
                    }
                    if (!double.IsNaN(sch.minTemper))
                    {
                        if (sch.minTemper < minTemp)
                        {
                            minTemp = sch.minTemper;
                            minTempDeci = sch.deciPos;
                        }
                    }

                } // ch
                
                // グループ名表示用文字列作成
                if (res.statisticGroups[grp].statisticChannels.Length > 0)
                {
                    // A group appears in the summary only if it has channels and both extremes
                    // were found, e.g. "Group1 20.5～80.3, ". A group whose values are all NaN is
                    // left out.
                    if (maxTemp != double.MinValue && minTemp != double.MaxValue)
                    {
                        MaxMinInfoStr += string.Format("{0} {1}～{2}, ", res.statisticGroups[grp].groupName, minTemp.ToString(string.Format("F{0}", minTempDeci)), maxTemp.ToString(string.Format("F{0}", maxTempDeci)));
                    }
                }
            } // grp

            // 後方二文字分 (", ") 除去
            if (MaxMinInfoStr.Length > 0)
            {
                // Drops the trailing ", " after the last group entry.
                MaxMinInfoStr = MaxMinInfoStr.Substring(0, MaxMinInfoStr.Length - 2);
            }

            StatisticView = new ListCollectionView(channels);
            // Rows are grouped by the GroupName property of each wrapped channel.
            StatisticView.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
            this.DataContext = this;
        }

        private SystemData MakeSystemData(IServerDataModel model, string parentName = "")
        {
            SystemData sysData = new SystemData()
            {
                parentName = parentName,
                intervalList = ComboBoxDataItem.MakeIntervals(),
                benchList = new List<NameValueItem>(),
                deviceList = new List<NameValueItem>(),
                userList = new List<NameValueItem>(),
            };
            // IDs are cast to int to build the name/value items.
            foreach (var bench in model.BencheList)
            {
                sysData.benchList.Add(new NameValueItem(bench.Name, (int)bench.ID));
            }
            foreach (var dev in model.DeviceList)
            {
                sysData.deviceList.Add(new NameValueItem(dev.Name, (int)dev.ID));
            }
            foreach (var user in model.UserList)
            {
                sysData.userList.Add(new NameValueItem(user.Name, (int)user.ID));
            }

            return sysData;
        }
    }
}
