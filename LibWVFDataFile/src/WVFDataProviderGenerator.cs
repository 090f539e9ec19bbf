using System;

namespace MelviRix.Data.WVFFile
{
    /// <summary>Makes simulated wave samples for the demo runner (no oscilloscope attached).</summary>
    public class WVFDataProviderGenerator
    {
        public enum WaveType
        {
            /// <summary>A sine with its third harmonic; tag i runs at (i + 1) kHz.</summary>
            Combined,
        }

        /// <summary>
        /// num raw 2-byte samples of tag tagIndex for sample numbers startNo on (the first taken at
        /// time), interval seconds apart, spanning 80 % of scaleMin to scaleMax.
        /// </summary>
        public byte[] GenerateData(WaveType type, int tagIndex, long startNo, DateTime time, int num, double scaleMin, double scaleMax,
            double interval)
        {
            double center = (scaleMax + scaleMin) / 2;
            double amplitude = (scaleMax - scaleMin) / 2 * 0.8;
            double frequency = 1000.0 * (tagIndex + 1);
            byte[] data = new byte[num * 2];
            for (int i = 0; i < num; i++)
            {
                double phase = 2 * Math.PI * frequency * (startNo + i) * interval;
                double value = center + amplitude * (0.75 * Math.Sin(phase) + 0.25 * Math.Sin(3 * phase));
                short sample = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(value)));
                data[2 * i] = (byte)sample;
                data[2 * i + 1] = (byte)(sample >> 8);
            }
            return data;
        }
    }
}
