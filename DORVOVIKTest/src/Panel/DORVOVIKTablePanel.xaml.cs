/*
 * Shows one DORVOVIKTable in a data grid of up to ten columns, whose cells map to row keys s01 to
 * s10. Pipe-separated strings set on the control give titles, widths, read-only flags and default
 * values per column. These are applied after the control loads, and default rows are generated
 * only when the table is empty. UpdateData swaps in another table and raises PropertyChanged. The
 * copy button and the paste command write into the selected rows, skip read-only columns and raise
 * a change notification for each cell they set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// DORVOVIKTablePanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class DORVOVIKTablePanel : UserControl, INotifyPropertyChanged
    {
        public bool CanUserDeleteRows { get; set; }
        public bool CanUserAddRows { get; set; }

        /// <summary>
        /// Starts as the panel's own empty-named table. DORVOVIKPanel.Initialize may place this
        /// same instance into a setting.
        /// </summary>
        public DORVOVIKTable Table { get; set; } = new DORVOVIKTable("");
        /// <summary>
        /// Titles and Widths pair up by position, for example "No|Item|Result" with "40|120|80".
        /// </summary>
        public string Titles { get; set; } = "";
        public string Widths { get; set; } = "";
        /// <summary>
        /// One flag per column: "0" makes the column read-only, and any other text leaves it
        /// editable.
        /// </summary>
        public string ColumnEnables { get; set; } = "";
        /// <summary>
        /// Each ColumnNNValues list gives that column's default cell per generated row, row by row.
        /// </summary>
        public string Column01Values { get; set; } = "";
        public string Column02Values { get; set; } = "";
        public string Column03Values { get; set; } = "";
        public string Column04Values { get; set; } = "";
        public string Column05Values { get; set; } = "";
        public string Column06Values { get; set; } = "";
        public string Column07Values { get; set; } = "";
        public string Column08Values { get; set; } = "";
        public string Column09Values { get; set; } = "";
        public string Column10Values { get; set; } = "";

        public int HeaderHeight { get; set; } = 32;

        public DORVOVIKTablePanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Replacing Table also resets DataContext, so the grid binds to the new table's rows.
        /// </summary>
        public void UpdateData(DORVOVIKTable table)
        {
            Table = table;

            DataContext = Table;
            OnPropertyChanged("Table");
        }

        /// <summary>
        /// Queued at ContextIdle priority, so it runs after higher-priority dispatcher work such as
        /// layout and rendering.
        /// </summary>
        private void OnTableLoaded(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.dgSetting.ColumnHeaderHeight = HeaderHeight;
                this.dgSetting.CanUserDeleteRows = CanUserDeleteRows;
                this.dgSetting.CanUserAddRows = CanUserAddRows;
                if (CanUserAddRows)
                {
                    this.dgSetting.HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.All;
                }

                var titleSplit = Titles.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                var widthSplit = Widths.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                // Columns are sized and shown only when the title and width counts match. Example:
                // three titles and three widths show columns 0 to 2 and collapse the rest. Each
                // width must parse as an int.
                if (titleSplit.Length == widthSplit.Length)
                {
                    for (int i = 0; i < titleSplit.Length; i++)
                    {
                        this.dgSetting.Columns[i].Visibility = Visibility.Visible;
                        this.dgSetting.Columns[i].Width = int.Parse(widthSplit[i]);
                        // Header labels are found by name: lbItem01 for the first column, lbItem02
                        // for the second, and so on.
                        Label lbCol = DORVOVIKHelper.FindVisualChild(dgSetting, $"lbItem{(i + 1):D02}");
                        if (lbCol != null)
                        {
                            lbCol.Content = titleSplit[i];
                        }
                    }

                    for (int i = titleSplit.Length; i < this.dgSetting.Columns.Count; i++)
                    {
                        this.dgSetting.Columns[i].Visibility = Visibility.Collapsed;
                    }
                }

                var colenableSplit = ColumnEnables.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                // At most ten flags are applied; extra entries are ignored.
                for (int i = 0; i < colenableSplit.Length && i < 10; i++)
                {
                    this.dgSetting.Columns[i].IsReadOnly = (colenableSplit[i] == "0");
                }

                // Defaults are generated only for an empty table, so loaded rows are not
                // duplicated. Example: Column01Values "a|b|c" and Column02Values "x" give three
                // rows, with "x" only in the first. Empty entries are dropped, so "a||b" gives two
                // values.
                if (this.Table.RowItemList.Count == 0)
                {
                    List<string[]> columnList = new List<string[]>();
                    int maxCount = 0;
                    for (int i = 0; i < 10; i++)
                    {
                        // Each ColumnNNValues property is read by its name through the helper.
                        string column = DORVOVIKHelper.GetModelValue($"Column{(i + 1):D02}Values", this);
                        var values = column.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        columnList.Add(values);

                        if (values.Length > maxCount)
                        {
                            maxCount = values.Length;
                        }
                    }

                    for (int i = 0; i < maxCount; i++)
                    {
                        DORVOVIKRow row = new DORVOVIKRow();
                        for (int j = 0; j < 10; j++)
                        {
                            if (columnList[j].Length > i)
                            {
                                DORVOVIKHelper.SetModelValue($"s{(j + 1):D02}", columnList[j][i], row);
                            }
                        }
                        this.Table.RowItemList.Add(row);
                    }
                }

                DataContext = Table;
            }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);
        }

        /// <summary>
        /// Commits the pending row edit so the first selected row's value is current. The column
        /// named by the button's CommandParameter is then copied from that row into the other
        /// selected rows. Example: parameter "3" uses column index 2 and key "s03". A non-numeric
        /// or non-positive parameter does nothing.
        /// </summary>
        private void toolCopyClicked(object sender, RoutedEventArgs e)
        {
            this.dgSetting.CommitEdit(DataGridEditingUnit.Row, true);
            Button button = sender as Button;
            if (this.dgSetting.SelectedItems.Count > 0)
            {
                DORVOVIKRow row1 = this.dgSetting.SelectedItems[0] as DORVOVIKRow;
                int columnIndex = 1;
                if (int.TryParse(button.CommandParameter.ToString(), out columnIndex) && columnIndex > 0)
                {
                    if (this.dgSetting.Columns[columnIndex - 1].IsReadOnly == false)
                    {
                        for (int i = 1; i < this.dgSetting.SelectedItems.Count; i++)
                        {
                            string key = $"s{columnIndex:D02}";
                            DORVOVIKRow row2 = this.dgSetting.SelectedItems[i] as DORVOVIKRow;
                            if (row2 != null)
                            {
                                string value = DORVOVIKHelper.GetModelValue(key, row1);
                                DORVOVIKHelper.SetModelValue(key, value, row2);

                                ((DORVOVIKRow)this.dgSetting.SelectedItems[i]).OnPropertyChanged(key);
                            }
                        }
                    }
                }
            }
        }

        private void OnPasteCommand(object sender, ExecutedRoutedEventArgs e)
        {
            var data = Clipboard.GetDataObject();
            if (data.GetDataPresent(DataFormats.Text))
            {
                var text = (string)data.GetData(DataFormats.Text);
                // Rows are split on "\r\n" or '\n' and cells on '\t'. A '\r' cell on its own is
                // skipped, and so is a cell of a read-only column, as the copy button skips it.
                var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                int lineIndex = 0;
                for (int i = 0; i < this.dgSetting.SelectedItems.Count && lines.Length > 0; i++)
                {
                    if (this.dgSetting.SelectedItems[i] is DORVOVIKRow)
                    {
                        // Empty cells are kept by the split, so each value stays in its own
                        // column.
                        var columList = lines[lineIndex].Split(new[] { '\t' }, StringSplitOptions.None);
                        for (int j = 0; j < columList.Length && j < 10; j++)
                        {
                            if (columList[j] != "\r" && this.dgSetting.Columns[j].IsReadOnly == false)
                            {
                                string key = $"s{(j + 1):D02}";
                                var row = this.dgSetting.SelectedItems[i] as DORVOVIKRow;
                                if (row != null)
                                {
                                    string value = columList[j];
                                    DORVOVIKHelper.SetModelValue(key, value, row);

                                    ((DORVOVIKRow)this.dgSetting.SelectedItems[i]).OnPropertyChanged(key);
                                }
                            }
                        }

                        // Only selected items that are DORVOVIKRow advance the line index, and the
                        // modulo wraps it back to 0.
                        lineIndex = (lineIndex + 1) % lines.Length;
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by UpdateData with the name "Table".
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
