/*
 * Keeps a process-wide clock that starts from the wall-clock time at Initialize and then advances
 * by Stopwatch milliseconds scaled by a correction modulus. All state is static and guarded by one
 * lock, and that lock is re-entrant, so the nested GetCurrTime and GetTickCount calls inside it do
 * not block. Until Initialize runs, GetCurrTime returns DateTime.MinValue. Finialize clears the
 * origin, after which every query reports not running.
 */
using System;
using System.Diagnostics;

namespace MelviRix.Data.Engine
{
    public static class BaseTime
    {
        private static DateTime _originTime = DateTime.MinValue;
        private static long _originTick = 0;
        private static double _modulus = 0;
        private static Stopwatch _sw = new Stopwatch();
        private static object _lockObject = new object();

        /// <summary>
        /// Only the first call takes effect, because later calls find an origin already set. The
        /// origin tick is read before the stopwatch starts, so on a fresh stopwatch it is 0.
        /// </summary>
        public static void Initialize()
        {
            lock (_lockObject)
            {
                if (_originTime == DateTime.MinValue)
                {
                    _originTime = GetRTCTime();
                    _originTick = GetTickCount();
                    _modulus = 1;

                    _sw.Start();
                }
            }
        }
        /// <summary>
        /// Stops the stopwatch without resetting it, so its count carries over into a later
        /// Initialize. That is harmless, because the new origin tick is read from the same count.
        /// </summary>
        public static void Finialize()
        {
            lock (_lockObject)
            {
                _originTime = DateTime.MinValue;
                _originTick = 0;
                _modulus = 0;

                _sw.Stop();
            }
        }
        public static DateTime GetRTCTime()
        {
            return DateTime.Now;
        }
        public static long GetTickCount()
        {
            long ticks = 0;
            lock (_lockObject)
            {
                ticks = _sw.ElapsedMilliseconds;
            }

            return ticks;
        }
        /// <summary>
        /// The current corrected time becomes the new origin before the modulus changes. Time
        /// already elapsed therefore keeps its old rate and the clock does not jump. Before
        /// Initialize it changes nothing and returns false.
        /// </summary>
        public static bool SetCorrectionModulus(double modulus)
        {
            bool ret = false;

            lock (_lockObject)
            {
                if (IsRunning())
                {
                    _originTime = GetCurrTime();
                    _originTick = GetTickCount();
                    _modulus = modulus;
                    ret = true;
                }

                Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.Information,
                    String.Format("BaseTime.SetCorrectionModulus, modulus:{0}, running:{1}, ret:{2}",
                    modulus, IsRunning(), ret));
            }

            return ret;
        }
        public static DateTime GetCurrTime()
        {
            DateTime dt = DateTime.MinValue;

            lock (_lockObject)
            {
                if (IsRunning())
                {
                    dt = CalcTime(GetTickCount());
                }
            }

            return dt;
        }
        public static bool Reset()
        {
            bool ret = false;
            lock (_lockObject)
            {
                if (IsRunning())
                {
                    _originTime = GetRTCTime();
                    _originTick = GetTickCount();
                    _modulus = 1;
                    _sw.Start();
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Example: with origin tick 1000, ticks 11000 and modulus 1.001, the result is floor(10010
        /// + 0.5) = 10010 ms after the origin time.
        /// </summary>
        private static DateTime CalcTime(long ticks)
        {
            long correcttedMsec = (long)Math.Floor((_modulus * (ticks - _originTick)) + 0.5);
            DateTime currTime = _originTime.AddMilliseconds(correcttedMsec);
            return currTime;
        }
        private static bool IsRunning()
        {
            return _originTime != DateTime.MinValue;
        }
    }
}
