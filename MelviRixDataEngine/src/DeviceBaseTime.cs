/*
 * Maps timestamps from a device's clock onto the FIFO timeline, using a pair of matching origin
 * times and a rate correction.
 */
using System;

namespace MelviRix.Data.Engine
{
    public class DeviceBaseTime
    {
        private DateTime _originFifoTime = DateTime.MinValue;
        private DateTime _originDevTime = DateTime.MinValue;
        private double _modulus = 1;

        public DeviceBaseTime() { }

        public void SetCorrectionModulus(DateTime fifoTime, DateTime devTime, double modulus = 1)
        {
            _originFifoTime = fifoTime;
            _originDevTime = devTime;
            _modulus = modulus;

            Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Information,
                String.Format("DeviceBaseTime.SetCorrectionModulus, modulus:{0}, fifoTime:{1:H:mm:ss.fff}, devTime:{2:H:mm:ss.fff}",
                modulus, fifoTime, devTime));
        }

        public DateTime CalcFifoTime(DateTime devTime)
        {
            // DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds. A device time 2
            // s after its origin with modulus 0.999 maps to 1998 ms after the FIFO origin.
            long progressMsec = (long)Math.Floor(_modulus * (double)(devTime.Ticks - _originDevTime.Ticks) / 10000 + 0.5);
            DateTime currTime = _originFifoTime.AddMilliseconds(progressMsec);
            return currTime;
        }
    }
}
