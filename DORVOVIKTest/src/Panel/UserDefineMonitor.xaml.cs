/*
 * Implements IMonitor and exposes the same action fields as UserDefineMonitor_NotRelease, but
 * Setup only stores the provider. GetImage returns null, ExportBmp returns false, none of the
 * action fields are invoked, and the other members do nothing.
 */
using MelviRix.Data.Core;
using System;
using System.Drawing;
using System.Windows.Controls;
using Image = System.Drawing.Image;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// UserDefineMonitor.xaml 的交互逻辑
    /// </summary>
    public partial class UserDefineMonitor : UserControl, IMonitor
    {
        private IDataProvider dataProvider;

        /// <summary>
        /// 写定常量
        /// </summary>
        public Action<int, double> WriteConstAction;

        public Action StartAction;
        public Action StopAction;
        public Action<string> AppendMarkAction;

        public UserDefineMonitor()
        {
            InitializeComponent();
        }

        public void SetupDefineFile(string fileName)
        {
        }

        /// <summary>
        /// Always returns null, so callers get no image from this monitor.
        /// </summary>
        public Image GetImage()
        {
            return null;
        }

        /// <summary>
        /// Always reports false without writing any file.
        /// </summary>
        public bool ExportBmp(string fullPath)
        {
            return false;
        }

        #region IMonitor 成员

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            this.dataProvider = dataProvider;
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
        }

        public void UpdateData(bool flush = true)
        {
        }

        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
        }

        #endregion
    }
}
