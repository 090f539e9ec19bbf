// Stands in for the VTI VTEXDigitizer IVI-COM driver (its coclass VTEXDigitizerClass) and the
// EX1401 digitizer behind it, for 021's EX1401 driver, which creates it with `new VTEXDigitizer()`.
// Under Mono there is no COM activation and no type equivalence of embedded interop types, so this
// managed class implements 021's own embedded interfaces (EX1401.dll) and 021's [CoClass] names it.
// Only the members 021 calls are here.
//
// The digitizer answers at this machine: Initialize opens "TCPIP[n]::<host>::INSTR" when the host
// is "localhost" or a loopback address, and refuses any other resource with ResourceError. Its saved
// configuration (loaded by LoadSavedConfiguration and by a reset) samples 16 channels at 10 Hz into
// records of 2 samples a channel; channel n carries 10n - 5 + 2 sin(2 pi t / n s) within an input
// range of +-100. Read returns the records completed since Initiate by the sample clock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Ivi.Driver.Interop;

namespace VTI.VTEXDigitizer.Interop
{
    public class VTEXDigitizerClass : VTEXDigitizer, IIviDriverUtility, IVTEXDigitizerConfiguration
    {
        // The two error codes that 021's TryExecute names; which failure raises which is the stand-in's.
        /// <summary>The resource cannot be opened, or no session is open.</summary>
        public const int ResourceError = unchecked((int)0x80044011);
        /// <summary>The digitizer refused a command; ErrorQuery gives its error.</summary>
        public const int InstrumentError = unchecked((int)0x80047001);

        private readonly DigitizerMeasurement measurement;
        private readonly Queue<KeyValuePair<int, string>> errors = new Queue<KeyValuePair<int, string>>();
        private bool initialized;

        public VTEXDigitizerClass()
        {
            measurement = new DigitizerMeasurement(this);
            LoadConfiguration();
        }

        public void Initialize(string ResourceName, bool IdQuery, bool Reset, string OptionString)
        {
            Match match = Regex.Match(ResourceName ?? "", @"^TCPIP\d*::([^:]+)::INSTR$", RegexOptions.IgnoreCase);
            IPAddress address;
            string host = match.Groups[1].Value;
            if (!match.Success
                || !(string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                    || (IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address))))
            {
                throw new COMException(string.Format("VTEXDigitizer: no instrument at resource '{0}'.", ResourceName), ResourceError);
            }
            if (Reset)
            {
                measurement.Stop();
                LoadConfiguration();
                lock (errors) errors.Clear();
            }
            initialized = true;
        }

        public bool Initialized
        {
            get { return initialized; }
        }

        /// <summary>Ends the session; a measurement goes on in the digitizer.</summary>
        public void Close()
        {
            initialized = false;
        }

        public IIviDriverUtility Utility
        {
            get { return this; }
        }

        public IVTEXDigitizerMeasurement Measurement
        {
            get { return measurement; }
        }

        public IVTEXDigitizerConfiguration Configuration
        {
            get { return this; }
        }

        /// <summary>The oldest error in the queue; code 0 when it is empty.</summary>
        public void ErrorQuery(ref int ErrorCode, ref string ErrorMessage)
        {
            CheckSession();
            lock (errors)
            {
                KeyValuePair<int, string> error = errors.Count > 0 ? errors.Dequeue() : new KeyValuePair<int, string>(0, "No error");
                ErrorCode = error.Key;
                ErrorMessage = error.Value;
            }
        }

        public void LoadSavedConfiguration()
        {
            CheckSession();
            LoadConfiguration();
        }

        private void LoadConfiguration()
        {
            measurement.Sampling.SampleRate = 10;
            measurement.RecordSamples = 2;
            measurement.Range = 100;
            measurement.Offsets = new double[16];
            measurement.Periods = new double[16];
            for (int i = 0; i < 16; i++)
            {
                measurement.Offsets[i] = 10 * (i + 1) - 5;
                measurement.Periods[i] = i + 1;
            }
            measurement.Amplitude = 2;
        }

        internal void CheckSession()
        {
            if (!initialized)
            {
                throw new COMException("VTEXDigitizer: no session is open.", ResourceError);
            }
        }

