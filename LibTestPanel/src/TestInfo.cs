/*
 * Wraps one TestNode as a bindable row and turns its raw fields into display strings and a status
 * icon. The constructor copies Comment and Tester once. TypeName, NodeImage, IntervalString and
 * the two time strings are recomputed from the current node on every read. UpdateTestStatus raises
 * PropertyChanged only for the two time strings and the icon, so a bound view rereads those three
 * after the node's status or times change; other properties are never announced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    public class TestInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so it is built once for the type and shared by every instance; IntervalString
        /// scans it from the first entry onward.
        /// </summary>
        private static List<NameValueItem> intervalList = ComboBoxDataItem.MakeFastIntervals();
        private IServerDataModel serverDataModel = null;

        public TestNode Node { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        public string TypeName
        {
            get
            {
                // The second part of the split InnerName is shown only when the system language is
                // English and the split gives at least two parts; in every other case the label is
                // "Test".
                string[] types = TestSetting.SplitSettingParam(this.Node.InnerName);
                string typeName = "Test";
                if (SystemSetting.Setting.GetSystemLanguage() == SystemLanguage.English && types != null && types.Length > 1)
                {
                    typeName = types[1];
                }
                return typeName;
            }
        }

        public string Visitable { get; set; }
        public string TesterName { get; private set; }
        public string Comment { get; set; }

        public ImageSource NodeImage
        {
            get
            {
                ImageSource source;
                // Status is masked with RunMask so other flag bits do not disturb the comparison.
                // The paused check must come before the plain Finished check, or a finished test
                // with TestPausing set would get the done icon. Every icon is read from the first
                // merged resource dictionary and cast to ImageBrush.
                if ((this.Node.Status & TestRunStatus.RunMask) == TestRunStatus.Running)
                {
                    source = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_run_16_100"]).ImageSource;
                }
                else if ((this.Node.Status & TestRunStatus.RunMask) == TestRunStatus.Finished && (this.Node.Status & TestRunStatus.TestPausing) == TestRunStatus.TestPausing)
                {
                    source = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_pause_16_100"]).ImageSource;
                }
                else if ((this.Node.Status & TestRunStatus.RunMask) == TestRunStatus.Finished)
                {
                    source = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_done_16_100"]).ImageSource;
                }
                else if ((this.Node.Status & TestRunStatus.RunMask) == TestRunStatus.Abnormal)
                {
                    source = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_abnormal_16_100"]).ImageSource;
                }
                else
                {
                    source = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_16_100"]).ImageSource;
                }
                return source;
            }
        }

        public string IntervalString
        {
            get
            {
                string intervalName = "";
                // A zero or negative interval gives an empty string. Otherwise the interval is
                // scaled by 1000 * 1000 and the first entry whose Value is at least that size is
                // chosen; for example, 5 becomes 5,000,000 and matches the first Value of
                // 5,000,000 or more. If no entry is large enough, iIdx stays 0 and the first
                // entry's name is returned.
                if (this.Node.Interval > 0)
                {
                    int iIdx = 0;
                    for (int i = 0; i < intervalList.Count; i++)
                    {
                        if (this.Node.Interval * 1000 * 1000 <= intervalList[i].Value)
                        {
                            iIdx = i;
                            break;
                        }
                    }

                    intervalName = intervalList[iIdx].Name;
                }
                return intervalName;
            }
        }

        public string StartTimeString
        {
            get
            {
                string strValue = "";
                // DateTime.MinValue marks a time that was never set, and such a time is shown as
                // an empty string rather than a formatted date.
                if (this.Node.StartTime != DateTime.MinValue)
                {
                    strValue = this.Node.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
                }
                return strValue;
            }
        }

        public string EndTimeString
        {
            get
            {
                string strValue = "";
                if (this.Node.EndTime != DateTime.MinValue)
                {
                    strValue = this.Node.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
                }
                return strValue;
            }
        }

        public TestInfo(TestNode node, IServerDataModel serverDataModel)
        {
            this.Node = node;
            this.Comment = node.Comment;
            this.Visitable = "";
            this.TesterName = node.Tester;
            this.serverDataModel = serverDataModel;
        }

        /// <summary>
        /// Call this after the node's StartTime, EndTime or Status changes, so that bound controls
        /// fetch those values again.
        /// </summary>
        public void UpdateTestStatus()
        {
            OnPropertyChanged("StartTimeString");
            OnPropertyChanged("EndTimeString");
            OnPropertyChanged("NodeImage");
        }

        protected void OnPropertyChanged(string name)
        {
            // With no subscribers the event is null, so the check skips raising it.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
