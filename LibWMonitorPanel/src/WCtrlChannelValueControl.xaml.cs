/*
 * A user control for sending set-point values to a device. It creates one
 * CtrlChannelValueDataModel, makes it the DataContext, and passes setup, start/stop, data, setting
 * and cursor calls on to it. The send and pause buttons hand the assigned Device to the model. If
 * no device is set or the model reports failure, an error dialog appears. Setup reloads the grid
 * and then locks editing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Data.Core;
using MelviRix.Test.Script;
using MelviRix.Test.Base;
using MelviRix.Message;

namespace MelviRix.Monitor
{
    /// <summary>
    /// WCtrlChannelValueControl.xaml 的交互逻辑
    /// </summary>
    public partial class WCtrlChannelValueControl : UserControl, IMonitor
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so every public method and every
        /// XAML binding works on this same instance.
        /// </summary>
        private CtrlChannelValueDataModel dataModel;   // 设定信号输出数据

        public Boolean Editable
        {
            set
            {
                this.editable = value;
                // Hidden rather than Collapsed keeps the column's layout space. The setter expects
                // dataGrid to already have at least one column, so it only works after
                // InitializeComponent.
                this.dataGrid.Columns[0].Visibility = this.editable ? Visibility.Visible : Visibility.Hidden;
            }
        }

        // 事件处理
        public EventHandler DisplaySettingChanged;

        private Boolean editable = true;

        public IVirtualDevice Device { get; set; }

        public WCtrlChannelValueControl()
        {
            this.InitializeComponent();

            this.Device = null;

            this.dataModel = new CtrlChannelValueDataModel();
            // Assigned after InitializeComponent so the XAML bindings resolve against the model.
            this.DataContext = this.dataModel;
        }

        // 重置
        public void Reset()
        {
            this.dataModel.Reset();
        }

        // 设置发送变换参数
        public void SetValueTransTables(List<string> transChNameList, List<string> transTbNameList, List<NameValueTable> transTables)
        {
            this.dataModel.SetValueTransTables(transChNameList, transTbNameList, transTables);
        }

        // 数据输出
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            Boolean bRet = false;

            // With no Device, bRet stays false, so a missing device is reported the same way as a
            // failed send.
            if (this.Device != null)
            {
                bRet = this.dataModel.SendData(this.Device);
            }

            if (bRet == false)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "输出数据失败，请重试！");
            }
        }

        // 中断数据输出
        private void btnPauseOutput_Click(object sender, RoutedEventArgs e)
        {
            Boolean bRet = false;

            if (this.Device != null)
            {
                // Handled like btnSend_Click, but the model's SendProtect is called instead of
                // SendData.
                bRet = this.dataModel.SendProtect(this.Device);
            }

            if (bRet == false)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "输出数据失败，请重试！");
            }
        }

        // Setup data 
        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            this.dataModel.Setup(dataProvider, displaySetting, groupNo);

            // Makes the grid re-read its ItemsSource from the model after Setup. ItemsSource must
            // be bound in XAML; otherwise GetBindingExpression returns null.
            this.dataGrid.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();

            // 设置控件编辑禁止
            this.Editable = false;
        }

        public void Start()
        {
            this.dataModel.Start();
        }

        public void Stop()
        {
            this.dataModel.Stop();
        }

        public void UpdateData(Boolean flush)
        {
            this.dataModel.UpdateData(flush);
        }

        public void UpdateSetting(DisplaySetting setting, int groupNo, Boolean flush = true)
        {
            this.dataModel.UpdateSetting(setting, groupNo, flush);
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            this.dataModel.UpdateCursor(cursorA, cursorB);
        }
    }
}
