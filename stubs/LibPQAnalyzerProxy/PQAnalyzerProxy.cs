// Stands in for PQAnalyzerProxy of the power-quality analysis library (LibPQAnalyzerProxy) that
// 032 calls: the zero crossings and frequency of a sampled wave, and a low-pass IIR filter that
// carries its state from one block of samples to the next.
using System;

namespace MelviRix.LibPQAnalyzerProxy
{
    /// <summary>The filter state of one channel, kept between IirFilter calls.</summary>
    public class FilterConnectInfo
    {
        public int depth;
        /// <summary>Past outputs of the two filter sections (w[0], w[1]).</summary>
        public double[][] w;
        /// <summary>Past inputs of the two filter sections (x[0], x[1]).</summary>
        public double[][] x;
    }

    public static class PQAnalyzerProxy
    {
        /// <summary>
        /// Finds the zero crossings of data (its mean taken off first when isDcOff) and the
        /// frequency they give. A crossing counts only after the wave has gone beyond 1 % of range
        /// on the other side, so noise about zero makes none. zeroAddr gets, per crossing, the
        /// first sample past zero; firstZeroStatus is 1 when the first crossing rises, 2 when it
        /// falls, 0 when there is none. freq is sampRate over the mean distance of crossings two
        /// apart (one period), NaN with fewer than three crossings. The first flag is not used
        /// (032 passes false). Returns the number of crossings.
        /// </summary>
        public static int CalcFreq(bool reserved, bool isDcOff, double range, UInt32 sampRate, double[] data, UInt32 dataNum,
            Int64[] zeroAddr, ref double freq, ref int zeroCnt, ref UInt16 firstZeroStatus)
        {
            int n = (int)Math.Min(dataNum, (uint)data.Length);
            double dc = 0;
            if (isDcOff && n > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    dc += data[i];
                }
                dc /= n;
            }
            double hysteresis = Math.Abs(range) * 0.01;
            int state = 0;
            long candidate = -1;
            zeroCnt = 0;
            firstZeroStatus = 0;
            for (int i = 0; i < n; i++)
            {
                double v = data[i] - dc;
                if (i > 0 && Math.Sign(v) != Math.Sign(data[i - 1] - dc))
                {
                    candidate = i;
                }
                int side = v > hysteresis ? 1 : v < -hysteresis ? -1 : 0;
                if (side != 0 && side != state)
                {
                    if (state != 0 && candidate >= 0 && zeroCnt < zeroAddr.Length)
                    {
                        if (zeroCnt == 0)
                        {
                            firstZeroStatus = (UInt16)(side > 0 ? 1 : 2);
                        }
                        zeroAddr[zeroCnt++] = candidate;
                    }
                    state = side;
                    candidate = -1;
                }
            }
            double sum = 0;
            for (int i = 0; i + 2 < zeroCnt; i++)
            {
                sum += zeroAddr[i + 2] - zeroAddr[i];
            }
            freq = zeroCnt >= 3 ? sampRate / (sum / (zeroCnt - 2)) : double.NaN;
            return zeroCnt;
        }

        /// <summary>
        /// Fourth-order Butterworth low-pass at cutOff Hz (two second-order sections, bilinear
        /// transform) of the first dataNum samples of inData into outData. w0/x0 and w1/x1 hold the
        /// past outputs/inputs of the two sections ([0]: last, [1]: the one before) and carry the
        /// filter on with the next block. filterType 0 is the low-pass (the only one 032 asks
        /// for); reserved is not used. Returns 0, or -1 for a cutoff at or above half the rate.
        /// </summary>
        public static int IirFilter(double[] inData, int dataNum, int sampleRate, UInt16 filterType, UInt32 cutOff, UInt32 reserved,
            double[] outData, double[] w0, double[] w1, double[] x0, double[] x1)
        {
            if (cutOff == 0 || cutOff * 2.0 >= sampleRate)
            {
                return -1;
            }
            double k = Math.Tan(Math.PI * cutOff / sampleRate);
            var tmp = new double[dataNum];
            Section(inData, tmp, dataNum, k, 0.54119610, x0, w0);
            Section(tmp, outData, dataNum, k, 1.30656296, x1, w1);
            return 0;
        }

        private static void Section(double[] input, double[] output, int n, double k, double q, double[] x, double[] y)
        {
            double norm = 1 / (1 + k / q + k * k);
            double b0 = k * k * norm;
            double b1 = 2 * b0;
            double b2 = b0;
            double a1 = 2 * (k * k - 1) * norm;
            double a2 = (1 - k / q + k * k) * norm;
            for (int i = 0; i < n; i++)
            {
                double v = b0 * input[i] + b1 * x[0] + b2 * x[1] - a1 * y[0] - a2 * y[1];
                x[1] = x[0];
                x[0] = input[i];
                y[1] = y[0];
                y[0] = v;
                output[i] = v;
            }
        }
    }
}
