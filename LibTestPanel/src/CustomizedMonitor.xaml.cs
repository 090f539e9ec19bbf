/*
 * Hosts a drawing canvas as a monitor view and connects the canvas's callbacks to the rest of the
 * application. Image, message, confirm and value-input requests from the canvas open modal dialogs
 * over the main window. Write, start, stop and mark requests are passed on to the public actions
 * the host assigns. The IMonitor members mostly delegate to the canvas. UpdateData only reaches
 * the canvas after Setup has stored a non-null data provider.
 */
using CustomWindow;
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.WPF.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 自定义监视画面
    /// </summary>
    public partial class CustomizedMonitor : UserControl, IMonitor
    {
        /// <summary>
        /// Set by Setup; UpdateData checks it before asking the canvas to refresh.
        /// </summary>
        private IDataProvider dataProvider;

        /// <summary>
        /// Host-assigned handlers that receive the canvas's write, start, stop and mark requests;
        /// any left null are skipped by the null-conditional calls.
        /// </summary>
        public Action<int, double> WriteConstAction;
        public Action StartAction;
        public Action StopAction;
        public Action<string> AppendMarkAction;

        public CustomizedMonitor()
        {
            InitializeComponent();

            // The dialog is sized from the image plus a fixed margin, e.g. a 400x300 image gives a
            // 425x372 window.
            this.canvas.ShowImageAction = (image) => {
                var imagePanel = new ImagePanel();
                imagePanel.ShowImage(image);
                var dialog = new CustomDialog(Application.Current.MainWindow, "图片", false, imagePanel, null) {Width = image.Width + 25, Height = image.Height + 72};
                dialog.ShowDialog();
            };

            this.canvas.ShowMessageAction = (message) =>
            {
                MessageDialog.ShowMessage(Application.Current.MainWindow, message);
            };

            // These handlers read the public fields when they run, not when they are created, so
            // the host can assign the actions after construction.
            this.canvas.WriteConstAction = (tagNo, value) =>
            {
                this.WriteConstAction?.Invoke(tagNo, value);
            };

            this.canvas.StartAction = () =>
            {
                this.StartAction?.Invoke();
            };

            this.canvas.StopAction = () =>
            {
                this.StopAction?.Invoke();
            };

            this.canvas.AppendMarkAction = (mark) =>
            {
                this.AppendMarkAction?.Invoke(mark);
            };

            this.canvas.ConfirmAction = (message) =>
            {
                return MessageDialog.ShowMessageWithConfirm(Application.Current.MainWindow, message);
            };

            // Returns the edited value only when the dialog closes with true; cancel or any other
            // close gives null, so the canvas can tell that no value was entered.
            this.canvas.InputValueAction = (value, min, max) =>
            {
                InputValuePanel panel = new InputValuePanel
                {
                    MinValue = min,
                    MaxValue = max,
                    OutputValue = value,
                };
                var dialog = new CustomDialog(Application.Current.MainWindow, "输出", true, panel, null) {Width = 325, Height = 138};
                var result = dialog.ShowDialog();
                double? retValue = null;
                if (result.HasValue && result.Value)
                {
                    retValue = panel.OutputValue;
                }
                return retValue;
            };
        }

        #region IMonitor Members
        /// <summary>
        /// 启动定义画面
        /// </summary>
        public void SetupDefineFile(string fileName)
        {
            // Loads the canvas layout from the given definition file.
            this.canvas.LoadSetting(fileName);
        }

        public System.Drawing.Image GetImage()
        {
            return this.canvas.GetImage();
        }

        /// <summary>
        /// 导出为图片
        /// </summary>
        /// <param name="fullPath">包含文件名及路径</param>
        /// <returns></returns>
        public bool ExportBmp(string fullPath)
        {
            // Any failure while rendering or saving is logged and reported as false rather than
            // thrown.
            bool ret = false;
            try
            {
                var img = GetImage();
                img.Save(fullPath);
                ret = true;
            }
            catch (Exception exp)
            {
                LogWriter.Instance.WriteToLog(exp);
            }
            return ret;
        }

        /// <summary>
        /// 按设置调整显示的内容。
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            this.dataProvider = dataProvider;

            // The provider is kept here as well as passed to the canvas, so UpdateData can tell
            // whether Setup has run.
            this.canvas.Setup(dataProvider, displaySetting);
        }

        public void Start()
        {
            this.canvas.Start();

        }

        public void Stop()
        {
            this.canvas.Stop();
        }

        /// <summary>
        /// 游标AB
        /// </summary>
        /// <param name="cursorA"></param>
        /// <param name="cursorB"></param>
        public void UpdateCursor(long cursorA, long cursorB)
        {
        }

        /// <summary>
        /// 刷新显示窗数据
        /// </summary>
        public void UpdateData(bool flush = true)
        {
            // Before Setup has stored a provider, refresh requests are ignored.
            if (this.dataProvider != null)
            {
                this.canvas.UpdateData(flush);
            }
        }

        /// <summary>
        /// 刷新数据显示
        /// </summary>
        /// <param name="setting">数据显示设定</param>
        /// <param name="groupNo">组编号, 从1开始</param>
        /// <param name="flush">是否刷新显示</param>
        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
        }
        #endregion
    }
}
