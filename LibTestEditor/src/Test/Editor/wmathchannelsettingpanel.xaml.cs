/*
 * A WPF panel that edits per-channel math tag settings in a DataGrid bound to ChannelViewItems,
 * with the control as its own DataContext. Setup fills the rows from a MathSetting's tags and
 * stores a JSON snapshot of that setting, so Setup must run before IsModified, which compares a
 * fresh serialization against the snapshot. Toolbar handlers take the first selected row as the
 * source: they either copy one column to the other selected rows or number their tag names and
 * comments upward. The grid's Delete command is caught so that rows are reset to defaults and stay
 * in the grid. The JSON helpers log failures and report them through a bool result.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Math;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace MelviRix.Test.Editor
{
    /// <summary>
    /// WMathChannelSettingPanel.xaml 的互動邏輯
    /// </summary>
    public partial class WMathChannelSettingPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Rows shown in the grid, one per tag of the current setting. Setup and Initialize clear
        /// it before use, and EnablePanel and the toolbar handlers act on the items in place.
        /// </summary>
        public ObservableCollection<MathTagInfoSettingViewItem> ChannelViewItems { get; set; }

        private List<TagInfo> measTags;
        private MathCalculation calculator;
        /// <summary>
        /// The live setting passed to Setup. IsModified serializes this object again on every call.
        /// </summary>
        private MelviRix.Math.MathSetting mathSetting;
        /// <summary>
        /// An independent copy of the setting as it was at Setup, made by deserializing the
        /// snapshot string, so later changes to mathSetting do not reach it.
        /// </summary>
        private MelviRix.Math.MathSetting originMathSetting;
        /// <summary>
        /// JSON text of the setting taken at Setup. IsModified compares against it. It stays empty
        /// until Setup runs.
        /// </summary>
        private string originMathSettingStr = "";
        /// <summary>
        /// Decimal place choices for the grid, from 0 to 6. Each display name is the digit count as
        /// text.
        /// </summary>
        public static List<NameValuePair<int>> DeciPosItems = new List<NameValuePair<int>>()
        {
            new NameValuePair<int>("0",0),
            new NameValuePair<int>("1",1),
            new NameValuePair<int>("2",2),
            new NameValuePair<int>("3",3),
            new NameValuePair<int>("4",4),
            new NameValuePair<int>("5",5),
            new NameValuePair<int>("6",6),
        };
        /// <summary>
        /// Alarm type choices. The values are the comparator enum cast to short, matching the short
        /// AlarmType01 and AlarmType02 fields on the rows.
        /// </summary>
        public static List<NameValuePair<short>> AlarmTypeItems = new List<NameValuePair<short>>()
        {
            new NameValuePair<short>("None",(short)modbusAlarmDefComparator.Alarm_Off),
            new NameValuePair<short>("H",(short)modbusAlarmDefComparator.Alarm_H),
            new NameValuePair<short>("L",(short)modbusAlarmDefComparator.Alarm_L),
        };
        /// <summary>
        /// Filled from the resource string here and assigned again in every constructor call.
        /// </summary>
        public static string VaildNumType=Resource.IDS_DeciPos;
        
        public WMathChannelSettingPanel()
        {
            InitializeComponent();
            // The collection is created before the DataContext is set, so bindings resolve against
            // a non-null collection.
            this.ChannelViewItems = new ObservableCollection<MathTagInfoSettingViewItem>();
            VaildNumType = Resource.IDS_DeciPos;
            this.DataContext = this; 
        }
        public Action OKClickEvent;
        public System.Windows.Window Dialog;
        public delegate void GetCursorEventHandler(out long cursorA, out long cursorB);

        /// <summary>
        /// Only empties the rows. The stored setting and its snapshot are left as they are, so
        /// IsModified still compares against the last Setup.
        /// </summary>
        public void Initialize()
        {
            ChannelViewItems.Clear();
        }
        /// <summary>
        /// Enabling or disabling controls both the grid's read-only state and each row's IsEnabled.
        /// The copy and increase handlers also check IsReadOnly, so disabling the panel blocks them
        /// too.
        /// </summary>
        public void EnablePanel(bool enable)
        {
            this.dgTestGroup.IsReadOnly = !enable;
            foreach(var item in ChannelViewItems)
            {
                item.IsEnabled = enable;
                // Changed is called with the property name after the assignment, the same pattern
                // this file uses after every row edit.
                item.Changed("IsEnabled");
            }
        }

        /// <summary>
        /// Rows are built from mathSetting.Tags before the snapshot is taken. The snapshot is then
        /// serialized and deserialized at once, giving both a string to compare and a separate
        /// object copy. The bool results of the two helpers are not checked.
        /// </summary>
        public void Setup(MathCalculation calculator,List<TagInfo> measTags,MelviRix.Math.MathSetting mathSetting)
        {
            this.calculator = calculator;
            this.measTags = measTags;
            this.ChannelViewItems.Clear();

            foreach (var tag in mathSetting.Tags)
            {
                this.ChannelViewItems.Add(new MathTagInfoSettingViewItem(tag, true));
            }
            this.mathSetting = mathSetting;
            ObjectToJsonString(mathSetting, out this.originMathSettingStr);
            JsonStringToObject(originMathSettingStr, out this.originMathSetting);
        }

        /// <summary>
        /// Any difference in the serialized text counts as a change. A value edited and then set
        /// back to its old value gives the same string, so it reports false.
        /// </summary>
        public bool IsModified()
        {
            string mathSettingStr;
            ObjectToJsonString(this.mathSetting, out mathSettingStr);

            return this.originMathSettingStr != mathSettingStr;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
           
        }
        /// <summary>
        /// Runs before the grid executes a command. For Delete, it resets each selected row to
        /// default values and does not remove it. Marking the event handled stops the grid from
        /// deleting the rows. Other commands pass through untouched.
        /// </summary>
        private void dgTestGroup_PreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DataGrid dg = (DataGrid)sender;
            if (e.Command == DataGrid.DeleteCommand)
            {
                for (int index = 0; index < dg.SelectedItems.Count; index++)
                {
                    MathTagInfoSettingViewItem item = (MathTagInfoSettingViewItem)dg.SelectedItems[index];
                    // Names are derived from the tag's zero-based index. Index 4, for example,
                    // gives TagNo "A5" and TagComment "CHA005", padded to three digits by D3.
                    item.TagNo = string.Format("A{0}", (item.TagInfo.index + 1));
                    item.TagComment = string.Format("CHA{0:D3}", (item.TagInfo.index + 1));
                    item.MathExpression = "";
                    item.Unit = "";
                    item.Min =-100;
                    item.Max = 100;
                    item.TLogTime = 3600;
                    item.AlarmType01 = (short)modbusAlarmDefComparator.Alarm_Off;
                    item.AlarmType02 = (short)modbusAlarmDefComparator.Alarm_Off;
                    item.AlarmValue01 = 0;
                    item.AlarmValue02 = 0;
                    item.DecimalPoint = 3;
                    item.Changed("DecimalPoint");
                    item.Changed("Unit");
                    item.Changed("MathExpression");
                    item.Changed("TLogTime");
                    item.Changed("AlarmType01");
                    item.Changed("AlarmType02");
                }
                // Set only inside the Delete branch, so every other command keeps its normal
                // can-execute handling.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Copies the column named by the button's CommandParameter from the item at position 0 of
        /// SelectedItems to every other selected item. With no selection nothing happens. With one
        /// selected row the loops do not run.
        /// </summary>
        private void toolCopyClicked(object sender, RoutedEventArgs e)
        {
            if (dgTestGroup.IsReadOnly == false)
            {
                // Commits any row still being edited first, so the source row's value typed in the
                // grid is included in the copy.
                dgTestGroup.CommitEdit(DataGridEditingUnit.Row, true);
                Button btn = sender as Button;

                if (dgTestGroup.SelectedItems.Count > 0)
                {
                    MathTagInfoSettingViewItem first = (MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[0];

                    //------------ Unit ------------
                    if (btn.CommandParameter.ToString() == "Unit")
                    {
                        for (int index = 1; index < dgTestGroup.SelectedItems.Count; index++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Unit = first.Unit;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Changed("Unit");
                        }
                    }
                    //------------ DeciPos ------------
                    else if (btn.CommandParameter.ToString() == "DeciPos")
                    {
                        for (int index = 1; index < dgTestGroup.SelectedItems.Count; index++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).DecimalPoint = first.DecimalPoint;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Changed("DecimalPoint");
                        }
                    }
                    //------------ Max ------------
                    else if (btn.CommandParameter.ToString() == "Max")
                    {
                        // The notification uses the display-property name MaxDisp, not Max. Min
                        // and the two alarm values below follow the same pattern with their Disp
                        // names.
                        for (int index = 1; index < dgTestGroup.SelectedItems.Count; index++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Max = first.Max;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Changed("MaxDisp");
                        }
                    }
                    //------------ Min ------------
                    else if (btn.CommandParameter.ToString() == "Min")
                    {
                        for (int index = 1; index < dgTestGroup.SelectedItems.Count; index++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Min = first.Min;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Changed("MinDisp");
                        }
                    }

                    //------------ Math ------------
                    else if (btn.CommandParameter.ToString() == "Math")
                    {
                        for (int index = 1; index < dgTestGroup.SelectedItems.Count; index++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).MathExpression = first.MathExpression;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Changed("MathExpression");
                        }
                    }
                    //------------ AlarmType01 ------------
                    else if (btn.CommandParameter.ToString() == "AlarmType01")
                    {
                        for (int index = 1; index < dgTestGroup.SelectedItems.Count; index++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).AlarmType01 = first.AlarmType01;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Changed("AlarmType01");
                        }
                    }
                    //------------ AlarmValue01 ------------
                    else if (btn.CommandParameter.ToString() == "AlarmValue01")
                    {
                        for (int index = 1; index < dgTestGroup.SelectedItems.Count; index++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).AlarmValue01 = first.AlarmValue01;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Changed("AlarmValueDisp01");
                        }
                    }
                    //------------ AlarmType02 ------------
                    else if (btn.CommandParameter.ToString() == "AlarmType02")
                    {
                        for (int index = 1; index < dgTestGroup.SelectedItems.Count; index++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).AlarmType02 = first.AlarmType02;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Changed("AlarmType02");
                        }
                    }
                    //------------ AlarmValue02 ------------
                    else if (btn.CommandParameter.ToString() == "AlarmValue02")
                    {
                        for (int index = 1; index < dgTestGroup.SelectedItems.Count; index++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).AlarmValue02 = first.AlarmValue02;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Changed("AlarmValueDisp02");
                        }
                    }

                    //------------ T-Log Time ------------
                    else if (btn.CommandParameter.ToString() == "TLogTime")
                    {
                        for (int index = 1; index < dgTestGroup.SelectedItems.Count; index++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).TLogTime = first.TLogTime;
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Changed("TLogTime");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Numbers the TagNo or TagComment of each further selected row upward from the first row's
        /// trailing number. If the first TagNo is "A5", the next rows get "A6", "A7" and so on.
        /// Because padding sets only a minimum width, "A9" is followed by "A10". Results are capped
        /// at 16 characters for TagNo and 32 for TagComment.
        /// </summary>
        private void toolIncreaseClicked(object sender, RoutedEventArgs e)
        {
            if (dgTestGroup.IsReadOnly == false)
            {
                dgTestGroup.CommitEdit(DataGridEditingUnit.Row, true);
                Button btn = sender as Button;

                if (dgTestGroup.SelectedItems.Count > 0)
                {
                    MathTagInfoSettingViewItem first = (MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[0];
                    //------------ MeasTagNo ------------
                    if (btn.CommandParameter.ToString() == "TagNo")
                    {
                        string baseName;
                        int digitNum;
                        int value;
                        // If the name has no trailing digits, digitNum and value are 0 and the
                        // whole name is the base. "Tag" then gives "Tag1", "Tag2" for the
                        // following rows.
                        ParseStringEndDigit(first.TagNo, out baseName, out digitNum, out value);
                        int addValue = 1;
                        for (int index = 1; index < dgTestGroup.SelectedItems.Count; index++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).TagNo = MakeNameByPattern(baseName,
                                                                                               digitNum, value + addValue++, 16);
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Changed("TagNo");
                        }
                    }
                    //------------ MeasTagComment ------------

                    else if (btn.CommandParameter.ToString() == "TagComment")
                    {
                        string baseName;
                        int digitNum;
                        int value;
                        ParseStringEndDigit(first.TagComment, out baseName, out digitNum, out value);
                        int addValue = 1;
                        for (int index = 1; index < dgTestGroup.SelectedItems.Count; index++)
                        {
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).TagComment = MakeNameByPattern(baseName,
                                                                                             digitNum, value + addValue++, 32);
                            ((MathTagInfoSettingViewItem)dgTestGroup.SelectedItems[index]).Changed("TagComment");
                        }
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        /// <summary>
        /// Grows a suffix from the end one character at a time while int.TryParse accepts it, and
        /// stops at the first failure. For "CHA012", the suffixes "2", "12" and "012" parse but
        /// "A012" does not, giving base "CHA", digitNum 3 and value 12. TryParse's default style
        /// also accepts a leading sign or whitespace, so "A-5" splits into "A", 2 and -5. A suffix
        /// too large for int stops the scan at the last suffix that fit. An empty string returns
        /// itself with 0 and 0.
        /// </summary>
        public static void ParseStringEndDigit(string str, out string baseStr, out int digitNum, out int value)
        {
            baseStr = str;
            digitNum = 0;
            value = 0;
            for (int i = 0; i < str.Length; i++)
            {
                string testStr = str.Substring(str.Length - i - 1);
                int testValue;

                if (int.TryParse(testStr, out testValue) == false)
                {
                    break;
                }
                else
                {
                    digitNum = testStr.Length;
                    baseStr = str.Substring(0, str.Length - digitNum);
                    value = testValue;
                }
            }
        }
        /// <summary>
        /// The D format pads the number with zeros to at least digitNum digits. Base "CHA",
        /// digitNum 3 and number 13 give "CHA013". The combined string is then cut to length, so an
        /// overlong result loses characters from its end, number digits included.
        /// </summary>
        public string MakeNameByPattern(string baseName, int digitNum, int no,int length)
        {
            string format = string.Format("D{0}", digitNum);
            string numStr = no.ToString(format);

            return CutString(baseName+ numStr, length);
        }
        /// <summary>
        /// Keeps the first length characters. Shorter strings are returned unchanged.
        /// </summary>
        protected static string CutString(string str,int length)
        {
            string cutStr;

            if (str.Length > length)
            {
                cutStr = str.Substring(0, length);
            }
            else
            {
                cutStr = str;
            }
            return cutStr;
        }
        /// <summary>
        /// List.IndexOf returns -1 for an item that is not in the collection.
        /// </summary>
        private int GetChannelIndex(MathTagInfoSettingViewItem item)
        {
            return this.ChannelViewItems.IndexOf(item);
        }

        /// <summary>
        /// Serializes with DataContractJsonSerializer and decodes the bytes as UTF-8. On any
        /// exception the error is logged, jsonStr stays empty and the result is false.
        /// </summary>
        public static bool ObjectToJsonString<T>(T data, out string jsonStr)
        {
            bool result = false;

            jsonStr = "";
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));

                using (MemoryStream ms = new MemoryStream())
                {
                    serializer.WriteObject(ms, data);
                    jsonStr = Encoding.UTF8.GetString(ms.ToArray());
                    result = true;
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in ObjectToJsonString(). Detail:{0}", e.Message));
            }
            return result;
        }

        /// <summary>
        /// data is a new T before parsing starts, so on failure the caller gets a
        /// default-constructed object and false rather than null, and the error is logged.
        /// </summary>
        public static bool JsonStringToObject<T>(string jsonStr, out T data)where T : new()
        {
            bool result = false;

            data = new T();
            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
                {
                    var objSer = new DataContractJsonSerializer(typeof(T));

                    data = (T)objSer.ReadObject(ms);
                    result = true;
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in JsonStringToObject(). Detail:{0}", e.Message));
            }
            return result;
        }
    }

    /// <summary>
    /// Pairs display text with a value for the choice lists DeciPosItems and AlarmTypeItems above.
    /// </summary>
    public struct NameValuePair<T>
    {
        public string Name { get; set; }
        public T Value { get; set; }

        public NameValuePair(string name, T v)
        {
            this.Name = name;
            this.Value = v;
        }
    }
}
