/*
 * Wraps a canvas control as an IMonitor: it loads the canvas layout from a definition file and
 * passes Setup, Start, Stop and UpdateData to it. The constructor plugs in the canvas's UI
 * callbacks. Image display, messages, yes/no confirmation and a bounded numeric input are shown as
 * dialogs over the application's main window. Write-constant, start, stop and append-mark requests
 * are passed out through the public action fields, which the owner assigns. GetImage and ExportBmp
 * take their image from the canvas.
 */
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Log;
using Image = System.Drawing.Image;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// UserDefineMonitor.xaml 的交互逻辑
    /// </summary>
    public partial class UserDefineMonitor_NotRelease : UserControl, IMonitor
    {
        private IDataProvider dataProvider;

        /// <summary>
        /// 写定常量
        /// </summary>
        public Action<int, double> WriteConstAction;

        public Action StartAction;
        public Action StopAction;
        public Action<string> AppendMarkAction;

        public UserDefineMonitor_NotRelease()
        {
            InitializeComponent();

            // Each request opens a new modal dialog holding an ImagePanel, sized to the image plus
            // fixed margins; for example, a 400 by 300 image gives a 425 by 372 dialog.
            this.canvas.ShowImageAction = (Image image) =>
            {
                ImagePanel panel = new ImagePanel();
                panel.ShowImage(image);
                CustomWindow.CustomDialog dialog = new CustomWindow.CustomDialog(
                    Application.Current.MainWindow,
                    "图片",
                    false,
                    panel)
                {
                    Width = image.Width + 25 ,
                    Height = image.Height + 72
                };
                dialog.ShowDialog();
            };

            this.canvas.ShowMessageAction = (string message) =>
            {
                Message.MessageDialog.ShowMessage(Application.Current.MainWindow, message);
            };

            // Forwarded with ?., so a canvas request is dropped silently while the owner has not
            // assigned the matching action; the start, stop and append-mark callbacks below work
            // the same way.
            this.canvas.WriteConstAction = (int tagNo, double value) =>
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

            this.canvas.AppendMarkAction = (string mark) =>
            {
                this.AppendMarkAction?.Invoke(mark);
            };

            this.canvas.ConfirmAction = (string message) =>
            {
                // The canvas receives the confirm dialog's result directly.
                return Message.MessageDialog.ShowMessageWithConfirm(Application.Current.MainWindow, message);
            };

            this.canvas.InputValueAction = (double value, double min, double max) =>
            {
                // The initializer sets MinValue and MaxValue before OutputValue because the panel
                // clamps on set; for example, value 120 with range 0 to 100 starts the box at 100.
                InputValuePanel panel = new InputValuePanel()
                {
                    MinValue = min,
                    MaxValue = max,
                    OutputValue = value
                };
                CustomWindow.CustomDialog dialog = new CustomWindow.CustomDialog(
                    Application.Current.MainWindow,
                    "输出",
                    true,
                    panel)
                {
                    Width = 325,
                    Height = 138
                };
                bool? ret = dialog.ShowDialog();
                // Returns the panel's value, possibly clamped, only when the dialog result is
                // true. Cancel or close (false or null) returns null, which no number can equal.
                if (ret.HasValue && ret.Value)
                {
                    return panel.OutputValue;
                }
                else
                {
                    return null;
                }
            };
        }

        public void SetupDefineFile(string fileName)
        {
            this.canvas.LoadSetting(fileName);
        }

        public Image GetImage()
        {
            return this.canvas.GetImage();
        }

        public bool ExportBmp(string fullPath)
        {
            // Any exception from GetImage or Save, including a null image, is logged and turned
            // into false; true means Save returned normally.
            bool ret = false;
            try
            {
                this.GetImage().Save(fullPath);
                ret = true;
            }
            catch (System.Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
            return ret;
        }

        #region IMonitor 成员

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            this.dataProvider = dataProvider;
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

        public void UpdateCursor(long cursorA, long cursorB)
        {
        }

        /// <summary>
        /// Skipped until Setup has stored a provider; flush is passed to the canvas unchanged.
        /// </summary>
        public void UpdateData(bool flush = true)
        {
            if (this.dataProvider != null)
            {
                this.canvas.UpdateData(flush);
            }
        }

        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
        }

        #endregion
    }
}
