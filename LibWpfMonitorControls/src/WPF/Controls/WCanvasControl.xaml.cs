/*
 * Hosts a Windows Forms CanvasControl inside a WPF user control and exposes it to WPF code. The
 * constructor wires each of the inner control's callbacks to a lambda that reads the matching
 * public delegate field at call time, so handlers can be set or swapped after construction. Calls
 * in the other direction pass straight through to the inner control. WindowsFormsHostEx adds a
 * disposal path that releases the host's internal container before the base disposal runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelviRix.Data.Core;
using MelviRix.Windows.Controls;

namespace MelviRix.WPF.Controls
{
    /// <summary>
    /// WCanvasControl.xaml の相互作用ロジック
    /// </summary>
    public partial class WCanvasControl : UserControl
    {
        /// <summary>
        /// Inner control that does all drawing and work; every public method here forwards to it.
        /// </summary>
        private CanvasControl control = new CanvasControl();

        public Action<System.Drawing.Image> ShowImageAction;
        public Action<string> ShowMessageAction;
        public Action<int, double> WriteConstAction;
        public Action StartAction;
        public Action StopAction;
        public Action<string> AppendMarkAction;
        public Func<string, bool> ConfirmAction;
        public Func<double, double, double, double?> InputValueAction;
 
        public WCanvasControl()
        {
            // This must run first, because it creates windowsFormsHost from the XAML, which the
            // next line fills.
            InitializeComponent();
            windowsFormsHost.Child = control;
            control.ShowImageAction = image =>
            {
                ShowImageAction?.Invoke(image);
            };
            control.ShowMessageAction = msg =>
            {
                ShowMessageAction?.Invoke(msg);
            };
            control.WriteConstAction = (tagNo, value) =>
            {
                WriteConstAction?.Invoke(tagNo, value);
            };
            control.StartAction = () =>
            {
                StartAction?.Invoke();
            };
            control.StopAction = () =>
            {
                StopAction?.Invoke();
            };
            control.AppendMarkAction = (mark) =>
            {
                AppendMarkAction?.Invoke(mark);
            };
            control.ConfirmAction = (msg) =>
            {
                // With no handler, the request counts as confirmed and true is returned.
                return ConfirmAction?.Invoke(msg) ?? true;
            };
            control.InputValueAction = (value, min, max) =>
            {
                // With no handler, the proposed value comes back unchanged; for example, (5, 0,
                // 10) yields 5.
                return InputValueAction == null ? value : InputValueAction(value, min, max);
            };
        }

        public bool LoadSetting(string fileName)
        {
            return control.LoadSettingFile(fileName);
        }

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting)
        {
            control.Setup(dataProvider, displaySetting);
        }

        public void Start()
        {
            control.Start();
        }

        public void Stop()
        {
            control.Stop();
        }

        public void UpdateData(bool flush=true)
        {
            control.UpdateData(flush);
        }

        public System.Drawing.Image GetImage()
        {
            return control.GetImage();
        }
    }

    public class WindowsFormsHostEx : System.Windows.Forms.Integration.WindowsFormsHost
    {
        public WindowsFormsHostEx() : base()
        {
        }

        /// <summary>
        /// The non-public HostContainerInternal property is read by reflection; if it yields an
        /// IDisposable, that is disposed before base.Dispose runs, otherwise only base.Dispose
        /// runs.
        /// </summary>
        public void DisposeManually()
        {
            // 内部でDisposeを何度も呼ぶとエラーで落ちるので、
            // WindowsFormsHost.Disposeメソッドから抜粋
            System.IDisposable _hostContainerInternal = typeof(System.Windows.Forms.Integration.WindowsFormsHost).GetProperty("HostContainerInternal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty).GetValue(this, null) as System.IDisposable;
            if (_hostContainerInternal != null)
                _hostContainerInternal.Dispose();

            base.Dispose();
        }
    }
}
