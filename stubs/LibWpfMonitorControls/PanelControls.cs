// Stands in for the maker's monitor-control library LibWpfMonitorControls
// (MelviRix.WPF.Controls.Monitor): the statistics, formula, tag-selection and combo-box panels the
// test panels (036) open. Plain WPF controls that keep what they are given and hand back what the
// user chose; they draw no tables of their own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Data.Core;
using MelviRix.Test.Logic.CustomFormula;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>Range statistics of the trend groups, shown in a dialog; ReCalculateEvent asks the host for new results.</summary>
    public class WDataStatisticsPanel : UserControl
    {
        public bool ShowSteadyState { get; private set; }
        public List<StatisticResult> Results { get; private set; } = new List<StatisticResult>();
        public LabelMode LabelMode { get; private set; }
        public int TimeMode { get; private set; }
        public Window Dialog { get; set; }
        public event EventHandler ReCalculateEvent;

        public WDataStatisticsPanel(bool showSteadyState)
        {
            ShowSteadyState = showSteadyState;
        }

        public void Setup(List<StatisticResult> results, LabelMode labelMode, int timeMode)
        {
            Results = results ?? new List<StatisticResult>();
            LabelMode = labelMode;
            TimeMode = timeMode;
        }

        /// <summary>Asks the host to work the statistics out again for the current cursors.</summary>
        public void Calculate()
        {
            ReCalculateEvent?.Invoke(this, EventArgs.Empty);
        }

        public void BringToFront()
        {
            Dialog?.Activate();
        }

        public void CloseDialog()
        {
            if (Dialog != null)
            {
                Dialog.Close();
                Dialog = null;
            }
        }
    }

    public static class MultiIntervalStatisticPanel
    {
        /// <summary>Number of results that hold at least one wave (at least 1, for the dialog's width).</summary>
        public static int CalcValidResultNum(List<StatisticResult> results)
        {
            int num = results == null ? 0 : results.Count(r => r != null && r.waves.Count > 0);
            return Math.Max(num, 1);
        }
    }

    /// <summary>Editor of a metric's check formula: it edits a copy and hands the copy back.</summary>
    public class WFormulaPanel : UserControl
    {
        private IFormula formula;

        public void SetupFormulaPanel(IFormula formula)
        {
            this.formula = formula == null ? null : formula.Copy();
        }

        /// <summary>The edited formula, or null when its parameters are not valid.</summary>
        public IFormula GetCurrentFormula()
        {
            return formula != null && formula.CheckParamValid() ? formula : null;
        }
    }

    /// <summary>Lists the providers' tags; the one the user picks is selectedTag.</summary>
    public class TagSelectPanel : UserControl
    {
        public TagInfo selectedTag;
        private Window owner;
        private readonly ListBox list = new ListBox();

        public TagSelectPanel(List<IDataProvider> providers, TagInfo selectedTag, LabelMode mode)
        {
            this.selectedTag = selectedTag;
            foreach (IDataProvider provider in providers.Where(p => p != null))
            {
                foreach (TagInfo tag in provider.Tags)
                {
                    ListBoxItem item = new ListBoxItem() { Content = mode == LabelMode.Number ? tag.tagNo : tag.tagComment, Tag = tag };
                    list.Items.Add(item);
                    item.IsSelected = tag == selectedTag;
                }
            }
            list.SelectionChanged += (s, e) => this.selectedTag = (list.SelectedItem as ListBoxItem)?.Tag as TagInfo;
            list.MouseDoubleClick += (s, e) => { if (owner != null && this.selectedTag != null) owner.DialogResult = true; };
            Content = list;
        }

        public void SetOwner(Window owner)
        {
            this.owner = owner;
        }
    }

    /// <summary>An editable combo box with a title (the parameter it asks for).</summary>
    public class WCustomCombobox : ComboBox
    {
        public string Title { get; set; }

        public WCustomCombobox()
        {
            IsEditable = true;
        }

        public void SetTabIndex(int index)
        {
            TabIndex = index;
        }
    }
}
