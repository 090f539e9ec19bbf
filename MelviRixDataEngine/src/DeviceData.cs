/*
 * Feeds one device's scans into a data provider on each OnExecute. Until the provider has a
 * non-negative origin number, it keeps taking the device's own provider. After that, it asks the
 * device for the scan one interval past the last stored one and appends it, skipping numbers when
 * the device reports a later time.
 */
using System;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Data.Engine
{
    class DeviceData : IExecutable
    {
        private IDataProvider provider = null;
        private IDevice device = null;

        public DeviceData(IDevice device, IDataProvider data)
        {
            this.device = device;
            this.provider = data;
        }

        public void OnExecute(long count)
        {
            if (provider.OriginNo < 0)
            {
                //バッファ作成前はデバイスから取得。

                IDataProvider tempProvider = device.GetData();

                if (tempProvider != null && tempProvider.OriginNo >= 0)
                {
                    provider = tempProvider;
                }
            }
            else
            {
                byte[] dataScan = null;
                DateTime nextTime = DateTime.MinValue;

                // The last stored scan's time plus one interval is the time the next scan is
                // expected at.
                provider.GetTime(provider.NextNo - 1, out nextTime);
                nextTime = DataProviderHelper.AddInterval(nextTime, provider.Interval);
                DateTime seekTime = nextTime; //一旦保持する。

                if (device.ReadData(ref seekTime, out dataScan))
                {
                    if (dataScan != null)
                    {
                        long nextNo = provider.NextNo;

                        // Gaps become skipped numbers. With a 1-second interval, if the scan was
                        // expected at T and the device returns T + 3 s, nextNo grows by 3. The
                        // division is truncated toward zero.
                        if (seekTime > nextTime)
                        {
                            nextNo += (int)((seekTime - nextTime).TotalSeconds / provider.Interval);
                        }

                        provider.AppendData(nextNo, dataScan);
                    }
                }
            }
        }

        public IDataProvider GetDataProvider()
        {
            return provider;
        }

        /// <summary>
        /// Readiness is judged by DataProviderHelper on the current provider, which may still be
        /// the one passed to the constructor.
        /// </summary>
        public bool IsDeviceDataReady()
        {
            bool ret = DataProviderHelper.IsDataProviderReady(provider);

            return ret;
        }
    }
}
