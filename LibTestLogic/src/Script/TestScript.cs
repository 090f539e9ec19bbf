using System.Collections.Generic;

namespace MelviRix.Test.Script
{
    /// <summary>
    /// A test script compiled at run time (see RunScriptTool). The runner calls Initialize once,
    /// Execute on every data update (it moves stepIndex on and sets finished), CalcMetrics to fill
    /// the metric values and levels, and Finish at the end; customParam is the script's own state.
    /// </summary>
    public interface ITestScript
    {
        void Initialize(IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam);

        bool Execute(double stepTime, IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam,
            ref int stepIndex, ref List<int> metricIndexes, ref Message message, ref bool finished);

        void CalcMetrics(IVirtualDevice device, IVirtualDevice subDevice, Dictionary<string, double> testParams, ref object customParam,
            List<double> metrics, List<string> levels, List<int> metricIndexes);

        void Finish(IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam);
    }

    /// <summary>Decides from a control channel's value before and after a command whether it has finished / succeeded.</summary>
    public delegate bool OutputChecker(double oldValue, double newValue);

    public enum DeviceOutputStatus
    {
        NotOutput,
        Outputing,
        Done,
        Failed,
    }

    public enum ScriptErrorCode
    {
        NoError,
        UnknownException,
    }

    /// <summary>
    /// The test as a script sees it: measuring and control channels with their data between the
    /// two cursors, and the outputs it may drive.
    /// </summary>
    public interface IVirtualDevice
    {
        double Interval { get; }
        int CursorAIndex { get; set; }
        int CursorBIndex { get; set; }
        List<string> MeasChList { get; }
        List<string> CtrlChList { get; }
        List<string> CtrlOutChList { get; }
        List<string> CtrlInChList { get; }
        Dictionary<string, List<double>> MeasChDatas { get; }
        Dictionary<string, List<double>> CtrlChDatas { get; }
        DeviceOutputStatus OutputStatus { get; }
        bool OutputCh(string chName, double value);
        bool OutputCh(int chIndex, double value);
        bool OutputChAsync(string chName, double value, string finishChName, string resultChName, OutputChecker finishChecker, OutputChecker resultChecker);
        bool UpdateChData();
        bool IsDeviceBusy();
        double GetMeasChInstValue(string chName);
        double GetCtrlChInstValue(string chName);
        bool Trigger(int triggerNo);
    }

    public enum MessageType
    {
        None,
        Information,
        Warning,
        Error,
        Summary,

        // Other spellings the callers use.
        Info = Information,
        MSG_INFO = Information,
        GENERAL = Information,
        NORMAL = Information,
        OK = Information,
    }

    /// <summary>
    /// A message a script shows to the operator and the operator's answer (which button closed
    /// it); showTime counts down in seconds when above zero.
    /// </summary>
    public class Message
    {
        public string content;
        public bool showMessage;
        public MessageType messageType;
        public bool showOkCancelButton;
        public bool showCloseButton;
        public int showTime;
        public bool okButtonClicked;
        public bool cancelButtonClicked;
        public bool closeButtonClicked;
        public bool dialogClosed;

        public Message(string content, bool showMessage, MessageType messageType, bool showOkCancelButton = false,
            bool showCloseButton = false, int showTime = 0, bool okButtonClicked = false, bool cancelButtonClicked = false,
            bool closeButtonClicked = false, bool dialogClosed = false)
        {
            this.content = content;
            this.showMessage = showMessage;
            this.messageType = messageType;
            this.showOkCancelButton = showOkCancelButton;
            this.showCloseButton = showCloseButton;
            this.showTime = showTime;
            this.okButtonClicked = okButtonClicked;
            this.cancelButtonClicked = cancelButtonClicked;
            this.closeButtonClicked = closeButtonClicked;
            this.dialogClosed = dialogClosed;
        }
    }
}
