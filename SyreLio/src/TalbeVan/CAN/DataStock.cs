/*
 * Buffers per-channel samples between a producer that appends one value per channel at a time and
 * a consumer that takes everything at once, with one lock around both. The timestamp kept is that
 * of the first sample since the last take, and taking the batch resets it. ConvertData maps the
 * float extremes and NaN onto their double counterparts.
 */
using System;
using System.Collections.Generic;

namespace TalbeVan.CAN
{
    internal class DataStock
    {
        protected List<List<double>> dataList = new List<List<double>>();
        protected DateTime dataTime;
        protected object lockObject = new object();

        public DataStock(int chNum)
        {
            dataTime = DateTime.MinValue;

            for (int i = 0; i < chNum; i++)
            {
                dataList.Add(new List<double>());
            }
        }

        /// <summary>
        /// data must hold at least one value per channel, in channel order; extra values are
        /// ignored.
        /// </summary>
        public void AddData(List<float> data)
        {
            lock (lockObject)
            {
                if (dataTime == DateTime.MinValue)
                {
                    dataTime = System.DateTime.Now;
                }

                for (int i = 0; i < dataList.Count; i++)
                {
                    double value = ConvertData(data[i]);
                    dataList[i].Add(value);
                }
            }
        }

        public void TakeData(out DateTime time, out Dictionary<int, List<double>> data)
        {
            lock (lockObject)
            {
                // Channel 0's count stands for all channels, since AddData appends to every list
                // together.
                if (dataList[0].Count > 0)
                {
                    time = dataTime;
                    dataTime = DateTime.MinValue;

                    data = new Dictionary<int, List<double>>();

                    for (int i = 0; i < dataList.Count; i++)
                    {
                        // The filled lists are handed over and replaced rather than copied, so the
                        // caller owns them and the next AddData starts fresh. Keys start at 1.
                        data[i + 1] = dataList[i];
                        dataList[i] = new List<double>();
                    }
                }
                else
                {
                    time = DateTime.MinValue;
                    data = null;
                }
            }
        }

        /// <summary>
        /// float.MinValue, float.MaxValue and NaN become their double equivalents. A value whose
        /// invariant text is exactly "9.91E+37" or "-9.91E+37" becomes double.MaxValue or
        /// double.MinValue. Any other value is widened unchanged.
        /// </summary>
        public static double ConvertData(float value)
        {
            double convertedValue = 0;

            if (value == float.MinValue)
            {
                convertedValue = double.MinValue;
            }
            else if (value == float.MaxValue)
            {
                convertedValue = double.MaxValue;
            }
            else if (float.IsNaN(value))
            {
                convertedValue = double.NaN;
            }
            else if (value.ToString(System.Globalization.CultureInfo.InvariantCulture) == "9.91E+37")
            {
                convertedValue = double.MaxValue;
            }
            else if (value.ToString(System.Globalization.CultureInfo.InvariantCulture) == "-9.91E+37")
            {
                convertedValue = double.MinValue;
            }
            else
            {
                convertedValue = value;
            }

            return convertedValue;
        }
    }
}
