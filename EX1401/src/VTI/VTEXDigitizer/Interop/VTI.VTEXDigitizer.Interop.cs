/*
 * Declares embedded COM interop types for the digitizer driver: a measurement-state enumeration,
 * the creatable coclass interface, and the measurement, sampling and configuration interfaces
 * reached through its properties. IVTEXDigitizer extends the base driver interface. It exposes
 * Utility for error queries, Initialize, Initialized and Close for the session, and Measurement
 * and Configuration for acquisition.
 */
using System.Runtime.InteropServices;
#pragma warning disable 1591

namespace VTI.VTEXDigitizer.Interop
{
    /// <summary>
    /// The shown driver compares State only against Idle; Connect aborts a measurement in any other
    /// state.
    /// </summary>
    [TypeIdentifier("012756cc-af51-4aa7-8e92-01b570497942", "VTI.VTEXDigitizer.Interop.VTEXDigitizerMeasurementStateEnum"), Guid("E2891DC6-84BC-497C-AC3B-373F64624F11")]
    public enum VTEXDigitizerMeasurementStateEnum
    {
        VTEXDigitizerMeasurementStateIdle = 0x3e8,
        VTEXDigitizerMeasurementStateMeasuring = 0x3ee,
        VTEXDigitizerMeasurementStateMixed = 0x3f0,
        VTEXDigitizerMeasurementStatePretriggerSamples = 0x3ed,
        VTEXDigitizerMeasurementStateSettling = 0x3e9,
        VTEXDigitizerMeasurementStateTriggerHoldoff = 0x3ef,
        VTEXDigitizerMeasurementStateWaitingForArm = 0x3eb,
        VTEXDigitizerMeasurementStateWaitingForStart = 0x3ea,
        VTEXDigitizerMeasurementStateWaitingForTrigger = 0x3ec
    }

    /// <summary>
    /// The coclass interface that `new VTEXDigitizer()` creates: C# compiles it to
    /// `new VTEXDigitizerClass()`, the digitizer of the VTEXDigitizer assembly (stubs/VTEXDigitizer).
    /// </summary>
    [TypeIdentifier, Guid("04449AB5-87D5-4C88-A05F-37C9CB919F4B"), CoClass(typeof(VTEXDigitizerClass)), ComImport]
    public interface VTEXDigitizer : IVTEXDigitizer
    {
    }

    [TypeIdentifier, Guid("04449AB5-87D5-4C88-A05F-37C9CB919F4B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComImport]
    public interface IVTEXDigitizer : Ivi.Driver.Interop.IIviDriver
    {
        /// <summary>
        /// Returns the utility interface whose ErrorQuery TryExecute calls for two specific error
        /// codes.
        /// </summary>
        [DispId(0x60010002)]
        Ivi.Driver.Interop.IIviDriverUtility Utility { [return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// Connect passes IdQuery and Reset as true, the reconnect in ReadData passes Reset false,
        /// and both pass an empty option string.
        /// </summary>
        void Initialize([In, MarshalAs(UnmanagedType.BStr)] string ResourceName, [In] bool IdQuery, [In] bool Reset, [Optional, In, MarshalAs(UnmanagedType.BStr)] string OptionString);

        /// <summary>
        /// TryExecute checks this before ErrorQuery and Close, because either could fail without a
        /// session.
        /// </summary>
        [DispId(0x60010004)]
        bool Initialized { get; }

        void Close();

        [DispId(0x60020006)]
        IVTEXDigitizerMeasurement Measurement { [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(0x60020007)]
        IVTEXDigitizerConfiguration Configuration { [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [TypeIdentifier, Guid("2EFCA488-092B-42A3-B8B2-063EA925E799"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComImport]
    public interface IVTEXDigitizerMeasurement
    {
        void Initiate();

        void Abort();

        /// <summary>
        /// Up to NumRecords are returned within MaxTimeMilliseconds, and ActualRecords gives the
        /// count. The arrays and strings are replaced through ref. Channel is comma-separated, and
        /// AdditionalData carries the text flags that ParseData scans.
        /// </summary>
        void Read([In] int MaxTimeMilliseconds, [In] int NumRecords, [In, Out] ref int ActualRecords, [In, Out, MarshalAs(UnmanagedType.BStr)] ref string Channel, [In, Out] ref double[] Data, [In, Out] ref double[] TimeSeconds, [In, Out] ref double[] TimeFraction, [In, Out, MarshalAs(UnmanagedType.BStr)] ref string AdditionalData);

        /// <summary>
        /// Connect sets this to 0 before Initiate.
        /// </summary>
        [DispId(0x60010004)]
        long NumRecordsPerTrigger { get; [param: In] set; }

        [DispId(0x60010006)]
        VTEXDigitizerMeasurementStateEnum State { get; }

        [DispId(0x6001000d)]
        IVTEXDigitizerMeasurementSampling Sampling { [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, Guid("31DE4FB9-A427-407E-87E9-316D6DBABB31"), TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVTEXDigitizerMeasurementSampling
    {
        /// <summary>
        /// Read as a double, and truncated to int by the driver.
        /// </summary>
        [DispId(0x60010009)]
        double SampleRate { get; [param: In] set; }
    }

    [TypeIdentifier, ComImport, Guid("4F43348A-B559-4AC4-B260-FE03229A6A41"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVTEXDigitizerConfiguration
    {
        void LoadSavedConfiguration();
    }
}
