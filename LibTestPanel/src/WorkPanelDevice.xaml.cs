/*
 * Edits one test device's settings in a WPF panel and sends them to the test server. Setup stores
 * the data model and the host's callback, and must run before Open. Open then creates a default
 * record or looks one up, copies it into the controls with ConvertDataToFrame, and lays the
 * controls out. The connection details sit in a single Address string. DeviceHelper builds and
 * parses it for each communication type (Ethernet, Serial, GPIB, USB) and each device family
 * (DAQWORX, Modbus, custom, other). Selection handlers force the allowed connection, load default
 * addresses and resize grid rows. Both save handlers run ConvertFrameToData and call the server on
 * a BackgroundWorker, then either report to the host through panelEvent or restore the fields they
 * captured and show the error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Panel
{
    public partial class WorkPanelDevice : UserControl, IWorkPanel
    {
        #region - Members -

        /// <summary>
        /// Created by Setup and used as the DataContext. Open and the handlers read PanelMode, Node
        /// and ServerDataModel from it, so Setup must run before Open.
        /// </summary>
        private WorkPanelDeviceDataModel dataModel;

        /// <summary>
        /// The host's callback, which may be null; every call is guarded by a null check. It
        /// receives Close with null, or CreateSave or EditSave with the node.
        /// </summary>
        private PanelEventHandler panelEvent;

        /// <summary>
        /// The record being edited. Open sets it from CreateDeviceSetting in Create mode and from
        /// LoadDeviceSetting otherwise. ConvertFrameToData writes the form into it before each
        /// save.
        /// </summary>
        private DeviceSetting deviceSetting;

        /// <summary>
        /// Set by tbDeviceName_TextChanged and read by OnUpdateSave to refuse duplicate names.
        /// </summary>
        private bool hasSameDevice = false;

        #endregion

        #region - Ctor -

        /// <summary>
        /// Fills the fixed choice lists. Combos backed by a dictionary show the Key and return the
        /// Value as SelectedValue, so the code stores and compares tokens such as Ethernet, 9600 or
        /// Odd while the user sees the labels. Combos backed by plain int arrays or string lists
        /// set no SelectedValuePath, so their SelectedValue is the item itself.
        /// </summary>
        public WorkPanelDevice()
        {
            // Must come first, because it creates the named controls that are filled below.
            InitializeComponent();

            // Keys are display text and values are the tokens stored in the address record and
            // compared throughout. Keys must be unique, so the two resource strings must differ.
            Dictionary<string, string> commTypeKeyValuePair = new Dictionary<string, string>();
            // Only the Ethernet and Serial labels are localized. GPIB and USB use their token as
            // the label.
            commTypeKeyValuePair.Add(ResourceHelper.Helper.GetString("IDS_Ethernet"), "Ethernet");
            commTypeKeyValuePair.Add(ResourceHelper.Helper.GetString("IDS_Serial"), "Serial");
            commTypeKeyValuePair.Add("GPIB", "GPIB");
            commTypeKeyValuePair.Add("USB", "USB");
            this.cbCommunicationType.ItemsSource = commTypeKeyValuePair;
            // With Value as the path, SelectedValue is the token that ConvertDataToFrame sets and
            // ConvertFrameToData reads, whatever language the labels are in.
            this.cbCommunicationType.SelectedValuePath = "Value";
            this.cbCommunicationType.DisplayMemberPath = "Key";
            // Starting with a selection means SelectedValue is not null the first time layout or
            // save code reads it.
            this.cbCommunicationType.SelectedIndex = 0;

            // The interval, system-number and GPIB-address lists come from ComboBoxDataItem. If a
            // stored value is set through SelectedValue and is missing from its list, that combo
            // is left with no selection.
            this.cbModbusInterval.ItemsSource = ComboBoxDataItem.MakeIntervals();

            this.cbDAQWORXSystemNo.ItemsSource = ComboBoxDataItem.MakeSystemNos();

            this.cbGPIBAddress.ItemsSource = ComboBoxDataItem.MakeGPIBAddress();

            // Serial port codes offered are 1 to 20.
            int[] codes = new int[20];
            for (int i = 0; i < 20; i++) { codes[i] = i + 1; }
            this.cbSerialCode.ItemsSource = codes;

            List<string> commTypes = new List<string>();
            commTypes.Add("RS-232C");
            commTypes.Add("RS-422/RS-485");
            // These two strings are also the values stored in the address and compared in the
            // serial handlers and in ConvertFrameToData, so their exact spelling matters.
            this.cbSerialCommunicationType.ItemsSource = commTypes;

            // Labels on the left and rates in bps on the right. The int value is what goes into
            // the address and is unboxed with (int) on save.
            Dictionary<string, int> bauds = new Dictionary<string, int>();
            bauds.Add("1200bps", 1200);
            bauds.Add("2400bps", 2400);
            bauds.Add("4800bps", 4800);
            bauds.Add("9600bps", 9600);
            bauds.Add("19200bps", 19200);
            bauds.Add("38400bps", 38400);
            bauds.Add("57600bps", 57600);
            bauds.Add("115200bps", 115200);
            this.cbSerialBaudRate.ItemsSource = bauds;
            this.cbSerialBaudRate.SelectedValuePath = "Value";
            this.cbSerialBaudRate.DisplayMemberPath = "Key";
            this.cbSerialBaudRate.SelectedIndex = 0;

            Dictionary<string, string> parities = new Dictionary<string, string>();
            parities.Add("None", "None");
            // Odd and Even labels are localized, but the stored parity token stays None, Odd or
            // Even.
            parities.Add(Resource.IDS_Odd, "Odd");
            parities.Add(Resource.IDS_Even, "Even");
            this.cbSerialParity.ItemsSource = parities;
            this.cbSerialParity.SelectedValuePath = "Value";
            this.cbSerialParity.DisplayMemberPath = "Key";
            this.cbSerialParity.SelectedIndex = 0;

            // The choices are 1 and 2, stored as int and unboxed with (int) when saving.
            int[] stopPos = new int[2] { 1, 2 };
            this.cbSerialStopPosition.ItemsSource = stopPos;
            this.cbSerialStopPosition.SelectedIndex = 0;

            // Serial station addresses offered are 1 to 99.
            int[] addrs = new int[99];
            for (int i = 0; i < 99; i++)
            {
                addrs[i] = i + 1;
            }
            this.cbSerialAddress.ItemsSource = addrs;
            this.cbSerialAddress.SelectedIndex = 0;
        }

        #endregion

        #region - IWorkPanel interface implementation -

        /// <summary>
        /// Loads the record for the current mode and fills the form. Setup must have run first,
        /// because this reads dataModel straight away.
        /// </summary>
        public void Open()
        {
            if (this.dataModel.PanelMode == WorkPanelMode.Create)
            {
                // The node provides only the parent ID and parent type of the new record.
                this.deviceSetting = this.CreateDeviceSetting(this.dataModel.Node);
            }
            else
            {
                this.LoadDeviceSetting(this.dataModel.Node.ID, out this.deviceSetting);
            }

            // No setting found means the panel asks to be closed and no fields are filled.
            if (this.deviceSetting == null)
            {
                if (this.panelEvent != null) { this.panelEvent(this, WorkPanelEventType.Close, null); }
                return;
            }

            // The type list must be in place before ConvertDataToFrame, which selects the stored
            // type by name from it.
            this.cbDeviceType.ItemsSource = DeviceHelper.MakeDeviceTypeList();

            // When the address has a communication token, this ends by running the duplicate-name
            // check, which sets the name icon and both save buttons.
            ConvertDataToFrame();

            // In Create mode the layout is set by the selection handlers that fire while fields
            // are filled.
            if (this.dataModel.PanelMode != WorkPanelMode.Create)
            {
                // Edit and View lay out the controls once here, from the selections that were just
                // filled.
                SetUIByDeviceAndCommunication();
            }
        }

        /// <summary>
        /// Empty. Closing is requested through panelEvent, by OnClose and by Open when no record is
        /// found.
        /// </summary>
        public void Close()
        {

        }

        /// <summary>
        /// Stores everything Open and the handlers need. subNodes is only passed on to the data
        /// model.
        /// </summary>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            string ownerName = "";
            // An owner name is looked up only for DeviceSetting nodes; otherwise it stays empty.
            if (node is DeviceSetting)
            {
                // The owner's ID is turned into a display name through the server data model. A
                // node that is not yet a DeviceSetting gets an empty name.
                long ownerID = (node as DeviceSetting).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }

            // The data model keeps the node, the mode and the owner name. Open reads the mode and
            // node back from it.
            this.dataModel = new WorkPanelDeviceDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;
            // The XAML bindings read from this model. Each call to Setup replaces it.
            this.DataContext = this.dataModel;
        }

        /// <summary>
        /// Only Device nodes are handled; any other node type gives false.
        /// </summary>
        public bool IsSupportedNodeType(long nodeType)
        {
            return ((nodeType == (long)NodeType.Device) ? true : false);
        }

        /// <summary>
        /// Create, Edit and View are accepted; any other mode gives false.
        /// </summary>
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return ((mode == WorkPanelMode.Create) ||
                (mode == WorkPanelMode.Edit) ||
                (mode == WorkPanelMode.View));
        }

        /// <summary>
        /// Every sub type is accepted.
        /// </summary>
        public bool IsSupportedSubType(string subType)
        {
            return true;
        }

        /// <summary>
        /// Always true, so this panel never refuses to close.
        /// </summary>
        public bool CanClose()
        {
            return true;
        }

        #endregion

        #region - Data & Frame Converter -
        /// <summary>
        /// Copies deviceSetting into the controls. The address is split only to read its leading
        /// token. The DeviceHelper parser for that token and device family then decodes the whole
        /// record into out values. Each branch selects the device type before writing its own
        /// fields, because a change of device type runs OnDeviceTypeChanged, which writes fields
        /// from a default address; writing afterwards keeps the stored values on screen.
        /// </summary>
        private void ConvertDataToFrame()
        {
            this.tbDeviceName.Text = this.deviceSetting.Name;
            // DeviceType is stored as a numeric string; int.Parse throws on anything else.
            int devType = int.Parse(this.deviceSetting.DeviceType);
            string commType = "";
            // Address is a comma-separated record whose first field is the communication token,
            // e.g. "Serial,..." gives Serial.
            var addressParts = this.deviceSetting.Address.Split(',');
            // string.Split always returns at least one element, so an empty Address gives one
            // empty token, which the whitespace check below catches.
            if (addressParts.Length > 0)
            {
                commType = addressParts[0];
            }

            // With no token the method returns early, leaving user fields, dates, comment and
            // creation time unfilled.
            if (string.IsNullOrWhiteSpace(commType))
            {
                return;
            }

            // Set before the device type, because OnDeviceTypeChanged and SetCommAddressToFrame
            // choose their branch from the selected communication type.
            this.cbCommunicationType.SelectedValue = commType;

            // Stays empty in the DAQWORX, plain Ethernet and USB branches. IsConfigable below
            // receives whatever the branch taken left here.
            var devTypeName = "";

            // Ethernet
            if (commType == "Ethernet")
            {
                // DAQWORX records hold an IP, a port and a system number. The type name comes from
                // the numeric type, not from the record.
                if (DeviceHelper.IsDAQWORXDevice(devType))
                {
                    string name;
                    string ipAddr = null;
                    int portNo = 0, systemNo = 0;
                    DeviceHelper.ParseDAQWORXAddress(this.deviceSetting.Address, out commType, out ipAddr, out portNo, out systemNo);
                    name = DeviceHelper.GetDeviceTypeName(devType);
                    SetDeviceTypeComboBoxBy(name);
                    this.tbAddress.Text = ipAddr;
                    this.tbDAQWORXPortNo.Text = portNo.ToString();
                    // A negative system number is shown as None; ConvertFrameToData writes None
                    // back as -1.
                    if (systemNo >= 0)
                    {
                        this.cbDAQWORXSystemNo.Text = systemNo.ToString();
                    }
                    else
                    {
                        this.cbDAQWORXSystemNo.Text = "None";
                    }

                    // The system number accepts free text only for the GATE type.
                    this.cbDAQWORXSystemNo.IsEditable = (name == "GATE");
                }
                else if (DeviceHelper.IsModbusDevice(devType))
                {
                    string options_01 = null, options_02 = null, options_03 = null;
                    string ipAddr = null;
                    int addr = 0, interval = 0, timeout = 0, port = 0;
                    // Modbus records carry their own model name, so the type combo is chosen by
                    // that name rather than by devType. The parsed port is not shown, because the
                    // Ethernet Modbus save takes the port from DevicePorts by name.
                    DeviceHelper.ParseModbusAddress(
                        this.deviceSetting.Address, out commType, out ipAddr, out port, out devTypeName, out addr, out interval, out timeout, out options_01, out options_02, out options_03);

                    SetDeviceTypeComboBoxBy(devTypeName);
                    this.tbAddress.Text = ipAddr;
                    this.tbModbusAddr.Text = addr.ToString();
                    this.cbModbusInterval.SelectedValue = interval;
                    this.tbModbusTimeout.Text = timeout.ToString();

                    // Shows the option boxes this model offers and checks the ones listed in the
                    // record.
                    this.SetModbusOptions(devTypeName, options_01, options_02, options_03);
                }
                else if (DeviceHelper.IsCustomDevice(devType))
                {
                    string ipAddr = null;
                    int portNo = 0;
                    // Custom records also carry the device name, which picks the combo entry.
                    // Their port goes into the general port box.
                    DeviceHelper.ParseCustomAddress(this.deviceSetting.Address, out commType, out ipAddr, out portNo, out devTypeName);
                    SetDeviceTypeComboBoxBy(devTypeName);
                    this.tbAddress.Text = ipAddr;
                    this.tbPortNo.Text = portNo.ToString();
                }
                else
                {
                    string ipAddr;
                    int portNo;
                    // Other Ethernet devices store only an IP and a port.
                    DeviceHelper.ParseAddress(this.deviceSetting.Address, out commType, out ipAddr, out portNo);
                    string name = DeviceHelper.GetDeviceTypeName(devType);
                    SetDeviceTypeComboBoxBy(name);
                    this.tbAddress.Text = ipAddr;
                    this.tbPortNo.Text = portNo.ToString();
                }
            }
            else if (commType == "Serial")
            {
                string commTypeSerial = null;
                int code = 0;
                int baudrate = 0;
                string parity = null;
                int stopPos = 0;
                // The Modbus and custom branches overwrite this with the name parsed from the
                // record. The plain branch selects the combo by this name.
                devTypeName = DeviceHelper.GetDeviceTypeName(devType);
                int addrssSerial = -1;

                // Modbus
                if (DeviceHelper.IsModbusDevice(devType))
                {
                    string options_01 = null, options_02 = null, options_03 = null;
                    int addr = 0, interval = 0, timeout = 0;
                    // A serial Modbus record holds the line settings plus the Modbus fields, with
                    // no IP or port.
                    DeviceHelper.ParseModbusAddress(
                        this.deviceSetting.Address, out commType, out commTypeSerial, out code, out baudrate, out parity, out stopPos, out devTypeName, out addr, out interval, out timeout, out options_01, out options_02, out options_03);
                    SetDeviceTypeComboBoxBy(devTypeName);
                    this.tbModbusAddr.Text = addr.ToString();
                    this.cbModbusInterval.SelectedValue = interval;
                    this.tbModbusTimeout.Text = timeout.ToString();

                    this.SetModbusOptions(devTypeName, options_01, options_02, options_03);
                }
                // Custom devices
                else if (DeviceHelper.IsCustomDevice(devType))
                {
                    DeviceHelper.ParseCustomAddress(this.deviceSetting.Address, out commType, out commTypeSerial, out code, out baudrate, out parity, out stopPos, out devTypeName);
                    SetDeviceTypeComboBoxBy(devTypeName);
                }
                else
                {
                    DeviceHelper.ParseAddress(this.deviceSetting.Address, out commType, out commTypeSerial, out code, out baudrate, out parity, out stopPos, out addrssSerial);
                    SetDeviceTypeComboBoxBy(devTypeName);
                }

                // Each SelectedValue must match an entry of its list: a serial type string, a code
                // from 1 to 20, a baud value, a parity token, and a stop value of 1 or 2. A value
                // outside its list leaves that combo with no selection.
                this.cbSerialCommunicationType.SelectedValue = commTypeSerial;
                this.cbSerialCode.SelectedValue = code;
                this.cbSerialBaudRate.SelectedValue = baudrate;
                this.cbSerialParity.SelectedValue = parity;
                this.cbSerialStopPosition.SelectedValue = stopPos;
                // -1 means no station address. Only the plain serial parse at 287 can set one.
                if (addrssSerial != -1)
                {
                    this.cbSerialAddress.SelectedValue = addrssSerial;
                }
            }
            else if (commType == "GPIB")
            {
                devTypeName = DeviceHelper.GetDeviceTypeName(devType);
                // GPIB records use the number field for the bus address. The host part is parsed
                // into ipAddr and then dropped, matching the empty host that ConvertFrameToData
                // writes.
                if (DeviceHelper.IsCustomDevice(devType))
                {
                    string ipAddr = null;
                    int gpibAddress = 0;
                    DeviceHelper.ParseCustomAddress(this.deviceSetting.Address, out commType, out ipAddr, out gpibAddress, out devTypeName);
                    SetDeviceTypeComboBoxBy(devTypeName);
                    this.cbGPIBAddress.SelectedValue = gpibAddress;
                }
                else
                {
                    string ipAddr;
                    int gpibAddress;
                    DeviceHelper.ParseAddress(this.deviceSetting.Address, out commType, out ipAddr, out gpibAddress);
                    SetDeviceTypeComboBoxBy(devTypeName);
                    this.cbGPIBAddress.SelectedValue = gpibAddress;
                }
            }
            else if (commType == "USB")
            {
                string ipAddr;
                int portNo;
                // USB uses tbAddress for its parameter text and tbPortNo for the number, the same
                // fields ConvertFrameToData reads back for USB.
                DeviceHelper.ParseAddress(this.deviceSetting.Address, out commType, out ipAddr, out portNo);
                string name = DeviceHelper.GetDeviceTypeName(devType);
                SetDeviceTypeComboBoxBy(name);
                this.tbAddress.Text = ipAddr;
                this.tbPortNo.Text = portNo.ToString();
            }

            // IsConfigable gets the numeric type and the name left in devTypeName; the layout code
            // applies the same test using the combo's current text.
            if ((DeviceHelper.IsConfigable(devType, devTypeName)) && (commType == "Ethernet"))
            {
                this.btnSetup.Visibility = Visibility.Visible;
            }
            else
            {
                this.btnSetup.Visibility = Visibility.Collapsed;
            }
            
            // Reset
            this.cbCommunicationType.SelectedValue = commType;

            // These fields are filled for every communication type, even when the grid that holds
            // them is hidden.
            this.tbUserName.Text = this.deviceSetting.UserName;
            this.tbUserID.Text = this.deviceSetting.UserID;
            this.pbPassword.Password = this.deviceSetting.Password;
            this.dpCheckTime.SelectedDate = this.deviceSetting.CheckTime;
            this.dpValidTime.SelectedDate = this.deviceSetting.ValidTime;
            this.tbComment.Text = this.deviceSetting.Comment;
            // In a custom format string, "/" and ":" are replaced by the current culture's date
            // and time separators, so the text shown can differ from machine to machine.
            this.tbCreatTime.Text = string.Format("{0:yyyy/MM/dd HH:mm:ss}", this.deviceSetting.CreateTime);

            // Reset button 
            this.tbDeviceName_TextChanged(this, null);
        }

        /// <summary>
        /// The reverse of ConvertDataToFrame. It reads the controls into deviceSetting and rebuilds
        /// Address with the DeviceHelper builder for the selected communication type and device
        /// family. Both save handlers call it before contacting the server, after saving copies of
        /// a few fields for rollback. The (int) casts on SelectedValue assume each of those combos
        /// has a selection.
        /// </summary>
        private void ConvertFrameToData()
        {
            string address = string.Empty;
            this.deviceSetting.Name = this.tbDeviceName.Text;
            // The numeric type is found from the display name and then stored as a numeric string,
            // which is the form ConvertDataToFrame reads with int.Parse.
            int deviceType = DeviceHelper.GetDeviceType(this.cbDeviceType.SelectedItem.ToString());
            this.deviceSetting.DeviceType = deviceType.ToString();
            // With no communication type, only the name and type are written. The address and
            // later fields keep their old values.
            if (this.cbCommunicationType.SelectedItem == null)
            {
                return;
            }

            // This is the token (Ethernet, Serial, GPIB or USB), not the localized label.
            string commType = this.cbCommunicationType.SelectedValue.ToString();
            // Serial
            if (commType == "Serial")
            {
                // These combos hold ints directly or through the baud dictionary's values, so the
                // unboxing casts match their item types.
                int code = (int)this.cbSerialCode.SelectedValue;
                // SelectedItem of the string list is the text itself, either RS-232C or
                // RS-422/RS-485.
                string commTypeSerial = this.cbSerialCommunicationType.SelectedItem.ToString();
                int baudrate = (int)this.cbSerialBaudRate.SelectedValue;
                string parity = this.cbSerialParity.SelectedValue.ToString();
                int stopPos = (int)this.cbSerialStopPosition.SelectedValue;

                // Only RS-422/RS-485 adds the station address to the serial record.
                if (commTypeSerial == "RS-422/RS-485")
                {
                    int addrss = (int)this.cbSerialAddress.SelectedValue;
                    address = DeviceHelper.MakeAddress(commType, commTypeSerial, code, baudrate, parity, stopPos, addrss);
                }
                else
                {
                    address = DeviceHelper.MakeAddress(commType, commTypeSerial, code, baudrate, parity, stopPos);
                }

                // Modbus and custom types replace the address built above with their own format.
                if (DeviceHelper.IsModbusDevice(deviceType))
                {
                    string name, options01, options02, options03;
                    int addr, timeout, interval;
                    // Reads the model name, address, interval, timeout and the labels of the
                    // checked, visible option boxes.
                    this.GetModbusDevicePara(out name, out addr, out interval, out timeout, out options01, out options02, out options03);

                    // The serial line settings are passed in together with the Modbus fields, so
                    // the record can be read back by the serial Modbus parser.
                    address = DeviceHelper.MakeModbusAddress(commType, commTypeSerial, code, baudrate, parity, stopPos,
                        name, addr, interval, timeout, options01, options02, options03);
                }
                else if (DeviceHelper.IsCustomDevice(deviceType))
                {
                    // Custom records store the display name, which ConvertDataToFrame later uses
                    // to select the type again.
                    string devTypeName = this.cbDeviceType.SelectedItem.ToString();
                    address = DeviceHelper.MakeCustomAddress(commType, commTypeSerial, code, baudrate, parity, stopPos, devTypeName);
                }

                this.deviceSetting.Address = address;
            }
            // LAN
            else if (commType == "Ethernet")
            {
                if (DeviceHelper.IsDAQWORXDevice(deviceType))
                {
                    // The IP is saved as typed. If the system number or port does not parse, it is
                    // saved as 0, because int.TryParse sets its out value to 0 on failure.
                    string ipAddr = this.tbAddress.Text;
                    int systemNo = 0;
                    int portNo = 0;

                    // None is stored as -1, matching the check at 208.
                    if (this.cbDAQWORXSystemNo.Text == "None")
                    {
                        systemNo = -1;
                    }
                    else
                    {
                        int.TryParse(this.cbDAQWORXSystemNo.Text, out systemNo);
                    }

                    int.TryParse(this.tbDAQWORXPortNo.Text, out portNo);
                    this.deviceSetting.Address = DeviceHelper.MakeDAQWORXAddress(commType, ipAddr, portNo, systemNo);
                }
                else if (DeviceHelper.IsModbusDevice(deviceType))
                {
                    string name, option01, option02, option03;
                    int addr, interval, timeout;
                    this.GetModbusDevicePara(out name, out addr, out interval, out timeout, out option01, out option02, out option03);

                    string ipAddr = this.tbAddress.Text;
                    // The Modbus Ethernet port comes from the DevicePorts table by device name,
                    // not from the port text box.
                    var portNo = DeviceHelper.DevicePorts[name];

                    // This overload takes an IP and a port instead of the serial line settings.
                    this.deviceSetting.Address = DeviceHelper.MakeModbusAddress(commType, ipAddr, portNo, name, addr, interval, timeout, option01, option02, option03);
                }
                else if (DeviceHelper.IsCustomDevice(deviceType))
                {
                    string customName = this.cbDeviceType.SelectedItem.ToString();
                    string ipAddr = this.tbAddress.Text;
                    int portNo = 0;
                    // Port text that does not parse is stored as 0.
                    int.TryParse(this.tbPortNo.Text, out portNo);

                    this.deviceSetting.Address = DeviceHelper.MakeCustomAddress(commType, ipAddr, portNo, customName);
                }
                else
                {
                    string ipAddr = this.tbAddress.Text;
                    var devname = this.cbDeviceType.SelectedItem.ToString();
                    var portNo = DeviceHelper.DevicePorts[devname];

                    int.TryParse(this.tbPortNo.Text, out portNo);
                    this.deviceSetting.Address = DeviceHelper.MakeAddress(commType, ipAddr, portNo);
                }

            }
            else if (commType == "GPIB")
            {
                if (DeviceHelper.IsCustomDevice(deviceType))
                {
                    var devname = this.cbDeviceType.SelectedItem.ToString();
                    // GPIB records pass an empty host and carry only the bus address.
                    this.deviceSetting.Address = DeviceHelper.MakeCustomAddress(commType, "", (int)cbGPIBAddress.SelectedValue, devname);
                }
                else
                {
                    this.deviceSetting.Address = DeviceHelper.MakeAddress(commType, "", (int)cbGPIBAddress.SelectedValue);
                }
            }
            else if (commType == "USB")
            {
                // For USB, tbAddress holds the parameter text rather than an IP. Port text that
                // does not parse becomes 0.
                string ipAddr = this.tbAddress.Text;
                int portNo = 0;
                int.TryParse(this.tbPortNo.Text, out portNo);
                this.deviceSetting.Address = DeviceHelper.MakeAddress(commType, ipAddr, portNo);
            }

            // Saved for every communication type, whether or not their grid is visible.
            this.deviceSetting.UserName = this.tbUserName.Text;
            this.deviceSetting.UserID = this.tbUserID.Text;
            this.deviceSetting.Password = this.pbPassword.Password;
            // An empty picker keeps the stored date.
            this.deviceSetting.CheckTime = this.dpCheckTime.SelectedDate ?? this.deviceSetting.CheckTime;
            this.deviceSetting.ValidTime = this.dpValidTime.SelectedDate ?? this.deviceSetting.ValidTime;
            this.deviceSetting.Comment = this.tbComment.Text;
            // CreateTime is reset to the current time on every save.
            this.deviceSetting.CreateTime = DateTime.Now;
        }

        /// <summary>
        /// An option counts only when its box is visible and checked; otherwise it is an empty
        /// string.
        /// </summary>
        private void GetModbusDevicePara(out string name, out int addr, out int interval, out int timeout, out string option01, out string option02, out string option03)
        {
            // The combo's display text is the model name. MakeModbusAddress stores it, and the
            // Ethernet save also uses it as the key into DevicePorts.
            name = this.cbDeviceType.SelectedItem.ToString();
            // The interval is unboxed from SelectedValue, so cbModbusInterval needs a selection.
            // Address and timeout text that does not parse becomes 0.
            interval = (int)this.cbModbusInterval.SelectedValue;
            int.TryParse(this.tbModbusAddr.Text, out addr);
            int.TryParse(this.tbModbusTimeout.Text, out timeout);

            if ((this.cbOption01.Visibility == Visibility.Visible) && (this.cbOption01.IsChecked.Value))
            {
                // The saved option is the box's label, the same text SetModbusOptions compares
                // against when loading.
                option01 = this.cbOption01.Content as string;
            }
            else
            {
                option01 = "";
            }

            if ((this.cbOption02.Visibility == Visibility.Visible) && (this.cbOption02.IsChecked.Value))
            {
                option02 = this.cbOption02.Content as string;
            }
            else
            {
                option02 = "";
            }

            if ((this.cbOption03.Visibility == Visibility.Visible) && (this.cbOption03.IsChecked.Value))
            {
                option03 = this.cbOption03.Content as string;
            }
            else
            {
                option03 = "";
            }
        }
        #endregion

        #region - Private Methods -
        /// <summary>
        /// Same parsing as ConvertDataToFrame, but driven by the communication type currently
        /// selected and an address passed in. There is no USB branch, and the Setup button is not
        /// updated here.
        /// </summary>
        private void SetCommAddressToFrame(int devType, string address)
        {
            {
                // Without a communication type there is nothing to write into, so the default
                // address is dropped.
                if (this.cbCommunicationType.SelectedItem == null)
                {
                    return;
                }

                // Unlike in ConvertDataToFrame, the branch comes from the combo and not from the
                // address token, so the address must have been built for this type. The parsers
                // still overwrite the local commType.
                string commType = this.cbCommunicationType.SelectedValue.ToString();
                // Ethernet
                if (commType == "Ethernet")
                {
                    if (DeviceHelper.IsDAQWORXDevice(devType))
                    {
                        string ipAddr = null;
                        int portNo = 0, systemNo = 0;
                        // The DAQWORX default supplies the IP, port and system number, and the
                        // type name comes from devType.
                        DeviceHelper.ParseDAQWORXAddress(address, out commType, out ipAddr, out portNo, out systemNo);

                        string name = DeviceHelper.GetDeviceTypeName(devType);
                        SetDeviceTypeComboBoxBy(name);
                        this.tbAddress.Text = ipAddr;
                        this.tbDAQWORXPortNo.Text = portNo.ToString();
                        // Here the system number is set through SelectedValue, while
                        // ConvertDataToFrame sets the text.
                        this.cbDAQWORXSystemNo.SelectedValue = systemNo;
                        return;
                    }
                    else if (DeviceHelper.IsModbusDevice(devType))
                    {
                        string ipAddr = null;
                        string name = null, options_01 = null, options_02 = null, options_03 = null;
                        int addr = 0, interval = 0, timeout = 0, port = 0;
                        DeviceHelper.ParseModbusAddress(
                            address, out commType, out ipAddr, out port, out name, out addr, out interval, out timeout, out options_01, out options_02, out options_03);

                        // SetDeviceTypeComboBoxBy changes the selection only when the parsed name
                        // differs from the one already selected. A name missing from the list
                        // selects index 0.
                        SetDeviceTypeComboBoxBy(name);
                        this.tbAddress.Text = ipAddr;
                        this.tbModbusAddr.Text = addr.ToString();
                        this.cbModbusInterval.SelectedValue = interval;
                        this.tbModbusTimeout.Text = timeout.ToString();

                        this.SetModbusOptions(name, options_01, options_02, options_03);
                        return;
                    }
                    else if (DeviceHelper.IsCustomDevice(devType))
                    {
                        string customName = null;
                        string ipAddr = null;
                        int portNo = 0;
                        // Custom defaults provide an IP, a port and the custom name.
                        DeviceHelper.ParseCustomAddress(address, out commType, out ipAddr, out portNo, out customName);
                        SetDeviceTypeComboBoxBy(customName);
                        this.tbAddress.Text = ipAddr;
                        this.tbPortNo.Text = portNo.ToString();
                        return;
                    }
                    else
                    {
                        string ipAddr;
                        int portNo;
                        // Other Ethernet types take only the IP and port from the default.
                        DeviceHelper.ParseAddress(address, out commType, out ipAddr, out portNo);
                        string devName = DeviceHelper.GetDeviceTypeName(devType);
                        SetDeviceTypeComboBoxBy(devName);
                        this.tbAddress.Text = ipAddr;
                        this.tbPortNo.Text = portNo.ToString();
                        return;
                    }
                }
                else if (commType == "Serial")
                {
                    string commTypeSerial = null;
                    int code = 0;
                    int baudrate = 0;
                    string parity = null;
                    int stopPos = 0;
                    // Used only by the plain serial branch. The Modbus and custom branches select
                    // the type by the name parsed from the address.
                    string devTypeName = DeviceHelper.GetDeviceTypeName(devType);
                    int nAddr = -1;

                    // Modbus
                    if (DeviceHelper.IsModbusDevice(devType))
                    {
                        string name = null, options_01 = null, options_02 = null, options_03 = null;
                        int addr = 0, interval = 0, timeout = 0;
                        DeviceHelper.ParseModbusAddress(
                            address, out commType, out commTypeSerial, out code, out baudrate, out parity, out stopPos, out name, out addr, out interval, out timeout, out options_01, out options_02, out options_03);

                        SetDeviceTypeComboBoxBy(name);
                        this.tbModbusAddr.Text = addr.ToString();
                        this.cbModbusInterval.SelectedValue = interval;
                        this.tbModbusTimeout.Text = timeout.ToString();

                        this.SetModbusOptions(name, options_01, options_02, options_03);
                    }
                    // Custom devices
                    else if (DeviceHelper.IsCustomDevice(devType))
                    {
                        string customName = null;
                        DeviceHelper.ParseCustomAddress(address, out commType, out commTypeSerial, out code, out baudrate, out parity, out stopPos, out customName);
                        SetDeviceTypeComboBoxBy(customName);
                    }
                    else
                    {
                        DeviceHelper.ParseAddress(address, out commType, out commTypeSerial, out code, out baudrate, out parity, out stopPos, out nAddr);
                        SetDeviceTypeComboBoxBy(devTypeName);
                    }


                    // Written for all three serial families from the values the chosen parser
                    // produced.
                    this.cbSerialCommunicationType.SelectedValue = commTypeSerial;
                    this.cbSerialCode.SelectedValue = code;
                    this.cbSerialBaudRate.SelectedValue = baudrate;
                    this.cbSerialParity.SelectedValue = parity;
                    this.cbSerialStopPosition.SelectedValue = stopPos;
                    if (nAddr != -1)
                    {
                        this.cbSerialAddress.SelectedValue = nAddr;
                    }
                    return;
                }
                else if (commType == "GPIB")
                {
                    // As in ConvertDataToFrame, the host part parsed for GPIB is not shown; only
                    // the bus address is.
                    string devTypeName = DeviceHelper.GetDeviceTypeName(devType);
                    if (DeviceHelper.IsCustomDevice(devType))
                    {
                        string ipAddr = null;
                        int gpibAddress = 0;
                        DeviceHelper.ParseCustomAddress(address, out commType, out ipAddr, out gpibAddress, out devTypeName);
                        SetDeviceTypeComboBoxBy(devTypeName);
                        this.cbGPIBAddress.SelectedValue = gpibAddress;
                    }
                    else
                    {
                        string ipAddr;
                        int gpibAddress;
                        DeviceHelper.ParseAddress(address, out commType, out ipAddr, out gpibAddress);
                        SetDeviceTypeComboBoxBy(devTypeName);
                        this.cbGPIBAddress.SelectedValue = gpibAddress;
                    }
                }
            }
        }

        /// <summary>
        /// Up to three options come from GetModbusOptions. A box is checked when its label equals
        /// any of the three stored values, in any order. Unused boxes are Hidden so the row keeps
        /// its layout.
        /// </summary>
        private void SetModbusOptions(string name, string option01, string option02, string option03)
        {
            // GetModbusOptions may return null or fewer than three labels, and each box is handled
            // on its own. For example, two labels fill boxes one and two and hide box three.
            string[] opts = DeviceHelper.GetModbusOptions(name);
            if ((opts != null) && (opts.Length > 0))
            {
                this.cbOption01.Content = opts[0];
                this.cbOption01.Visibility = Visibility.Visible;
                // A stored option matches by exact text. Boxes whose label is not among the three
                // stored values are unchecked.
                this.cbOption01.IsChecked = (opts[0] == option01 || opts[0] == option02 || opts[0] == option03);
            }
            else
            {
                // A hidden box keeps its old IsChecked value. GetModbusDevicePara saves only boxes
                // that are Visible, so the stale check is not saved.
                this.cbOption01.Content = "";
                this.cbOption01.Visibility = Visibility.Hidden;
            }

            if ((opts != null) && (opts.Length > 1))
            {
                this.cbOption02.Content = opts[1];
                this.cbOption02.Visibility = Visibility.Visible;
                this.cbOption02.IsChecked = (opts[1] == option01 || opts[1] == option02 || opts[1] == option03);
            }
            else
            {
                this.cbOption02.Content = "";
                this.cbOption02.Visibility = Visibility.Hidden;
            }

            if ((opts != null) && (opts.Length > 2))
            {
                this.cbOption03.Content = opts[2];
                this.cbOption03.Visibility = Visibility.Visible;
                this.cbOption03.IsChecked = (opts[2] == option01 || opts[2] == option02 || opts[2] == option03);
            }
            else
            {
                this.cbOption03.Content = "";
                this.cbOption03.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Matches on ID only. If several entries share an ID, the first in list order is used.
        /// </summary>
        private void LoadDeviceSetting(long id, out DeviceSetting setting)
        {
            // The device list is searched first, then the oscilloscope list. Null from both makes
            // Open close the panel.
            setting = this.dataModel.ServerDataModel.DeviceList.Where(device => device.ID == id).FirstOrDefault();
            if (setting == null)
            {
                setting = this.dataModel.ServerDataModel.OsciloscopeDeviceList.Where(device => device.ID == id).FirstOrDefault();
            }
        }

        /// <summary>
        /// Builds the default record for Create mode. The ID is not assigned here; after AddDevice
        /// succeeds, OnSave writes the server's ID into the node.
        /// </summary>
        private DeviceSetting CreateDeviceSetting(Node node)
        {
            // New settings start as an Ethernet Modbus entry. The address is built by
            // MakeModbusAddress from the literals given, and the user then edits it.
            var deviceType = Convert.ToInt32(DeviceHelper.DeviceType.Modbus);
            var address = DeviceHelper.MakeModbusAddress(
                "Ethernet", "192.168.1.100", 34434,
                "YOKOGAWA-GM10", 1, 1000, 10000, "", "", "");

            DeviceSetting setting = new DeviceSetting();
            setting.Type = (long)NodeType.Device;
            // Parent ID and parent type are copied from the node, so the new device is placed
            // under the same parent.
            setting.ParentID = node.ParentID;
            setting.ParentType = node.ParentType;
            setting.DisplayName = "";
            setting.Name = "Device";
            setting.CreateTime = DateTime.Now;
            setting.UpdateTime = DateTime.Now;
            setting.OwnerID = 1;
            setting.Guid = Guid.NewGuid();

            setting.DeviceType = deviceType.ToString();
            setting.Address = address;
            setting.UserName = "admin";
            setting.UserID = "";
            setting.Password = "";
            setting.SerialNo = "";
            setting.CheckTime = DateTime.Now;
            setting.ValidTime = DateTime.Now.AddYears(1);
            setting.Comment = "";
            setting.Status = 0;
            // Starts with an empty channel list.
            setting.Channels = new System.Collections.ObjectModel.ObservableCollection<DeviceChannelSetting>();
            // Together with 734 this gives a default validity of one year minus one day, the same
            // span OnSelectDateChanged applies.
            setting.ValidTime = setting.ValidTime.AddDays(-1);
            return setting;
        }

        /// <summary>
        /// Falls back to index 0 when no item matches. A changed index raises OnDeviceTypeChanged.
        /// </summary>
        private void SetDeviceTypeComboBoxBy(string devTypeName)
        {
            int selected = 0;
            for (int i = 0; i < this.cbDeviceType.Items.Count; i++)
            {
                // Compares each item's ToString text, the same text other methods read back
                // through SelectedItem.ToString(). The match is exact and case-sensitive.
                if (this.cbDeviceType.Items[i].ToString() == devTypeName)
                {
                    selected = i;
                    break;
                }
            }

            this.cbDeviceType.SelectedIndex = selected;
        }
        #endregion

        #region - Event handlers -
        /// <summary>
        /// Runs when the communication type changes. With no device type selected, the DAQWORX rule
        /// is skipped and SetUIByDeviceAndCommunication returns early.
        /// </summary>
        private void OnCommunicationTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.cbDeviceType.SelectedItem != null &&
                DeviceHelper.IsDAQWORXDevice(DeviceHelper.GetDeviceType(this.cbDeviceType.SelectedItem.ToString())))
            {
                // DAQWORX devices are held to Ethernet. Setting SelectedValue re-enters this
                // handler through SelectionChanged.
                this.cbCommunicationType.SelectedValue = "Ethernet";
            }

            // Lays out the controls after any forced change, using whatever the combo now holds.
            this.SetUIByDeviceAndCommunication();
        }

        /// <summary>
        /// Applies the rules of the newly chosen device type. It forces the connection the type
        /// needs, builds that type's default address for the current connection, writes it into the
        /// fields, and lays out again.
        /// </summary>
        private void OnDeviceTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Expects exactly one added item. The selected name is both looked up as a type and
            // passed on as the device name.
            string selectedName = e.AddedItems[0].ToString();
            // The name selected is turned into the numeric type used by the DeviceHelper family
            // tests.
            int devType = DeviceHelper.GetDeviceType(e.AddedItems[0].ToString());

            // A type of 0 skips the forced connection and the default-address reset; only the
            // layout is refreshed.
            if (devType != 0)
            {
                if (DeviceHelper.IsDAQWORXDevice(devType))
                {
                    // Forcing Ethernet here keeps DAQWORX on Ethernet even when the user had
                    // Serial, GPIB or USB selected.
                    this.cbCommunicationType.SelectedValue = "Ethernet";
                }
                else if (DeviceHelper.IsCustomDevice(devType))
                {
                    // When no entry matches, FirstOrDefault gives the default entry, whose devName
                    // is null. The devName checks here stand in for a not-found test. A negative
                    // portNo marks an entry that is reached over Serial.
                    var modbusInfo = DeviceHelper.ModbusDevices.Where(d => d.description.devName == selectedName).FirstOrDefault();
                    if ((modbusInfo.description.devName != null) && (modbusInfo.portNo < 0))
                    {
                        this.cbCommunicationType.SelectedValue = "Serial";
                    }

                    // Entries whose options01 is SyreLio reuse the port field for a sample
                    // rate, so only its label changes.
                    if ((modbusInfo.description.devName != null) && (modbusInfo.description.options01 == "SyreLio"))
                    {
                        this.lbPortNo.Content = Resource.IDS_SampleRate;
                    }
                    else
                    {
                        // Every other custom entry, and any name not found, shows the normal port
                        // label.
                        this.lbPortNo.Content = Resource.IDS_PortNo;
                    }
                }
                else if (devType == (int)DeviceHelper.DeviceType.PICO2000)
                {
                    this.cbCommunicationType.SelectedValue = "USB";
                    // The USB parameter text must be in tbAddress before line 804, because
                    // MakeDefaultAddress reads the current tbAddress text.
                    this.tbAddress.Text = "100k;A|Y|DC|5V|0;B|Y|DC|5V|0;C|Y|DC|5V|0;D|Y|DC|5V|0";
                }

                // Uses the communication type as possibly forced above, so the forcing steps must
                // come first.
                string address = DeviceHelper.MakeDefaultAddress(this.cbCommunicationType.SelectedValue.ToString(), devType, selectedName, this.tbAddress.Text);
                // Default
                SetCommAddressToFrame(devType, address);

            }

            // Runs for type 0 as well, so the layout always follows the new selection.
            this.SetUIByDeviceAndCommunication();
        }

        /// <summary>
        /// Shows the station-address row for RS-422/RS-485 and hides it for RS-232C, and holds
        /// Modbus devices to RS-232C.
        /// </summary>
        private void OnSerialCommunicationTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            string commType = this.cbCommunicationType.SelectedValue.ToString();

            // Does nothing until both a device type and a serial type are selected.
            if ((this.cbDeviceType.SelectedItem == null) || (this.cbSerialCommunicationType.SelectedItem == null))
            {
                return;
            }
            
            // RS-232C only for modbus
            if (DeviceHelper.IsModbusDevice(DeviceHelper.GetDeviceType(this.cbDeviceType.SelectedItem.ToString())))
            {
                // Modbus devices are held to RS-232C. Setting SelectedItem re-enters this handler.
                this.cbSerialCommunicationType.SelectedItem = "RS-232C";
            }
            
            // The row is sized only while Serial is the connection; for the other connections
            // gridSerial is hidden anyway.
            if (commType == "Serial")
            {
                // Row 5 of gridSerial holds the station address: 33 px for RS-422/RS-485, 0 px
                // otherwise.
                if (e.AddedItems[0].ToString() == "RS-422/RS-485")
                {
                    this.cbSerialAddress.Visibility = Visibility.Visible;
                    this.lbSerialAddress.Visibility = Visibility.Visible;
                    this.gridSerial.RowDefinitions[5].Height = new GridLength(33, GridUnitType.Pixel);
                }
                else
                {
                    this.cbSerialAddress.Visibility = Visibility.Collapsed;
                    this.lbSerialAddress.Visibility = Visibility.Collapsed;
                    this.gridSerial.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
                }
            }
        }

        /// <summary>
        /// Shows one connection group, sizes rows 3 and 4 of grid1 for the selected communication
        /// type and device family, and then sets the Setup button. It returns without changes until
        /// both combos have a selection.
        /// </summary>
        private void SetUIByDeviceAndCommunication()
        {
            if (this.cbDeviceType.SelectedItem == null)
            {
                return;
            }

            int devType = DeviceHelper.GetDeviceType(this.cbDeviceType.SelectedValue.ToString());

            if (this.cbCommunicationType.SelectedItem == null)
            {
                return;
            }

            string commType = this.cbCommunicationType.SelectedValue.ToString();
            if (commType == "Serial")
            {
                this.gridSerial.Visibility = Visibility.Visible;
                this.lbAddress.Visibility = Visibility.Collapsed;
                this.lbUsbParam.Visibility = Visibility.Collapsed;
                this.tbAddress.Visibility = Visibility.Collapsed;
                // Row 3 of grid1 is the address row. It collapses to 0 px for Serial and GPIB,
                // which have no address text.
                this.grid1.RowDefinitions[3].Height = new GridLength(0, GridUnitType.Pixel);
                this.gridDAQWORX.Visibility = Visibility.Collapsed;
                this.gridLogin.Visibility = Visibility.Collapsed;
                this.gridGPIB.Visibility = Visibility.Collapsed;
                // Row 4 heights follow the number of 33 px rows shown. Serial is 6 × 33 = 198 with
                // the station-address row, and 5 × 33 = 165 for Modbus without it, with gridModbus
                // placed in the Auto row 5 below.
                this.grid1.RowDefinitions[4].Height = new GridLength(198, GridUnitType.Pixel);
                // Serial Modbus is fixed to RS-232C and hides the station address, whatever was
                // chosen before, and shows the Modbus group in its place.
                if (DeviceHelper.IsModbusDevice(devType))
                {
                    this.cbSerialCommunicationType.IsEnabled = false;
                    this.cbSerialCommunicationType.SelectedItem = "RS-232C";
                    this.cbSerialAddress.Visibility = Visibility.Collapsed;
                    this.lbSerialAddress.Visibility = Visibility.Collapsed;
                    this.gridSerial.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
                    this.gridModbus.Visibility = Visibility.Visible;
                    this.grid1.RowDefinitions[4].Height = new GridLength(165, GridUnitType.Pixel);
                }
                else
                {
                    // Non-Modbus serial devices can use either serial type. The station-address
                    // row follows the current choice, 33 px for RS-422/RS-485 and 0 px for
                    // RS-232C.
                    this.cbSerialCommunicationType.IsEnabled = true;
                    if (this.cbSerialCommunicationType.SelectedItem.ToString() == "RS-232C")
                    {
                        this.cbSerialAddress.Visibility = Visibility.Collapsed;
                        this.lbSerialAddress.Visibility = Visibility.Collapsed;
                        this.gridSerial.RowDefinitions[5].Height = new GridLength(0, GridUnitType.Pixel);
                    }
                    else
                    {
                        this.cbSerialAddress.Visibility = Visibility.Visible;
                        this.lbSerialAddress.Visibility = Visibility.Visible;
                        this.gridSerial.RowDefinitions[5].Height = new GridLength(33, GridUnitType.Pixel);
                    }
                    this.gridModbus.Visibility = Visibility.Collapsed;
                    this.grid1.RowDefinitions[4].Height = new GridLength(198, GridUnitType.Pixel);
                }
            }
            else if (commType == "Ethernet")
            {
                // Row 4 starts at 198 px and each device branch below then sets its own height.
                this.grid1.RowDefinitions[4].Height = new GridLength(198, GridUnitType.Pixel);
                this.gridSerial.Visibility = Visibility.Collapsed;
                this.gridGPIB.Visibility = Visibility.Collapsed;
                this.lbAddress.Visibility = Visibility.Visible;
                // lbUsbParam shares the row 3 cell with lbAddress. Hidden keeps the cell's layout
                // while the Address label shows.
                this.lbUsbParam.Visibility = Visibility.Hidden;
                this.tbAddress.Visibility = Visibility.Visible;
                this.grid1.RowDefinitions[3].Height = new GridLength(33, GridUnitType.Pixel);
                // DAQWORX shows its own group in place of the login and Modbus groups.
                if (DeviceHelper.IsDAQWORXDevice(devType))
                {
                    this.gridLogin.Visibility = Visibility.Collapsed;
                    this.gridModbus.Visibility = Visibility.Collapsed;
                    this.gridDAQWORX.Visibility = Visibility.Visible;
                    this.gridLogin.Visibility = Visibility.Collapsed;
                    // DAQWORX shows 3 rows: 3 × 33 = 99.
                    this.grid1.RowDefinitions[4].Height = new GridLength(99, GridUnitType.Pixel);
                }
                else if (DeviceHelper.IsModbusDevice(devType))
                {
                    this.gridModbus.Visibility = Visibility.Visible;
                    this.gridDAQWORX.Visibility = Visibility.Collapsed;
                    this.gridLogin.Visibility = Visibility.Collapsed;
                    // Ethernet Modbus has nothing in row 4; its fields are in gridModbus in row 5.
                    this.grid1.RowDefinitions[4].Height = new GridLength(0, GridUnitType.Pixel);
                }
                else
                {
                    this.gridModbus.Visibility = Visibility.Collapsed;
                    this.gridDAQWORX.Visibility = Visibility.Collapsed;
                    this.gridLogin.Visibility = Visibility.Visible;
                    // The login grid has 4 rows: 4 × 33 = 132.
                    this.grid1.RowDefinitions[4].Height = new GridLength(132, GridUnitType.Pixel);
                }
            }
            else if (commType == "GPIB")
            {
                // GPIB does not set the row 4 height, so it keeps the height from the previous
                // layout.
                this.gridSerial.Visibility = Visibility.Collapsed;
                this.gridGPIB.Visibility = Visibility.Visible;
                this.lbAddress.Visibility = Visibility.Collapsed;
                this.lbUsbParam.Visibility = Visibility.Collapsed;
                this.tbAddress.Visibility = Visibility.Collapsed;
                this.grid1.RowDefinitions[3].Height = new GridLength(0, GridUnitType.Pixel);

                this.gridLogin.Visibility = Visibility.Collapsed;
                this.gridModbus.Visibility = Visibility.Collapsed;
                this.gridDAQWORX.Visibility = Visibility.Collapsed;
                this.gridLogin.Visibility = Visibility.Collapsed;
            }
            else if (commType == "USB")
            {
                // USB shows tbAddress under the USB parameter label, with the Address label Hidden
                // in the same cell, and a 132 px login row.
                this.grid1.RowDefinitions[4].Height = new GridLength(198, GridUnitType.Pixel);
                this.gridSerial.Visibility = Visibility.Collapsed;
                this.gridGPIB.Visibility = Visibility.Collapsed;
                this.lbAddress.Visibility = Visibility.Hidden;
                this.lbUsbParam.Visibility = Visibility.Visible;
                this.tbAddress.Visibility = Visibility.Visible;
                this.grid1.RowDefinitions[3].Height = new GridLength(33, GridUnitType.Pixel);
                this.gridModbus.Visibility = Visibility.Collapsed;
                this.gridDAQWORX.Visibility = Visibility.Collapsed;
                this.gridLogin.Visibility = Visibility.Visible;
                this.grid1.RowDefinitions[4].Height = new GridLength(132, GridUnitType.Pixel);
            }

            // The Setup button shows only for configurable types over Ethernet, the same rule
            // ConvertDataToFrame applies.
            if ((DeviceHelper.IsConfigable(devType, this.cbDeviceType.SelectedItem.ToString())) && (commType == "Ethernet"))
            {
                this.btnSetup.Visibility = Visibility.Visible;
            }
            else
            {
                this.btnSetup.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only asks the host to close. Nothing is saved and deviceSetting is left as it is.
        /// </summary>
        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (this.panelEvent != null) { this.panelEvent(this, WorkPanelEventType.Close, null); }
        }

        /// <summary>
        /// Saves for Create and Edit. It writes the form into deviceSetting, then calls the server
        /// on a BackgroundWorker so the UI thread stays free while the busy indicator shows. The
        /// completion handler reports to the host or rolls back. Unlike OnUpdateSave, it does not
        /// test hasSameDevice.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Name, address and both dates are captured before ConvertFrameToData overwrites them,
            // so a failed save can put them back. User fields, password, comment and CreateTime
            // are not captured and keep the form values after a failure.
            string name = this.deviceSetting.Name;
            string address = this.deviceSetting.Address;
            DateTime checkTime = this.deviceSetting.CheckTime;
            DateTime validTime = this.deviceSetting.ValidTime;
            this.ConvertFrameToData();

            var bg = new BackgroundWorker();

            // The busy indicator is optional and is used only when the main window implements
            // IBusyIndicator.
            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowBusyIndicator();
            }

            bg.DoWork += new DoWorkEventHandler(
                (s, args) =>
                {
                    // Execute runs the action with a service client and returns a result. It is
                    // stored in Result, and the completion handler reads it as an ErrorCode.
                    args.Result = TestServiceExecutor.Execute(
                        new Action<TestServiceClient>(
                            (client) =>
                            {
                                if (this.dataModel.PanelMode == WorkPanelMode.Create)
                                {
                                    // Adding a device gets a six-minute operation timeout for this
                                    // call only. The client's previous timeout is put back
                                    // afterwards.
                                    var orgTime = client.InnerChannel.OperationTimeout;
                                    // new TimeSpan(0, 6, 0) is 0 hours, 6 minutes and 0 seconds.
                                    client.InnerChannel.OperationTimeout = new TimeSpan(0, 6, 0);
                                    long deviceID;
                                    // AddDevice returns the new device's ID through its out
                                    // parameter.
                                    client.AddDevice(this.deviceSetting, out deviceID);
                                    // The server-assigned ID is written into the node, so the New
                                    // event raised on completion carries it.
                                    this.dataModel.Node.ID = deviceID;
                                    client.InnerChannel.OperationTimeout = orgTime;
                                }
                                else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                                {
                                    // Edit mode sends the setting through UpdateDeviceInfo with
                                    // the client's current timeout.
                                    client.UpdateDeviceInfo(this.deviceSetting);
                                }
                            }));
                });

            bg.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                (s, args) =>
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideBusyIndicator();
                    }

                    // Result holds the ErrorCode returned by TestServiceExecutor.Execute. Only
                    // NoError raises the panel event; any other code restores the captured fields
                    // and shows the error.
                    ErrorCode result = (ErrorCode)args.Result;
                    if (result == ErrorCode.NoError)
                    {
                        if (this.panelEvent != null)
                        {
                            // Create mode reports CreateSave with the node that now holds the new
                            // ID. Any other mode reports EditSave.
                            this.panelEvent(this, (this.dataModel.PanelMode == WorkPanelMode.Create) ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave, this.dataModel.Node);
                        }
                    }
                    else
                    {
                        this.deviceSetting.Name = name;
                        this.deviceSetting.Address = address;
                        this.deviceSetting.CheckTime = checkTime;
                        this.deviceSetting.ValidTime = validTime;

                        MessageDialog.ShowError(Application.Current.MainWindow, result);
                    }
                });

            bg.RunWorkerAsync();
        }

        /// <summary>
        /// The second save path. It refuses duplicate names, converts the form as OnSave does, and
        /// in Edit mode sends the setting with UpdateDevice. Success always reports EditSave,
        /// whatever the mode, and failure restores the same four fields as OnSave.
        /// </summary>
        private void OnUpdateSave(object sender, RoutedEventArgs e)
        {
            // hasSameDevice is set by tbDeviceName_TextChanged. The save is refused before
            // deviceSetting is touched.
            if (this.hasSameDevice)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.InvalidDeviceName);
                return;
            }

            // Copies taken before ConvertFrameToData so that a failed call can put them back.
            string name = this.deviceSetting.Name;
            string address = this.deviceSetting.Address;
            DateTime checkTime = this.deviceSetting.CheckTime;
            DateTime validTime = this.deviceSetting.ValidTime;
            this.ConvertFrameToData();

            var bg = new BackgroundWorker();

            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowBusyIndicator();
            }

            bg.DoWork += new DoWorkEventHandler(
                (s, args) =>
                {
                    args.Result = TestServiceExecutor.Execute(
                        new Action<TestServiceClient>(
                            (client) =>
                            {
                                // Only Edit mode reaches the server here, through UpdateDevice
                                // with the same temporary six-minute timeout. OnSave in Edit mode
                                // calls UpdateDeviceInfo instead, with the default timeout.
                                if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                                {
                                    var orgTime = client.InnerChannel.OperationTimeout;
                                    client.InnerChannel.OperationTimeout = new TimeSpan(0, 6, 0);
                                    // Runs with the six-minute timeout set just before it; the old
                                    // timeout is put back after it returns.
                                    client.UpdateDevice(this.deviceSetting);
                                    client.InnerChannel.OperationTimeout = orgTime;
                                }
                            }));
                });

            bg.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                (s, args) =>
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideBusyIndicator();
                    }

                    ErrorCode result = (ErrorCode)args.Result;
                    if (result == ErrorCode.NoError)
                    {
                        if (this.panelEvent != null)
                        {
                            // Reports EditSave in every mode, because this path has no Create
                            // branch.
                            this.panelEvent(this, WorkPanelEventType.EditSave, this.dataModel.Node);
                        }
                    }
                    else
                    {
                        this.deviceSetting.Name = name;
                        this.deviceSetting.Address = address;
                        this.deviceSetting.CheckTime = checkTime;
                        this.deviceSetting.ValidTime = validTime;
                        MessageDialog.ShowError(Application.Current.MainWindow, result);
                    }
                });

            bg.RunWorkerAsync();
        }

        /// <summary>
        /// Runs when the name text changes and is also called directly from ConvertDataToFrame. It
        /// reads only the text box and the two lists, never its arguments, and needs dataModel and
        /// deviceSetting to be set.
        /// </summary>
        private void tbDeviceName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The match is exact and case-sensitive. It skips this setting's own ID and covers
            // both the device list and the oscilloscope list.
            DeviceSetting sameDevice = this.dataModel.ServerDataModel.DeviceList.Where(
                    d => ((d.Name == this.tbDeviceName.Text) && (d.ID != this.deviceSetting.ID))).FirstOrDefault();
            DeviceSetting sameDeviceOsci = this.dataModel.ServerDataModel.OsciloscopeDeviceList.Where(
                   d => ((d.Name == this.tbDeviceName.Text) && (d.ID != this.deviceSetting.ID))).FirstOrDefault();

            // The name counts as unique only when neither list has another device with it.
            if ((sameDevice == null) && (sameDeviceOsci == null))
            {
                // Both status images come from the first merged resource dictionary of the
                // application. The keys check_ok_16 and check_wrong_16 must live there as
                // ImageBrush resources, or the cast and lookup fail.
                this.imageName.Source = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["check_ok_16"]).ImageSource;
                // Clearing the flag here lets OnUpdateSave go ahead.
                this.hasSameDevice = false;
            }
            else
            {
                this.imageName.Source = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["check_wrong_16"]).ImageSource;
                this.hasSameDevice = true;
            }

            // Both save buttons need a non-empty name that no other device uses.
            this.btnOK.IsEnabled = (this.tbDeviceName.Text.Length > 0) && !this.hasSameDevice;
            this.btnUpdateOK.IsEnabled = (this.tbDeviceName.Text.Length > 0) && !this.hasSameDevice;
        }

        /// <summary>
        /// Keeps the valid date after the check date whenever either picker changes. If setting
        /// dpValidTime calls this handler again, the new date is already later than the check date,
        /// so the second pass changes nothing.
        /// </summary>
        private void OnSelectDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing is checked while either picker is empty. ConvertFrameToData keeps the stored
            // date for an empty picker.
            if ((this.dpCheckTime.SelectedDate == null) || (this.dpValidTime.SelectedDate == null))
            {
                return;
            }

            // SelectedDate is checked for null above, so reading .Value is safe from this point.
            DateTime fromTime = this.dpCheckTime.SelectedDate.Value;
            DateTime toTime = this.dpValidTime.SelectedDate.Value;
            // Equal dates count as invalid too. The valid date becomes the check date plus one
            // year minus one day. For example, a check date of the 1st of a month gives the last
            // day of the previous month one year later.
            if (fromTime >= toTime)
            {
                toTime = fromTime.AddYears(1);
                toTime = toTime.AddDays(-1);
                this.dpValidTime.SelectedDate = toTime;
            }
        }

        private void OnSetup(object sender, RoutedEventArgs e)
        {
            int devType = DeviceHelper.GetDeviceType(this.cbDeviceType.SelectedItem.ToString());

            if (DeviceHelper.IsCustomDevice(devType))
            {
                // A name missing from ModbusDevices gives the default entry, whose devName is
                // null, so nothing is opened.
                var modbusInfo = DeviceHelper.ModbusDevices.Where(d => d.description.devName == this.cbDeviceType.SelectedItem.ToString()).FirstOrDefault();
                if ((modbusInfo.description.devName != null) && (modbusInfo.description.devName.Length > 0))
                {
                    string url = modbusInfo.description.options02;
                    if (url.ToLower().StartsWith("http://"))
                    {
                        // string.Format puts the tbAddress text wherever {0} appears. Other
                        // placeholders or stray braces in options02 make Format throw.
                        url = string.Format(url, this.tbAddress.Text);
                        LaunchWeb(url);
                    }
                    else
                    {
                        string path = string.Format(url, this.tbAddress.Text);
                        LaunchExe(path);
                    }
                }
            }
            else
            {
                // Non-custom devices open the device's own web page at the entered address.
                string url = string.Format("http://{0}/", this.tbAddress.Text);
                LaunchWeb(url);
            }
        }

        /// <summary>
        /// Starts iexplore.exe with the URL as its argument, so the page opens in that browser and
        /// not in the system default.
        /// </summary>
        private void LaunchWeb(string url)
        {
            try
            {
                // Any failure to start the browser is reported as FileOpenFailed, naming the
                // browser executable.
                Process.Start("iexplore.exe", url);
            }
            catch (Exception)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.FileOpenFailed, "iexplore.exe");
            }
        }

        /// <summary>
        /// The whole formatted text is the file to start; no separate arguments are passed. The
        /// error message shows the same text.
        /// </summary>
        private void LaunchExe(string path)
        {
            try
            {
                // Any failure to start the program is reported as FileOpenFailed, naming the path.
                Process.Start(path);
            }
            catch (Exception)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.FileOpenFailed, path);
            }
        }
        #endregion
    }
}
