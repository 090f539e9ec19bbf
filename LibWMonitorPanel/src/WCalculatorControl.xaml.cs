using System;
using System.Collections.Generic;
using System.Windows.Controls;
using MelviRix.Data.Core;

namespace MelviRix.Monitor
{
    /// <summary>Calculator page of the status panel: a statistic of each channel between the cursors.</summary>
    public partial class WCalculatorControl : UserControl
    {
        /// <summary>Raised when the user picks another calculation.</summary>
        public CursorCalcEventHandler cursorCalcEvent;

        public CursorCalcDataModel DataModel { get; private set; } = new CursorCalcDataModel();

        public CursorCalcType CurrentCalcType
        {
            get { return cbCalcType.SelectedItem is CursorCalcType ? (CursorCalcType)cbCalcType.SelectedItem : CursorCalcType.Average; }
        }

        public WCalculatorControl()
        {
            InitializeComponent();
            foreach (CursorCalcType type in Enum.GetValues(typeof(CursorCalcType)))
                cbCalcType.Items.Add(type);
            cbCalcType.SelectedIndex = 0;
        }

        public void Setup(IDataProvider dataProvider, DisplaySetting setting, int groupNo)
        {
            DataModel.Setup(dataProvider, setting, groupNo);
        }

        public void UpdateStartEndNo(long cursorA, long cursorB)
        {
            DataModel.UpdateStartEndNo(cursorA, cursorB);
        }

        /// <summary>Shows a result; called from the worker, so it passes to the UI thread.</summary>
        public void UpdateCursorCalcResult(CursorCalcType type, List<CursorCalcResultItem> items)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (type == CurrentCalcType)
                    dgResult.ItemsSource = items;
            }));
        }

        public void ClearCalcResult()
        {
            dgResult.ItemsSource = null;
        }

        private void OnCalcTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cursorCalcEvent != null && cbCalcType.SelectedItem is CursorCalcType)
                cursorCalcEvent((CursorCalcType)cbCalcType.SelectedItem);
        }
    }
}