        /// <summary>Queues the digitizer's error (its number and text) for ErrorQuery and gives it as InstrumentError.</summary>
        internal COMException Refuse(int code, string message)
        {
            lock (errors) errors.Enqueue(new KeyValuePair<int, string>(code, message));
            return new COMException("VTEXDigitizer: " + message, InstrumentError);
        }
    }

    /// <summary>The digitizer's acquisition: a sample clock started by Initiate.</summary>
    class DigitizerMeasurement : IVTEXDigitizerMeasurement, IVTEXDigitizerMeasurementSampling
    {
        private readonly VTEXDigitizerClass digitizer;
        private readonly Stopwatch clock = new Stopwatch();
        private VTEXDigitizerMeasurementStateEnum state = VTEXDigitizerMeasurementStateEnum.VTEXDigitizerMeasurementStateIdle;
        private DateTime startTime;
        private double rate;
        private long nextRecord;

        public int RecordSamples;
        public double Range;
        public double Amplitude;
        public double[] Offsets;
        public double[] Periods;

        public DigitizerMeasurement(VTEXDigitizerClass digitizer)
        {
            this.digitizer = digitizer;
        }

        public double SampleRate { get; set; }

        /// <summary>Records a measurement takes; 0: records go on until Abort.</summary>
        public long NumRecordsPerTrigger { get; set; }

        public VTEXDigitizerMeasurementStateEnum State
        {
            get
            {
                digitizer.CheckSession();
                lock (this)
                {
                    if (state != VTEXDigitizerMeasurementStateEnum.VTEXDigitizerMeasurementStateIdle && NumRecordsPerTrigger > 0 && nextRecord >= NumRecordsPerTrigger)
                    {
                        state = VTEXDigitizerMeasurementStateEnum.VTEXDigitizerMeasurementStateIdle;
                    }
                    return state;
                }
            }
        }

        public IVTEXDigitizerMeasurementSampling Sampling
        {
            get { return this; }
        }

        public void Initiate()
        {
            digitizer.CheckSession();
            lock (this)
            {
                if (state != VTEXDigitizerMeasurementStateEnum.VTEXDigitizerMeasurementStateIdle)
                {
                    throw digitizer.Refuse(-213, "Init ignored: a measurement is running.");
                }
                rate = SampleRate;
                nextRecord = 0;
                startTime = DateTime.UtcNow;
                clock.Restart();
                state = VTEXDigitizerMeasurementStateEnum.VTEXDigitizerMeasurementStateMeasuring;
            }
        }

        public void Abort()
        {
            digitizer.CheckSession();
            Stop();
        }

        internal void Stop()
        {
            lock (this)
            {
                state = VTEXDigitizerMeasurementStateEnum.VTEXDigitizerMeasurementStateIdle;
                clock.Reset();
            }
        }

        /// <summary>
        /// Waits up to MaxTimeMilliseconds for a record, then returns the completed records not read
        /// yet, at most NumRecords. Each record holds, channel after channel, RecordSamples samples
        /// of each channel; Channel names each channel once a record; the times are those of each
        /// record's first sample (seconds since 1970 and their fraction); AdditionalData holds a
        /// "{Channel: .., Valid Data: .., Over-Range: ..}" block for each channel of each record.
        /// </summary>
        public void Read(int MaxTimeMilliseconds, int NumRecords, ref int ActualRecords, ref string Channel, ref double[] Data, ref double[] TimeSeconds, ref double[] TimeFraction, ref string AdditionalData)
        {
            digitizer.CheckSession();
            long records;
            Stopwatch waited = Stopwatch.StartNew();
            while ((records = CompletedRecords() - nextRecord) <= 0 && waited.ElapsedMilliseconds < MaxTimeMilliseconds)
            {
                if (state == VTEXDigitizerMeasurementStateEnum.VTEXDigitizerMeasurementStateIdle)
                {
                    throw digitizer.Refuse(-230, "Data stale: no measurement is running.");
                }
                Thread.Sleep(10);
            }
            lock (this)
            {
                Fill(Math.Max(0, Math.Min(records, NumRecords)), ref ActualRecords, ref Channel, ref Data, ref TimeSeconds, ref TimeFraction, ref AdditionalData);
            }
        }

        private void Fill(long records, ref int ActualRecords, ref string Channel, ref double[] Data, ref double[] TimeSeconds, ref double[] TimeFraction, ref string AdditionalData)
        {
            int channels = Offsets.Length;
            var names = new List<string>();
            var info = new List<string>();
            Data = new double[records * channels * RecordSamples];
            TimeSeconds = new double[records];
            TimeFraction = new double[records];
            for (int r = 0; r < records; r++)
            {
                long first = (nextRecord + r) * RecordSamples;
                double time = (startTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds + first / rate;
                TimeSeconds[r] = Math.Floor(time);
                TimeFraction[r] = time - TimeSeconds[r];
                for (int c = 0; c < channels; c++)
                {
                    bool valid = true, overRange = false;
                    for (int k = 0; k < RecordSamples; k++)
                    {
                        double t = (first + k) / rate;
                        double value = Offsets[c] + Amplitude * Math.Sin(2 * Math.PI * t / Periods[c]);
                        Data[(r * channels + c) * RecordSamples + k] = value;
                        valid &= !double.IsNaN(value);
                        overRange |= Math.Abs(value) > Range;
                    }
                    string name = string.Format("EX1401!CH{0:D2}", c + 1);
                    names.Add(name);
                    info.Add(string.Format("{{Channel: {0}, Valid Data: {1}, Over-Range: {2}}}", name, valid, overRange));
                }
            }
            nextRecord += records;
            ActualRecords = (int)records;
            Channel = string.Join(",", names);
            AdditionalData = string.Join(",", info);
        }

        /// <summary>Records the sample clock has completed since Initiate.</summary>
        private long CompletedRecords()
        {
            lock (this)
            {
                long records = (long)(clock.Elapsed.TotalSeconds * rate) / RecordSamples;
                return NumRecordsPerTrigger > 0 ? Math.Min(records, NumRecordsPerTrigger) : records;
            }
        }
    }
}
