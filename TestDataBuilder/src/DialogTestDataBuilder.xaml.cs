/*
 * Dialog that collects settings for eight channel elements into the shared
 * TestDataBuilderDataModel singleton. Setup must run before the user edits, so that every element
 * gets the model's sample rate. The button handler then switches the model to test mode and
 * rebuilds its Tags list from each element's OnSave, from Element1 to Element8. It then calls
 * SetInfo and closes the dialog with a true result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using CustomWindow;

namespace TestDataBuilder
{
    /// <summary>
    /// DialogTestDataBuilder.xaml 的互動邏輯
    /// </summary>
    public partial class DialogTestDataBuilder : EssentialWindow
    {
        TestDataBuilderDataModel dataModel = TestDataBuilderDataModel.Instance;

        public DialogTestDataBuilder()
        {
            InitializeComponent();
        }

        public void Setup()
        {
            Element1.SampleRate = dataModel.SampleRate;
            Element2.SampleRate = dataModel.SampleRate;
            Element3.SampleRate = dataModel.SampleRate;
            Element4.SampleRate = dataModel.SampleRate;
            Element5.SampleRate = dataModel.SampleRate;
            Element6.SampleRate = dataModel.SampleRate;
            Element7.SampleRate = dataModel.SampleRate;
            Element8.SampleRate = dataModel.SampleRate;
        }

        protected override Decorator GetWindowButtonsPlaceholder()
        {
            return WindowButtonsPlaceholder;
        }

        /// <summary>
        /// The window is dragged only while the left button is held over the header.
        /// </summary>
        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private double ConvertToDouble(string text, double v = 0)
        {
            double val = 0;
            if (!double.TryParse(text, out val) || val == 0) val = v;
            return val;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            dataModel.IsTestModel = true;
            dataModel.IsFlickModel = false;
            // IsConsecutive and IsFlickModel are cleared, but DParamsModel is left as it is.
            // SetInfo therefore takes the transient branch when DParamsModel is nonzero and the
            // general branch otherwise.
            dataModel.IsConsecutive = false;

            // A fresh list is built, so tag indexes 0 to 7 match Element1 to Element8, and
            // GetRawData uses this index as chIndex.
            dataModel.Tags = new List<TagDataModel>();

            dataModel.Tags.Add(Element1.OnSave());

            dataModel.Tags.Add(Element2.OnSave());

            dataModel.Tags.Add(Element3.OnSave());

            dataModel.Tags.Add(Element4.OnSave());

            dataModel.Tags.Add(Element5.OnSave());

            dataModel.Tags.Add(Element6.OnSave());

            dataModel.Tags.Add(Element7.OnSave());

            dataModel.Tags.Add(Element8.OnSave());

            // SetInfo is called without ratedU, so it falls back to 220.
            dataModel.SetInfo();

            this.DialogResult = true;
        }
    }
}
