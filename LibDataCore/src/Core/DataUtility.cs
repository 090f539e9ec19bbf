using System;

namespace MelviRix.Data.Core
{
    /// <summary>Numeric helpers for displays.</summary>
    public static class DataUtility
    {
        /// <summary>A scale from round numbers (multiples of a power of ten) that covers min to max.</summary>
        public static void CalcScaleMinMax(double min, double max, out double scaleMin, out double scaleMax)
        {
            if (double.IsNaN(min) || double.IsNaN(max) || double.IsInfinity(min) || double.IsInfinity(max))
            {
                scaleMin = 0;
                scaleMax = 100;
                return;
            }
            if (min > max)
            {
                double t = min;
                min = max;
                max = t;
            }
            double span = max - min;
            if (span == 0)
            {
                // A flat range is widened by its own size. Example: min = max = 5 gives span 5,
                // step 1, scale 5..5, which becomes 4..6 below.
                span = Math.Abs(max) > 0 ? Math.Abs(max) : 1;
            }
            // Step is the largest power of ten not above the span. Example: 3..87 gives span 84,
            // step 10, scale 0..90.
            double step = Math.Pow(10, Math.Floor(Math.Log10(span)));
            scaleMin = Math.Floor(min / step) * step;
            scaleMax = Math.Ceiling(max / step) * step;
            // Both ends land on the same multiple when the data is flat, e.g. 0..0 gives -1..1.
            if (scaleMin == scaleMax)
            {
                scaleMin -= step;
                scaleMax += step;
            }
        }
    }
}
