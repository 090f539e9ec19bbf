/*
 * Displays one device's stored settings in a form and lets the user either probe the device or
 * start a live test on it. Setup builds a WorkPanelDeviceTestDataModel and fills the device-type
 * list. ConvertDataToFrame then splits the comma-separated DevSetting.Address to pick a
 * communication type, parses the address with a DeviceHelper overload and fills the controls.
 * SetUIByDeviceAndCommunication shows or hides the Serial, GPIB, DAQ-WORX, Modbus and login
 * sections and sizes grid rows in steps of 33. OnConnect probes oscilloscope, insulation and
 * dielectric devices, reports success at once for local ones, and otherwise opens and starts a
 * test whose ready and update events feed channelValueCtrl. Setup must run before any connect,
 * disconnect or close, because those read dataModel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelDeviceTest.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelDeviceTest : UserControl, IWorkPanel
    {
        /// <summary>
        /// Created anew by each Setup call and also used as the DataContext. It is null until Setup
        /// runs, so the connect, disconnect and close paths depend on Setup having been called
        /// first.
        /// </summary>
        private WorkPanelDeviceTestDataModel dataModel;

        /// <summary>
        /// True only between a StartTest that returned ErrorCode.NONE and the matching successful
        /// StopTest. Close reads it to decide whether a running test must be stopped when the panel
        /// closes.
        /// </summary>
        private bool testing;

        #region Constructor

        /// <summary>
        /// Fills the fixed choice lists for every communication field. The device-type list and all
        /// stored values are filled later by Setup from the data model.
        /// </summary>
        public WorkPanelDeviceTest()
        {
            this.InitializeComponent();

            // Editing is turned off, so the channel grid only displays values, with a 150-unit
            // channel column.
            this.channelValueCtrl.Editable = false;
            this.channelValueCtrl.SetChannelColumnWidth(150);

            // Ethernet, Serial, GPIB, USB

            Dictionary<string, string> communicationSource = new Dictionary<string, string>
            {
                { ResourceHelper.Helper.GetString("IDS_Ethernet"), "Ethernet" },
                { ResourceHelper.Helper.GetString("IDS_Serial"), "Serial" },
                { "GPIB", "GPIB" },
                { "USB", "USB" }
            };

            // Keys are the display texts and Values are the fixed tokens "Ethernet", "Serial",
            // "GPIB" and "USB". ConvertDataToFrame and SetUIByDeviceAndCommunication compare
            // SelectedValue against these tokens, so changing a Value here would break those
            // comparisons.
            this.cbCommunicationType.ItemsSource = communicationSource;
            this.cbCommunicationType.SelectedValuePath = "Value";
            this.cbCommunicationType.DisplayMemberPath = "Key";
            // Selecting the first entry means a communication type exists before Setup, so the
            // layout check in SetUIByDeviceAndCommunication only waits for a device type.
            this.cbCommunicationType.SelectedIndex = 0;

            // modbus address interval

            this.cbModbusInterval.ItemsSource = ComboBoxDataItem.MakeIntervals();

            //
            // DAQ-WORX
            //

            this.cbDAQWORXSystemNo.ItemsSource = ComboBoxDataItem.MakeSystemNos();

            //
            // GPIB
            //

            this.cbGPIBAddress.ItemsSource = ComboBoxDataItem.MakeGPIBAddress();

            // 串口通信
            // code
            int[] codelist = new int[20];
            // Port numbers 1 to 20. ConvertDataToFrame selects the parsed port number here by
            // value, so a stored port outside 1–20 matches no item.
            for (int i = 0; i < 20; i++)
            {
                codelist[i] = (i + 1);
            }

            this.cbSerialCode.ItemsSource = codelist;

            // communication type
            List<string> comlist = new List<string> { "RS-232C", "RS-422/RS-485" };
            // These two strings are compared verbatim elsewhere. "RS-232C" (or no selection) hides
            // the serial address row in SetUIByDeviceAndCommunication, and only "RS-422/RS-485"
            // shows it in OnSerialCommunicationTypeChanged.
            this.cbSerialCommunicationType.ItemsSource = comlist;

            // baud rate
            Dictionary<string, int> bauds = new Dictionary<string, int>
            {
                {"1200bps", 1200},
                {"2400bps", 2400},
                {"4800bps", 4800},
                {"9600bps", 9600},
                {"19200bps", 19200},
                {"38400bps", 38400},
                {"57600bps", 57600},
                {"115200bps", 115200}
            };

            // The "bps" text is displayed while SelectedValue is the integer rate, so
            // ConvertDataToFrame can select an entry straight from the parsed int; for example,
            // 9600 picks "9600bps".
            this.cbSerialBaudRate.ItemsSource = bauds;
            this.cbSerialBaudRate.SelectedValuePath = "Value";
            this.cbSerialBaudRate.DisplayMemberPath = "Key";
            this.cbSerialBaudRate.SelectedIndex = 0;

            // parity
            Dictionary<string, string> stop = new Dictionary<string, string>
            {
                {"None", "None"},
                {Resource.IDS_Odd, "Odd"},
                {Resource.IDS_Even, "Even"},
            };

            // The display keys may be localized, but the Values "None", "Odd" and "Even" are what
            // a parsed parity string is matched against when ConvertDataToFrame sets
            // SelectedValue.
            this.cbSerialParity.ItemsSource = stop;
            this.cbSerialParity.SelectedValuePath = "Value";
            this.cbSerialParity.DisplayMemberPath = "Key";
            this.cbSerialParity.SelectedIndex = 0;

            // stop position
            int[] spos = { 1, 2 };
            // Stop bit counts 1 and 2 are matched against the parsed stop value. The tester probes
            // map the same 1 and 2 to StopBits.One and StopBits.Two.
            this.cbSerialStopPosition.ItemsSource = spos;
            this.cbSerialStopPosition.SelectedIndex = 0;

            // address 串口区域
            int[] saddr = new int[99];
            // Serial device addresses 1 to 99. This row is visible only for non-Modbus serial
            // devices using RS-422/RS-485.
            for (int i = 0; i < 99; i++)
            {
                saddr[i] = (i + 1);
            }

            this.cbSerialAddress.ItemsSource = saddr;
            // Starting at index 0 keeps an address selected even when the stored settings carry no
            // serial address.
            this.cbSerialAddress.SelectedIndex = 0;
        }

        #endregion

        #region Event Handler

        /// <summary>
        /// 连接按钮点击
        /// </summary>
        /// <param name="sender">消息发送者</param>
        /// <param name="e">事件参数</param>
        private void OnConnect(object sender, RoutedEventArgs e)
        {
            // DeviceType is stored as a numeric string. int.Parse throws if it is not one, before
            // any connection is attempted.
            int deviceType = int.Parse(this.dataModel.DevSetting.DeviceType);

            // Oscilloscope, insulation, dielectric and local devices are only probed. Each of
            // these branches reports success or failure and returns without starting a test, so
            // the button state and testing stay unchanged.
            if (DeviceHelper.IsOscilloscopeDevice(deviceType))
            {
                bool canConnect = TryConnectToOscilloscpeDevice(this.dataModel.DevSetting);

                if (canConnect)
                {
                    MessageDialog.ShowMessage(Application.Current.MainWindow, MessageCode.MSG_CB_DEVICE_CONNECT_SUCCESS);
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.ERR_CC_DEVICE_CONNECT_FAILED);
                }

                return;
            }
            else if (DeviceHelper.IsInsulatoinDevice(deviceType))
            {
                bool canConnnect = TryConnectToInsulationDevice(this.dataModel.DevSetting);

                if (canConnnect)
                {
                    MessageDialog.ShowMessage(Application.Current.MainWindow, MessageCode.MSG_CB_DEVICE_CONNECT_SUCCESS);
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.ERR_CC_DEVICE_CONNECT_FAILED);
                }

                return;
            }
            else if (DeviceHelper.IsDielectricDevice(deviceType))
            {
                bool canConnnect = TryConnectToDielectricDevice(this.dataModel.DevSetting);

                if (canConnnect)
                {
                    MessageDialog.ShowMessage(Application.Current.MainWindow, MessageCode.MSG_CB_DEVICE_CONNECT_SUCCESS);
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.ERR_CC_DEVICE_CONNECT_FAILED);
                }

                return;
            }
            else if (DeviceHelper.IsLocalDevice(deviceType))
            {
                // Local devices need no connection, so success is reported at once.
                MessageDialog.ShowMessage(Application.Current.MainWindow, MessageCode.MSG_CB_DEVICE_CONNECT_SUCCESS);

                return;
            }

            // Every other device type goes through OpenTest and then StartTest on the data model.
            // Only ErrorCode.NONE swaps the buttons and marks testing; any other code is shown in
            // a dialog and the panel stays disconnected.
            this.dataModel.OpenTest();
            ErrorCode errorCode = this.dataModel.StartTest();
            if (errorCode == ErrorCode.NONE)
            {
                this.btnConnect.IsEnabled = false;
                this.btnDisConnect.IsEnabled = true;
                this.testing = true;
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, errorCode);
            }
        }

        /// <summary>
        /// 断开按钮点击
        /// </summary>
        /// <param name="sender">消息发送者</param>
        /// <param name="e">事件参数</param>
        private void OnDisConnect(object sender, RoutedEventArgs e)
        {
            // Mirrors OnConnect by calling CloseTest and then StopTest. Close and the
            // start-timeout handler call this with a null event argument, which works because e is
            // never read.
            this.dataModel.CloseTest();
            ErrorCode errorCode = this.dataModel.StopTest();
            if (errorCode == ErrorCode.NONE)
            {
                this.btnConnect.IsEnabled = true;
                this.btnDisConnect.IsEnabled = false;
                this.testing = false;

                // The channel values are cleared only after a successful stop. On failure the
                // buttons keep their connected state and testing stays true.
                this.channelValueCtrl.Reset();
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, errorCode);
            }
        }

        /// <summary>
        /// 数据提供器准备就绪
        /// </summary>
        /// <param name="sender">消息发送者</param>
        /// <param name="e">事件参数</param>
        private void OnDataProviderReady(object sender, EventArgs e)
        {
            // Raised by the data model once its data provider exists. The display is forced to
            // numeric labels before channelValueCtrl is bound to that provider.
            DisplaySetting displaySetting = this.dataModel.GetDisplaySetting();
            displaySetting.labelMode = LabelMode.Num;

            IDataProvider dataProvider = this.dataModel.GetDataProvider();
            this.channelValueCtrl.Setup(dataProvider, displaySetting, -1);

            // The busy indicator is hidden only if the main window implements IBusyIndicator;
            // otherwise the as-cast yields null and nothing happens.
            IBusyIndicator bi = Application.Current.MainWindow as IBusyIndicator;
            if (bi != null)
            {
                bi.HideProgressIndicator();
            }
        }

        /// <summary>
        /// 数据更新
        /// </summary>
        /// <param name="sender">消息发送者</param>
        /// <param name="e">消息参数</param>
        private void OnDataUpdated(object sender, EventArgs e)
        {
            // Each update event makes the channel grid refresh from the provider it was bound to
            // in OnDataProviderReady.
            this.channelValueCtrl.UpdateData(true);
        }

        #endregion

        #region IWorkPanel Implementation

        /// <summary>
        ///  打开面板，进入工作环境
        /// </summary>
        public void Open()
        {
            // Resets to the disconnected button state and clears old channel values. It does not
            // touch dataModel, so it works whether or not Setup has run.
            this.btnConnect.IsEnabled = true;
            this.btnDisConnect.IsEnabled = false;

            this.channelValueCtrl.Reset();
        }

        /// <summary>
        /// 关闭面板，退出工作环境
        /// </summary>
        public void Close()
        {
            // Only a running test is stopped. testing is cleared first, and OnDisConnect runs only
            // while the disconnect button is still enabled, which is the connected state set by
            // OnConnect.
            if (this.testing)
            {
                this.testing = false;
                if (this.btnDisConnect.IsEnabled)
                {
                    this.OnDisConnect(this, null);
                }
            }
        }

        /// <summary>
        /// 设置面板
        /// </summary>
        /// <param name="serverDataModel">Server数据模型</param>
        /// <param name="node">当前节点</param>
        /// <param name="subNodes">从当前节点开始，沿树状结构寻根到ROOT，沿途所有的节点</param>
        /// <param name="mode">工作模式</param>
        /// <param name="panelEvent">工作面板事件</param>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // The device-type list must be filled before ConvertDataToFrame runs.
            // SetDeviceTypeComboBoxBy searches these items by name, and
            // SetUIByDeviceAndCommunication does nothing without a selected device type.
            cbDeviceType.ItemsSource = DeviceHelper.MakeDeviceTypeList();

            // A new model replaces any earlier one, and the handlers below are attached to this
            // new instance.
            this.dataModel = new WorkPanelDeviceTestDataModel(serverDataModel, node, subNodes, mode);
            this.testing = false;
            // The form is filled from the stored settings before any data-model handlers are
            // attached.
            this.ConvertDataToFrame();

            this.dataModel.OnDataProviderReady += this.OnDataProviderReady;
            this.dataModel.OnDataUpdated += this.OnDataUpdated;

            // BeginInvoke queues the disconnect and the login-failure dialog on this control's
            // dispatcher thread. The buttons and dialog are therefore handled there, whichever
            // thread raised the timeout.
            this.dataModel.OnTestStartTimeout += (object sender, EventArgs e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.OnDisConnect(this, null);
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.ERR_CO_DEVICE_SETTING_LOGIN_FAIL);
                }), null);
            };

            // Assigned last, so any bindings see the fully prepared model.
            this.DataContext = this.dataModel;
        }

        /// <summary>
        /// 是否支持的节点类型
        /// </summary>
        /// <param name="nodeType">节点类型</param>
        /// <returns>支持的节点类型</returns>
        public bool IsSupportedNodeType(long nodeType)
        {
            // Only device nodes are accepted; the long argument is compared with the int value of
            // NodeType.Device.
            return (nodeType == (int)NodeType.Device);
        }

        /// <summary>
        /// 是否支持的工作面板模式
        /// </summary>
        /// <param name="mode">工作面板模式</param>
        /// <returns>支持的模式</returns>
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            // Only Work mode is accepted, and every other mode is rejected.
            return (mode == WorkPanelMode.Work);
        }

        /// <summary>
        /// 是否支持的子类型
        /// </summary>
        /// <param name="subType">子类型</param>
        /// <returns>支持的子类型</returns>
        public bool IsSupportedSubType(string subType)
        {
            // Every sub-type string is accepted, including null.
            return true;
        }

        /// <summary>
        /// 是否允许关闭
        /// </summary>
        /// <returns>可关闭</returns>
        public bool CanClose()
        {
            // Closing is never refused; Close itself stops any running test.
            return true;
        }

        #endregion

        #region Internal Method

        /// <summary>
        /// 把数据转换成框显示
        /// </summary>
        private void ConvertDataToFrame()
        {
            // Copies the stored DevSetting into the form. The communication type is the first
            // comma-separated field of Address. Each type and device family then calls a different
            // DeviceHelper parse overload on the whole Address and writes the parsed values into
            // the matching controls.
            this.tbDeviceName.Text = this.dataModel.DevSetting.Name;

            int deviceType = int.Parse(this.dataModel.DevSetting.DeviceType);

            string communication = " ";
            // For example, an Address whose first field is "Serial" takes the serial branch. A
            // blank first field returns right away, leaving the device-type selection, the layout
            // and the user, date and comment fields as they were.
            string[] params_arr = this.dataModel.DevSetting.Address.Split(new[] { ',' });
            if (params_arr.Length != 0)
            {
                communication = params_arr[0];
            }

            if (string.IsNullOrWhiteSpace(communication))
            {
                return;
            }

            // Selects by the fixed token, which must be one of the Values set in the constructor
            // for the selection to match.
            this.cbCommunicationType.SelectedValue = communication;

            if (communication == "Ethernet")
            {
                // For DAQ-WORX the type name comes from the numeric device type. Modbus and custom
                // devices below read their type name from the address itself instead.
                if (DeviceHelper.IsDAQWORXDevice(deviceType))
                {
                    string address = null; int portno = 0; int systemno = 0;
                    DeviceHelper.ParseDAQWORXAddress(this.dataModel.DevSetting.Address,
                        out communication, out address, out portno, out systemno);

                    string typename = DeviceHelper.GetDeviceTypeName(deviceType);
                    this.SetDeviceTypeComboBoxBy(typename);

                    this.tbAddress.Text = address;
                    this.tbDAQWORXPortNo.Text = portno.ToString();
                    // A negative system number is shown as "None". The system number box is
                    // editable only when the type name is "GATE".
                    if (systemno >= 0)
                    {
                        this.cbDAQWORXSystemNo.Text = systemno.ToString();
                    }
                    else
                    {
                        this.cbDAQWORXSystemNo.Text = "None";
                    }

                    this.cbDAQWORXSystemNo.IsEditable = (typename == "GATE");
                }
                else if (DeviceHelper.IsModbusDevice(deviceType))
                {
                    // The Ethernet Modbus overload also yields a start address, a polling
                    // interval, a timeout and up to three option names. The type name it returns
                    // selects the device-type entry.
                    string address = null; string typename = null; string option01 = null; string option02 = null; string option03 = null;
                    int port = 0; int xxpos = 0; int interval = 0; int timeout = 0;
                    DeviceHelper.ParseModbusAddress(this.dataModel.DevSetting.Address,
                         out communication, out address, out port, out typename, out xxpos, out interval, out timeout,
                         out option01, out option02, out option03);

                    this.SetDeviceTypeComboBoxBy(typename);

                    this.tbAddress.Text = address;
                    this.tbModbusAddr.Text = xxpos.ToString();
                    // The interval is selected by value against the MakeIntervals items, while the
                    // start address and timeout are written as plain numbers.
                    this.cbModbusInterval.SelectedValue = interval;
                    this.tbModbusTimeout.Text = timeout.ToString();

                    // 额外的参数
                    this.SetModbusOptions(typename, option01, option02, option03);
                }
                else if (DeviceHelper.IsCustomDevice(deviceType))
                {
                    // 兼容网络自定义
                    string address = null; int port = 0; string typename = null;
                    // Custom Ethernet devices carry their own type name in the address, and that
                    // name selects the device-type entry.
                    DeviceHelper.ParseCustomAddress(this.dataModel.DevSetting.Address, out communication, out address, out port, out typename);

                    this.SetDeviceTypeComboBoxBy(typename);

                    this.tbAddress.Text = address;
                }
                else
                {
                    string address; int port; string typename;
                    // For plain Ethernet devices only the host address is shown, and the type
                    // entry follows the numeric device type.
                    DeviceHelper.ParseAddress(this.dataModel.DevSetting.Address,
                        out communication, out address, out port);

                    typename = DeviceHelper.GetDeviceTypeName(deviceType);
                    this.SetDeviceTypeComboBoxBy(typename);

                    this.tbAddress.Text = address;
                }
            }
            else if (communication == "Serial")
            {
                // typename starts from the numeric device type. The Modbus and custom parses below
                // overwrite it with the name stored in the address.
                string typename = DeviceHelper.GetDeviceTypeName(deviceType);

                string address = null; int com = 0; int band = 0; string parity = null; int len = 0;
                // -1 marks "no serial address parsed". Only the plain ParseAddress overload sets
                // it, so for Modbus and custom devices the address combo keeps its current
                // selection.
                int saddr = -1;

                if (DeviceHelper.IsModbusDevice(deviceType))
                {
                    string option01 = null; string option02 = null; string option03 = null;
                    int xxpos = 0; int interval = 0; int timeout = 0;
                    DeviceHelper.ParseModbusAddress(this.dataModel.DevSetting.Address,
                         out communication, out address, out com, out band, out parity, out len, out typename,
                         out xxpos, out interval, out timeout, out option01, out option02, out option03);

                    this.SetDeviceTypeComboBoxBy(typename);

                    // Serial Modbus fills the same Modbus fields as the Ethernet case. The serial
                    // line fields are filled after this if/else chain.
                    this.tbModbusAddr.Text = xxpos.ToString();
                    this.cbModbusInterval.SelectedValue = interval;
                    this.tbModbusTimeout.Text = timeout.ToString();

                    // 额外的参数
                    this.SetModbusOptions(typename, option01, option02, option03);
                }
                else if (DeviceHelper.IsCustomDevice(deviceType))
                {
                    // 兼容串口自定义
                    DeviceHelper.ParseCustomAddress(this.dataModel.DevSetting.Address, out communication, out address, out com, out band, out parity, out len, out typename);

                    this.SetDeviceTypeComboBoxBy(typename);
                }
                else
                {
                    DeviceHelper.ParseAddress(this.dataModel.DevSetting.Address,
                        out communication, out address, out com, out band, out parity,
                        out len, out saddr);

                    this.SetDeviceTypeComboBoxBy(typename);
                }

                // The parsed address field here holds the serial line type and is selected by
                // string against "RS-232C" and "RS-422/RS-485". Each SelectedValue matches only
                // when the parsed value equals one of the constructor's items, such as a baud rate
                // of 9600 or a parity of "Odd".
                this.cbSerialCommunicationType.SelectedValue = address;
                this.cbSerialCode.SelectedValue = com;
                this.cbSerialBaudRate.SelectedValue = band;
                this.cbSerialParity.SelectedValue = parity;
                this.cbSerialStopPosition.SelectedValue = len;
                if (saddr != -1)
                {
                    // The selection changes only when a serial address other than -1 was parsed.
                    this.cbSerialAddress.SelectedValue = saddr;
                }
            }
            else if (communication == "GPIB")
            {
                // For GPIB the stored integer is shown through cbGPIBAddress. Custom devices take
                // their type name from the address, and the others take it from the numeric type.
                string typename = DeviceHelper.GetDeviceTypeName(deviceType);
                if (DeviceHelper.IsCustomDevice(deviceType))
                {
                    // 兼容GPIB自定义
                    string address = null; int saddr = 0;
                    DeviceHelper.ParseCustomAddress(this.dataModel.DevSetting.Address, out communication, out address, out saddr, out typename);

                    this.SetDeviceTypeComboBoxBy(typename);
                    this.cbGPIBAddress.SelectedValue = saddr;
                }
                else
                {
                    // 标准GPIB Address
                    string address; int saddr;
                    DeviceHelper.ParseAddress(this.dataModel.DevSetting.Address,
                        out communication, out address, out saddr);

                    this.SetDeviceTypeComboBoxBy(typename);
                    this.cbGPIBAddress.SelectedValue = saddr;
                }
            }
            else if (communication == "USB")
            {
                // The USB parse returns an address and an id. The address text goes to tbAddress,
                // which SetUIByDeviceAndCommunication shows under the USB parameter label.
                string address; int uid;
                DeviceHelper.ParseAddress(this.dataModel.DevSetting.Address,
                    out communication, out address, out uid);

                string typename = DeviceHelper.GetDeviceTypeName(deviceType);
                this.SetDeviceTypeComboBoxBy(typename);
                this.tbAddress.Text = address;
            }

            // The layout is applied once both the device-type and communication selections are in
            // place, because it reads both combo boxes.
            this.SetUIByDeviceAndCommunication();

            // Reached for every non-blank communication type, including one that matches no branch
            // above, so these fields are always filled once the early return is passed.
            this.tbUserName.Text = this.dataModel.DevSetting.UserName;
            this.tbUserID.Text = this.dataModel.DevSetting.UserID;
            this.pbPassword.Password = this.dataModel.DevSetting.Password;

            this.dpCheckTime.SelectedDate = this.dataModel.DevSetting.CheckTime;
            this.dpValidTime.SelectedDate = this.dataModel.DevSetting.ValidTime;
            this.tbComment.Text = this.dataModel.DevSetting.Comment;
            // CreateTime is formatted as yyyy/MM/dd HH:mm:ss, with hours on the 24-hour clock.
            this.tbCreatTime.Text = string.Format("{0:yyyy/MM/dd HH:mm:ss}", this.dataModel.DevSetting.CreateTime);
        }

        /// 设置Modbus的Option
        private void SetModbusOptions(string name, string option01, string option02, string option03)
        {
            // Shows up to three option checkboxes, one for each name that GetModbusOptions returns
            // for the type name. A box is ticked if its name equals any of the three parsed
            // options, so the order in which options were stored does not matter. For example,
            // names {"A","B"} with option02 = "A" tick cbOption01, show cbOption02 unticked unless
            // "B" was stored, and collapse cbOption03. A null or empty result collapses all three.
            string[] typeNames = DeviceHelper.GetModbusOptions(name);
            if (typeNames != null && typeNames.Length > 0)
            {
                this.cbOption01.Content = typeNames[0];
                this.cbOption01.Visibility = Visibility.Visible;
                this.cbOption01.IsChecked = (typeNames[0] == option01) || (typeNames[0] == option02) || (typeNames[0] == option03);
            }
            else
            {
                this.cbOption01.Content = "";
                this.cbOption01.Visibility = Visibility.Collapsed;
            }

            if (typeNames != null && typeNames.Length > 1)
            {
                this.cbOption02.Content = typeNames[1];
                this.cbOption02.Visibility = Visibility.Visible;
                this.cbOption02.IsChecked = (typeNames[1] == option01) || (typeNames[1] == option02) || (typeNames[1] == option03);
            }
            else
            {
                this.cbOption02.Content = "";
                this.cbOption02.Visibility = Visibility.Collapsed;
            }

            if (typeNames != null && typeNames.Length > 2)
            {
                this.cbOption03.Content = typeNames[2];
                this.cbOption03.Visibility = Visibility.Visible;
                this.cbOption03.IsChecked = (typeNames[2] == option01) || (typeNames[2] == option02) || (typeNames[2] == option03);
            }
            else
            {
                this.cbOption03.Content = "";
                this.cbOption03.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 设置UI
        /// </summary>
        private void SetUIByDeviceAndCommunication()
        {
            // Both combo boxes must have a selection, or the layout is left unchanged. Rows are
            // sized in multiples of 33, one unit per form row. Row 3 of grid1 holds the shared
            // address field, row 4 the section for the current communication type, and row 5 the
            // Modbus section.
            if (this.cbDeviceType.SelectedItem == null)
            {
                return;
            }

            string strDeviceType = this.cbDeviceType.SelectedValue.ToString();
            int deviceType = DeviceHelper.GetDeviceType(strDeviceType);

            if (this.cbCommunicationType.SelectedItem == null)
            {
                return;
            }

            string communication = this.cbCommunicationType.SelectedValue.ToString();

            // 串口高度减去
            if (communication == "Serial")
            {
                // Serial hides the shared address field by setting row 3 to 0 and shows the serial
                // grid. Non-Modbus serial gives row 4 33*4+33+33 = 198, which includes the serial
                // address row.
                this.gridSerial.Visibility = Visibility.Visible;
                this.lbAddress.Visibility = Visibility.Hidden;
                this.lbUsbParam.Visibility = Visibility.Hidden;
                this.tbAddress.Visibility = Visibility.Hidden;
                this.grid1.RowDefinitions[3].Height = new GridLength(0);

                this.gridDAQWORX.Visibility = Visibility.Hidden;
                this.gridLogin.Visibility = Visibility.Hidden;
                this.gridGPIB.Visibility = Visibility.Hidden;
                this.grid1.RowDefinitions[4].Height = new GridLength((33 * 4) + 33 + 33); // gridSerial.Height

                // Modbus over serial forces RS-232C and hides the serial address row. Row 4
                // therefore shrinks by one row to 165, and the Modbus section in row 5 gets 99.
                if (DeviceHelper.IsModbusDevice(deviceType))
                {
                    this.cbSerialCommunicationType.SelectedItem = "RS-232C";

                    this.cbSerialAddress.Visibility = Visibility.Hidden;
                    this.lbSerialAddress.Visibility = Visibility.Hidden;
                    this.gridSerial.RowDefinitions[5].Height = new GridLength(0);

                    this.gridModbus.Visibility = Visibility.Visible;
                    this.grid1.RowDefinitions[4].Height = new GridLength((33 * 4) + 33);         // gridSerial.Height
                    this.grid1.RowDefinitions[5].Height = new GridLength((33 * 3));              // gridModbus.Height
                }
                else
                {
                    // With no line type selected, or with RS-232C, the serial address row
                    // collapses to 0; RS-422/RS-485 shows it at 33.
                    if (this.cbSerialCommunicationType.SelectedItem == null || this.cbSerialCommunicationType.SelectedItem.ToString() == "RS-232C")
                    {
                        this.cbSerialAddress.Visibility = Visibility.Hidden;
                        this.lbSerialAddress.Visibility = Visibility.Hidden;
                        this.gridSerial.RowDefinitions[5].Height = new GridLength(0);
                    }
                    else
                    {
                        this.cbSerialAddress.Visibility = Visibility.Visible;
                        this.lbSerialAddress.Visibility = Visibility.Visible;
                        this.gridSerial.RowDefinitions[5].Height = new GridLength(33);
                    }

                    this.gridModbus.Visibility = Visibility.Hidden;
                    this.grid1.RowDefinitions[4].Height = new GridLength((33 * 4) + 33 + 33); // gridSerial.Height
                    this.grid1.RowDefinitions[5].Height = new GridLength(0);     // gridModbus.Height
                }
            }
            else if (communication == "Ethernet")
            {
                // 网络的话需要恢复到默认
                this.grid1.RowDefinitions[4].Height = new GridLength(33 * 6);     // Height
                // Ethernet restores the shared address row to 33 and clears the Modbus row. Row 4
                // starts at 198, and each device branch below sets its final size: 99 for
                // DAQ-WORX, 0 for Modbus (with its 99 moved to row 5), and 99 for the login
                // section otherwise.
                this.gridSerial.Visibility = Visibility.Hidden;
                this.gridGPIB.Visibility = Visibility.Hidden;
                this.lbAddress.Visibility = Visibility.Visible;
                this.lbUsbParam.Visibility = Visibility.Collapsed;
                this.tbAddress.Visibility = Visibility.Visible;
                this.grid1.RowDefinitions[3].Height = new GridLength(33);
                this.grid1.RowDefinitions[5].Height = new GridLength(0);     // gridModbus.Height

                if (DeviceHelper.IsDAQWORXDevice(deviceType))
                {
                    this.gridLogin.Visibility = Visibility.Hidden;
                    this.gridModbus.Visibility = Visibility.Hidden;

                    this.gridDAQWORX.Visibility = Visibility.Visible;
                    // Only the "GATE" device type lets the system number be typed in, the same
                    // rule ConvertDataToFrame applies.
                    this.cbDAQWORXSystemNo.IsEditable = (strDeviceType == "GATE");

                    this.gridLogin.Visibility = System.Windows.Visibility.Hidden;
                    // The DAQ-WORX section takes three rows, 33*3 = 99.
                    this.grid1.RowDefinitions[4].Height = new GridLength(33 * 3);     // Height
                }
                else if (DeviceHelper.IsModbusDevice(deviceType))
                {
                    this.gridModbus.Visibility = Visibility.Visible;
                    this.gridDAQWORX.Visibility = Visibility.Hidden;
                    this.gridLogin.Visibility = Visibility.Hidden;

                    this.grid1.RowDefinitions[4].Height = new GridLength(0);     // gridLogin.Height
                    this.grid1.RowDefinitions[5].Height = new GridLength((33 * 3));     // gridModbus.Height
                }
                else
                {
                    this.gridModbus.Visibility = Visibility.Hidden;
                    this.gridDAQWORX.Visibility = Visibility.Hidden;
                    this.gridLogin.Visibility = Visibility.Visible;
                    // The login section takes three rows, 99, the same as the DAQ-WORX section.
                    this.grid1.RowDefinitions[4].Height = new GridLength((33 * 3));     // gridLogin.Height
                }
            }
            else if (communication == "GPIB")
            {
                // GPIB needs a single 33-unit row for its address. It hides the shared address
                // field and the login, DAQ-WORX and Modbus sections.
                this.grid1.RowDefinitions[4].Height = new GridLength(33);                 // gridGPIB.Height

                this.gridSerial.Visibility = Visibility.Hidden;
                this.gridGPIB.Visibility = Visibility.Visible;
                this.lbAddress.Visibility = Visibility.Hidden;
                this.lbUsbParam.Visibility = Visibility.Hidden;
                this.tbAddress.Visibility = Visibility.Hidden;
                this.grid1.RowDefinitions[3].Height = new GridLength(0);

                this.grid1.RowDefinitions[5].Height = new GridLength(0);                  // gridModbus.Height
                this.gridLogin.Visibility = Visibility.Hidden;
                this.gridModbus.Visibility = Visibility.Hidden;
                this.gridDAQWORX.Visibility = Visibility.Hidden;
                this.gridLogin.Visibility = Visibility.Hidden;

            }
            else if (communication == "USB")
            {
                // USB reuses the shared text box under the USB parameter label and shows the login
                // section. The later assignment leaves row 4 at 99.
                this.grid1.RowDefinitions[4].Height = new GridLength(33 * 6);
                this.gridSerial.Visibility = Visibility.Hidden;
                this.gridGPIB.Visibility = Visibility.Hidden;
                this.lbAddress.Visibility = Visibility.Collapsed;
                this.lbUsbParam.Visibility = Visibility.Visible;
                this.tbAddress.Visibility = Visibility.Visible;
                this.grid1.RowDefinitions[3].Height = new GridLength(33);
                this.grid1.RowDefinitions[5].Height = new GridLength(0);                 // gridModbus.Height
                this.gridModbus.Visibility = Visibility.Hidden;
                this.gridDAQWORX.Visibility = Visibility.Hidden;
                this.gridLogin.Visibility = Visibility.Visible;
                this.grid1.RowDefinitions[4].Height = new GridLength(33 * 3);
            }
        }

        /// <summary>
        /// 设置设备类型的ComboboxByname
        /// </summary>
        /// <param name="devTypeName">设备类型名称</param>
        private void SetDeviceTypeComboBoxBy(string devTypeName)
        {
            // 找到设备类型
            int index = 0;
            // The first item whose ToString equals the name wins. With no match, including a null
            // name, index 0 is selected, so an unknown type shows the first device type.
            for (int i = 0; i < this.cbDeviceType.Items.Count; i++)
            {
                if (this.cbDeviceType.Items[i].ToString() == devTypeName)
                {
                    index = i;
                    break;
                }
            }

            // 设置设备类型
            this.cbDeviceType.SelectedIndex = index;
        }

        /// <summary>
        /// 尝试链接发波器
        /// </summary>
        /// <param name="setting">设置</param>
        /// <returns>是否能链接上</returns>
        private static bool TryConnectToOscilloscpeDevice(DeviceSetting setting)
        {
            // Returns true only if a communicator for the parsed type code opens at the parsed
            // address. The communicator is closed again right away, so this only checks that the
            // device is reachable. A type code with no branch returns false.
            bool canConnect = false;

            string address = "";
            int port = 0;
            string communication = "Ethernet";

            DeviceHelper.ParseAddress(setting.Address, out communication, out address, out port);

            // Each type code selects its own communicator class. Every branch follows the same
            // pattern: Open, then Close only after a successful Open.
            int deviceType = int.Parse(setting.DeviceType);
            if (deviceType == 537985282)
            {
                Osci.IOsciDeviceComm comm = new Osci.SL1000Comm();

                canConnect = comm.Open(address);
                if (canConnect)
                {
                    comm.Close();
                }
            }
            else if (deviceType == 540082435)
            {
                var comm = new Osci.DPO4000BComm();

                canConnect = comm.Open(address);
                if (canConnect)
                {
                    comm.Close();
                }
            }
            else if (deviceType == 537985284)
            {
                Osci.IOsciDeviceComm comm = new Osci.DL850Comm();

                canConnect = comm.Open(address);
                if (canConnect)
                {
                    comm.Close();
                }
            }
            else if (deviceType == 537985285)
            {
                Osci.IOsciDeviceComm comm = new Osci.DL350Comm();

                canConnect = comm.Open(address);
                if (canConnect)
                {
                    comm.Close();
                }
            }
            else if (deviceType == 537985286)
            {
                Osci.IOsciDeviceComm comm = new Osci.DL950Comm();

                canConnect = comm.Open(address);
                if (canConnect)
                {
                    comm.Close();
                }
            }
            else if (deviceType == 537985287)
            {
                Osci.IOsciDeviceComm comm = new Osci.WT5000Comm();

                canConnect = comm.Open(address);
                if (canConnect)
                {
                    comm.Close();
                }
            }
            else if (deviceType == 540082440)
            {
                var comm = new Osci.DLMComm();

                canConnect = comm.Open(address);
                if (canConnect)
                {
                    comm.Close();
                }
            }
            else if (deviceType == 537985537)
            {
                Osci.IOsciDeviceComm comm = new Osci.PICO2000Comm();

                canConnect = comm.Open(address);
                if (canConnect)
                {
                    comm.Close();
                }
            }

            return canConnect;
        }

        /// <summary>
        /// 尝试绝缘测试仪
        /// </summary>
        /// <param name="setting">设备设置</param>
        /// <returns>是否能连接</returns>
        private static bool TryConnectToInsulationDevice(DeviceSetting setting)
        {
            // Reads the serial parameters from the stored address and opens the port with 8 data
            // bits. Parity is compared case-insensitively, so "Odd", "ODD" and "odd" all give
            // Parity.Odd; anything else, including null, gives None.
            string communication; string address;
            int com; int band; string parity; int len; int saddr;
            DeviceHelper.ParseAddress(setting.Address,
                out communication, out address, out com, out band, out parity, out len, out saddr);

            // parity
            System.IO.Ports.Parity ppar = System.IO.Ports.Parity.None;
            if (string.Compare(parity, "EVEN", true) == 0)
            {
                ppar = System.IO.Ports.Parity.Even;
            }
            else if (string.Compare(parity, "ODD", true) == 0)
            {
                ppar = System.IO.Ports.Parity.Odd;
            }
            else
            {
                ppar = System.IO.Ports.Parity.None;
            }

            // stop
            System.IO.Ports.StopBits pstop = System.IO.Ports.StopBits.None;
            // A stop value of 1 or 2 maps to StopBits.One or StopBits.Two; any other value maps to
            // StopBits.None.
            if (len == 1)
            {
                pstop = System.IO.Ports.StopBits.One;
            }
            else if (len == 2)
            {
                pstop = System.IO.Ports.StopBits.Two;
            }
            else
            {
                pstop = System.IO.Ports.StopBits.None;
            }

            LibMeasureDevice.InsulationTester m = new LibMeasureDevice.InsulationTester();
            // The port name is built from the number, so a com of 3 gives "COM3". After a
            // successful open, TestCommValidity runs and its result becomes the return value. The
            // tester is closed only when it was opened.
            var connected = m.Open(string.Format("COM{0}", com), band, ppar, 8, pstop);
            if (connected)
            {
                connected = m.TestCommValidity();
                m.Close();
            }

            return connected;
        }

        /// <summary>
        /// 尝试耐压测试仪
        /// </summary>
        /// <param name="setting">设备设置</param>
        /// <returns>是否能连接</returns>
        private static bool TryConnectToDielectricDevice(DeviceSetting setting)
        {
            // The same probe as TryConnectToInsulationDevice, but with a DielectricTester. It uses
            // the identical parity and stop-bit mapping, 8 data bits, and a communication check
            // after a successful open.
            string communication; string address;
            int com; int band; string parity; int len; int saddr;
            DeviceHelper.ParseAddress(setting.Address,
                out communication, out address, out com, out band, out parity, out len, out saddr);

            // parity
            System.IO.Ports.Parity ppar = System.IO.Ports.Parity.None;
            if (string.Compare(parity, "EVEN", true) == 0)
            {
                ppar = System.IO.Ports.Parity.Even;
            }
            else if (string.Compare(parity, "ODD", true) == 0)
            {
                ppar = System.IO.Ports.Parity.Odd;
            }
            else
            {
                ppar = System.IO.Ports.Parity.None;
            }

            // stop
            System.IO.Ports.StopBits pstop = System.IO.Ports.StopBits.None;
            if (len == 1)
            {
                pstop = System.IO.Ports.StopBits.One;
            }
            else if (len == 2)
            {
                pstop = System.IO.Ports.StopBits.Two;
            }
            else
            {
                pstop = System.IO.Ports.StopBits.None;
            }

            LibMeasureDevice.DielectricTester m = new LibMeasureDevice.DielectricTester();
            // A com of 5 yields "COM5". The result is false when Open fails and also when
            // TestCommValidity fails.
            var connected = m.Open(string.Format("COM{0}", com), band, ppar, 8, pstop);
            if (connected)
            {
                connected = m.TestCommValidity();
                m.Close();
            }

            return connected;
        }

        /// <summary>
        /// 通讯类型发生改变时
        /// </summary>
        /// <param name="sender">事件发送者</param>
        /// <param name="e">事件参数</param>
        private void OnCommunicationTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            // A DAQ-WORX device type forces the communication choice back to Ethernet before the
            // layout is rebuilt.
            if (this.cbDeviceType.SelectedItem != null &&
                DeviceHelper.IsDAQWORXDevice(DeviceHelper.GetDeviceType(this.cbDeviceType.SelectedItem.ToString())) == true)
            {
                this.cbCommunicationType.SelectedValue = "Ethernet";
            }

            this.SetUIByDeviceAndCommunication();
        }

        /// <summary>
        /// 设备类型发生改变时
        /// </summary>
        /// <param name="sender">消息发送者</param>
        /// <param name="e">消息参数</param>
        private void OnDeviceTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any device-type change rebuilds the layout, because the visible sections depend on
            // both the device and the communication type.
            this.SetUIByDeviceAndCommunication();
        }

        /// <summary>
        /// 串口通信方式发生变化
        /// </summary>
        /// <param name="sender">消息发送者</param>
        /// <param name="e">消息参数</param>
        private void OnSerialCommunicationTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only non-Modbus serial devices react here, because Modbus serial always hides the
            // address row. The new line type is read from e.AddedItems: only "RS-422/RS-485" shows
            // the serial address row at 33, and anything else collapses it to 0.
            string communication = this.cbCommunicationType.SelectedValue.ToString();
            if (this.cbDeviceType.SelectedItem == null || this.cbSerialCommunicationType.SelectedItem == null)
            {
                return;
            }

            int deviceType = DeviceHelper.GetDeviceType(this.cbDeviceType.SelectedItem.ToString());
            if (communication == "Serial" && !DeviceHelper.IsModbusDevice(deviceType))
            {
                if (e.AddedItems[0].ToString() != "RS-422/RS-485")
                {
                    this.cbSerialAddress.Visibility = Visibility.Hidden;
                    this.lbSerialAddress.Visibility = Visibility.Hidden;
                    this.gridSerial.RowDefinitions[5].Height = new GridLength(0);
                }
                else
                {
                    this.cbSerialAddress.Visibility = Visibility.Visible;
                    this.lbSerialAddress.Visibility = Visibility.Visible;
                    this.gridSerial.RowDefinitions[5].Height = new GridLength(33);
                }
            }
        }

        #endregion
    }
}
