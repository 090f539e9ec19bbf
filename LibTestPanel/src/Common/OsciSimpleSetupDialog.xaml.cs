/*
 * Edits an oscilloscope device's settings in an embedded setup panel and sends them to, or reads
 * them from, the instrument at a stored host. Setup must run before either button is used, because
 * it supplies the host, the device type and the panel's first content. Each button builds a fresh
 * comm object for the device type, opens it on the host, transfers the settings and closes it. On
 * success it raises the matching handler and shows a confirmation, otherwise an error. The two
 * channel lists are shared between the panel and this window and are rewritten on every transfer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelviRix.Osci;
using MelviRix.Message;

using CustomWindow;

namespace MelviRix.Test.Panel.Common
{
    /// <summary>
    /// OsciSimpleSetupDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class OsciSimpleSetupDialog : EssentialWindow
    {
        private string host;
        /// <summary>
        /// Plain delegate fields rather than events, so any holder can replace or clear them. Both
        /// are invoked with null event args after a successful transfer.
        /// </summary>
        public EventHandler OnSendDeviceSetting;
        public EventHandler OnRecvDeviceSetting;

        /// <summary>
        /// Stays SL1000 until Setup replaces it, and selects which comm class MakeOsciComm builds.
        /// </summary>
        private int devType = (int)OsciDeviceType.SL1000;
        /// <summary>
        /// Both lists start empty, are handed to the panel in Setup, and are replaced through the
        /// out parameters of setupPanel.GetDevice on each send or receive.
        /// </summary>
        private List<int> UChList = new List<int>();
        private List<int> IChList = new List<int>();

        /// <summary>
        /// Dialog ctor
        /// </summary>
        /// <param name="owner"></param>
        public OsciSimpleSetupDialog(Window owner)
        {
            InitializeComponent();
            this.DataContext = this;

            this.MinimizeButtonState = WindowButtonState.Disabled;
            this.MaximizeButtonState = WindowButtonState.Disabled;

            this.Owner = owner;

            // Setup replaces this host; the handlers stay null until a caller assigns them.
            host = "";
            OnSendDeviceSetting = null;
            OnRecvDeviceSetting = null;
        }

        public void Setup(OsciDevice device, string host, int devType)
        {
            this.host = host;
            this.devType = devType;
            // The panel gets the current lists, which are still empty on the first call.
            setupPanel.Setup(device, IChList, UChList);
        }

        private void EssentialWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Moves keyboard focus to the first focusable element once the window has loaded.
            MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        // Place Window Buttons (close, maximize, minimize) in specified location
        protected override System.Windows.Controls.Decorator GetWindowButtonsPlaceholder()
        {
            return this.WindowButtonsPlaceholder;
        }

        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            // DragMove throws unless the left button is down, so drag starts only while it is
            // pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            bool ret = false;

            // Null for an unknown device type; ret then stays false and the failure message is
            // shown.
            IOsciDeviceComm comm = MakeOsciComm(this.devType);

            if(comm != null)
            {
                // GetDevice both builds the device to send and refreshes IChList and UChList.
                comm.Device = setupPanel.GetDevice(out IChList, out UChList);

                ret = comm.Open(host);
                if(ret)
                {
                    ret = comm.SendSetting();
                }
                // Close runs after any successful or failed Open, so no connection is left open.
                comm.Close();
            }

            if (ret)
            {
                if (OnSendDeviceSetting != null)
                {
                    OnSendDeviceSetting(this, null);
                }
                MessageDialog.ShowMessage(this, MessageCode.SetHWConfigOK);
            } else
            {
                MessageDialog.ShowError(this, ErrorCode.SetHWConfigFailed);
            }
        }

        private void btnRecv_Click(object sender, RoutedEventArgs e)
        {
            bool ret = false;
            IOsciDeviceComm comm = MakeOsciComm(this.devType);

            if (comm != null)
            {
                ret = comm.Open(host);
                if (ret)
                {
                    // The received settings land in comm.Device and are used only if this
                    // succeeds.
                    ret = comm.ReceiveSetting();
                }

                if (ret)
                {
                    // Merges rather than replaces: the panel's current device takes the received
                    // settings through UpdateSetting and is then loaded back into the panel with
                    // the lists just read.
                    OsciDevice d = this.setupPanel.GetDevice(out IChList, out UChList);
                    d.UpdateSetting(comm.Device);
                    this.setupPanel.Setup(d, this.IChList, this.UChList);
                }
                comm.Close();
            }

            if (ret)
            {
                if (OnRecvDeviceSetting != null)
                {
                    OnRecvDeviceSetting(this, null);
                }
                MessageDialog.ShowMessage(this, MessageCode.GetHWConfigOK);
            }
            else
            {
                MessageDialog.ShowError(this, ErrorCode.GetHWConfigFailed);
            }
        }

        /// <summary>
        /// Maps the int device type to one of four comm classes. Any other value returns null,
        /// which both button handlers treat as a failed transfer.
        /// </summary>
        protected IOsciDeviceComm MakeOsciComm(int devType)
        {
            IOsciDeviceComm ret = null;

            if (devType == (int)OsciDeviceType.SL1000)
            {
                ret = new SL1000Comm();
            }
            else if (devType == (int)OsciDeviceType.DL850)
            {
                ret = new DL850Comm();
            }
            else if (devType == (int)OsciDeviceType.DL350)
            {
                ret = new DL350Comm();
            }
            else if (devType == (int)OsciDeviceType.PICO2000)
            {
                ret = new PICO2000Comm();
            }
            else
            {
                ret = null;
            }

            return ret;
        }

    }
}
