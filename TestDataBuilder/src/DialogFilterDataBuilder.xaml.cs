/*
 * A WPF dialog that prepares the shared TestDataBuilderDataModel singleton for generating test
 * data. Each mode button sets the model's mode flags, replaces Tags with a fresh list of
 * TagDataModel(100000) entries, calls SetInfo and closes the dialog with DialogResult true.
 * UpdateSetting reacts to selection changes: it enables or hides controls for the chosen
 * TestFlick.Block, forces some TestFlick values, and rebuilds the check list. Setup must run
 * before any selection change, because UpdateSetting dereferences TestFlick. One further handler
 * generates three flick sample lists, joins them, and writes them to disk through SaveCSV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CustomWindow;
using MelviRix.Osci;
using System.IO;

namespace TestDataBuilder
{
    /// <summary>
    /// DialogFilterDataBuilder.xaml の相互作用ロジック
    /// </summary>
    public partial class DialogFlickDataBuilder: EssentialWindow
    {
        /// <summary>
        /// Points at the process-wide instance, so anything set here is seen by other readers of
        /// TestDataBuilderDataModel.Instance, such as TestDataComm.
        /// </summary>
        public TestDataBuilderDataModel dataModel = TestDataBuilderDataModel.Instance;

        public DialogFlickDataBuilder()
        {
            InitializeComponent();
            // XAML bindings resolve against the shared model rather than against the window.
            base.DataContext = dataModel;
        }
        public void Setup()
        {
            // TestFlick is created only when absent, so settings from an earlier opening survive.
            // IsVirModel is cleared on every Setup; only Button_Click_2 sets it back to true.
            if (dataModel.TestFlick == null)
                dataModel.TestFlick = new FlickModel();
            dataModel.IsVirModel = false;
        }
        protected override Decorator GetWindowButtonsPlaceholder()
        {
            return WindowButtonsPlaceholder;
        }


        private void Header_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                this.DragMove();
        }

        /// <summary>
        /// Falls back to v both when parsing fails and when the parsed value is 0. For example,
        /// "abc" with v=5 gives 5, and "0" with v=5 also gives 5.
        /// </summary>
        private double ConvertToDouble(string text, double v = 0)
        {
            double result = 0;

            if (!double.TryParse(text, out result) || result == 0)
                result = v;

            return result;
        }


        /// <summary>
        /// Flick mode with six tags, DParamsModel 0 and non-consecutive data. SetInfo is called
        /// only after the flags and Tags are in place.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            dataModel.IsTestModel = true;
            dataModel.IsFlickModel = true;
            dataModel.DParamsModel= 0;
            dataModel.IsConsecutive = false;
            dataModel.Tags = new List<TagDataModel>();
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.SetInfo();
            DialogResult = true;
        }

        /// <summary>
        /// Same as the flick button, but with IsFlickModel false and DParamsModel 1.
        /// </summary>
        private void btnDParams1_Click(object sender, RoutedEventArgs e)
        {
            dataModel.IsTestModel = true;
            dataModel.IsFlickModel = false;
            dataModel.DParamsModel = 1;
            dataModel.IsConsecutive = false;
            dataModel.Tags = new List<TagDataModel>();
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.SetInfo();
            DialogResult = true;
        }
        /// <summary>
        /// Same as btnDParams1_Click except that DParamsModel is 2.
        /// </summary>
        private void btnDParams2_Click(object sender, RoutedEventArgs e)
        {
            dataModel.IsTestModel = true;
            dataModel.IsFlickModel = false;
            dataModel.DParamsModel = 2;
            dataModel.IsConsecutive = false;
            dataModel.Tags = new List<TagDataModel>();
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.SetInfo();
            DialogResult = true;
        }
        /// <summary>
        /// Consecutive mode uses only two tags, unlike the six used by the other mode buttons.
        /// </summary>
        private void Button_Click2(object sender, RoutedEventArgs e)
        {
            dataModel.IsTestModel = true;
            dataModel.IsFlickModel = false;
            dataModel.DParamsModel = 0;
            dataModel.IsConsecutive = true;
            dataModel.Tags = new List<TagDataModel>();
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.SetInfo();
            DialogResult = true;
        }

        /// <summary>
        /// Block5 forces FluctType and disables CmbM. Block4 keeps the user's selections with all
        /// four combos enabled. DeltaU fixes VMode, FMode and FluctType and shows CmbUP instead of
        /// txtDU. Any other block changes no controls, but it still rebuilds the check list.
        /// </summary>
        private void UpdateSetting(object sender, SelectionChangedEventArgs e)
        {
            if (dataModel.TestFlick.Block == BlockNum.Block5)
            {
                dataModel.TestFlick.FluctType = EnumPhaseType.方波;
                // Raises the change notification for FluctType explicitly after assigning it, so
                // bound controls pick up the forced value.
                dataModel.TestFlick.OnPropertyChanged("FluctType");
                lblType.Text = "CPM";
                CmbV.IsEnabled = true;
                CmbF.IsEnabled = true;
                CmbM.IsEnabled = false;
                CmbP.IsEnabled = true;
                // Sin88Hz is zeroed for Block5 and Block4. A later switch to DeltaU therefore
                // reaches the 0.5 default below.
                dataModel.TestFlick.Sin88Hz = 0;
                CmbUP.Visibility = Visibility.Hidden;
                txtDU.Visibility = Visibility.Visible;
            }
            else if (dataModel.TestFlick.Block == BlockNum.Block4)
            {
                CmbV.IsEnabled = true;
                CmbF.IsEnabled = true;
                CmbM.IsEnabled = true;
                CmbP.IsEnabled = true;
                dataModel.TestFlick.Sin88Hz = 0;
                CmbUP.Visibility = Visibility.Hidden;
                txtDU.Visibility = Visibility.Visible;
                lblType.Text = "调制频率";
            }
            else if (dataModel.TestFlick.Block == BlockNum.DeltaU)
            {
                dataModel.TestFlick.VMode = VoltageMode.Vol230;
                dataModel.TestFlick.FMode = FreqMode.Freq50;
                dataModel.TestFlick.FluctType = EnumPhaseType.正弦波;
                CmbV.IsEnabled = false;
                CmbF.IsEnabled = false;
                CmbM.IsEnabled = false;
                CmbP.IsEnabled = true;
                CmbUP.Visibility = Visibility.Visible;
                txtDU.Visibility = Visibility.Hidden;
                // Coming from Block4, Sin88Hz is 0 and becomes 0.5. A value such as 1.2 that is
                // already set is kept.
                if (double.IsNaN(dataModel.TestFlick.Sin88Hz) || dataModel.TestFlick.Sin88Hz == 0)
                    dataModel.TestFlick.Sin88Hz = 0.5;
            }
            // Runs for every block, using the values left after the overrides above.
            dataModel.TestFlick.CreateCheckList(dataModel.TestFlick.FMode, dataModel.TestFlick.VMode, dataModel.TestFlick.FluctType,dataModel.TestFlick.Block, dataModel.TestFlick.Sin88Hz);
        }


        private void CmbP_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Rebuilds two tags and calls CreateFlickList on Tags[0] three times (2000, then 20000,
        /// then 20000) and concatenates the results in that order. DialogResult is not set, so the
        /// dialog stays open.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            dataModel.Tags = new List<TagDataModel>();
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.SetInfo();

            List<double> list = new List<double>();
            list=dataModel.Tags[0].CreateFlickList(dataModel.TestFlick,2000,false);
            List<double> list2 = dataModel.Tags[0].CreateFlickList(dataModel.TestFlick, 20000,false);
            list.AddRange(list2);
            List<double> list3 = dataModel.Tags[0].CreateFlickList(dataModel.TestFlick, 20000, false);
            list.AddRange(list3);
            SaveCSV(list.ToArray(), @"D:\Users\user\Desktop\IPQ\202006测试\V1.csv");
        }

        /// <summary>
        /// Writes one value per line in UTF-8, creating the directory if needed. FileMode.Create
        /// truncates an existing file. Values containing a comma, quote or line break are wrapped
        /// in quotes with inner quotes doubled. For example, under a culture with a comma decimal
        /// separator, 1.5 is written as "1,5" in quotes.
        /// </summary>
        public static void SaveCSV(double[] array, string fullPath)
        {
            FileInfo fi = new FileInfo(fullPath);
            if (!fi.Directory.Exists){ fi.Directory.Create();}
            FileStream fs = new FileStream(fullPath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8);
            for (int j = 0; j < array.Length; j++){
                string data = array[j].ToString();
                data = data.Replace("\"", "\"\"");
                if (data.Contains(',') || data.Contains('"')|| data.Contains('\r') || data.Contains('\n'))
                {
                    data = string.Format("\"{0}\"", data);
                }
                sw.WriteLine(data);
            }
            // Closing the writer flushes its buffered text before the stream is closed.
            sw.Close(); fs.Close();
        }

        /// <summary>
        /// Same as the flick button, but also sets IsVirModel, which Setup clears again on the next
        /// opening.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            dataModel.IsTestModel = true;
            dataModel.IsFlickModel = true;
            dataModel.DParamsModel = 0;
            dataModel.IsVirModel = true;
            dataModel.IsConsecutive = false;
            dataModel.Tags = new List<TagDataModel>();
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.Tags.Add(new TagDataModel(100000));
            dataModel.SetInfo();
            DialogResult = true;
        }
    }
}
