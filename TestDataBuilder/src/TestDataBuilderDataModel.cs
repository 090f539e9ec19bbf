/*
 * Singleton holding the settings used to synthesize test oscilloscope data: mode flags, one
 * TagDataModel per channel in Tags, and flick parameters. SetInfo or SetInfoByDev runs after Tags
 * is filled to prepare each tag for the active mode. GetRawData then asks one tag for samples and
 * packs them as 16-bit integers. All three pick the mode in the same priority: consecutive first,
 * then flick, then the transient parameter mode when DParamsModel is nonzero, and otherwise the
 * general mode.
 */
using System;
using System.Collections.Generic;
using System.Text;


using MelviRix.Osci;

namespace TestDataBuilder
{
    /// <summary>測試資料設定資料模型 (單例模式)</summary>
    public class TestDataBuilderDataModel
    {
        /// <summary>
        /// Created once by the static field initializer; the private constructor keeps other code
        /// from making more.
        /// </summary>
        static TestDataBuilderDataModel _instance = new TestDataBuilderDataModel();     //單例模式 : 產生內部instance
        public static TestDataBuilderDataModel Instance //單例模式 : 提供外部取用
        { 
            get { return _instance; }
        }

        /// <summary>
        /// Fixed at 100000 with no setter, so Interval is 1 / 100000 = 0.00001.
        /// </summary>
        private int sampleRate = 100000;

        /// <summary>取樣頻率</summary>
        public int SampleRate { get { return sampleRate; } }

        private TestDataBuilderDataModel()
        {
            //===============初始化===============
            IsTestModel = false;
            IsFlickModel = false;
            IsConsecutive = false;
            DParamsModel = 0;

            Tags = new List<TagDataModel>();
            TestFlick = new FlickModel();
        }
        #region 屬性

        /// <summary>是否為測試模式</summary>
        public bool IsTestModel { get; set; }
        /// <summary>是否為閃爍模式</summary>
        public bool IsFlickModel { get; set; }

        /// <summary>是否虛擬通道閃爍</summary>
        public bool IsVirModel { get; set; }

        /// <summary>
        /// A nonzero value selects the transient parameter mode.
        /// </summary>
        public int DParamsModel { get; set; }

        /// <summary>是否為連續/轉折模式</summary>
        public bool IsConsecutive { get; set; }

        /// <summary>時間間距</summary>
        public double Interval { get { return (double)1 / sampleRate; } }
        /// <summary>下個點</summary>
        public long NextNo
        {
            get
            {
                // Reports the first tag's NextNo for the whole model, or 0 when Tags is empty.
                long num = 0;
                if (Tags.Count > 0)
                    num = Tags[0].NextNo;
                return num;
            }
        }

        /// <summary>通道參數</summary>
        public List<TagDataModel> Tags { get; set; }

        /// <summary>閃爍測試資料</summary>
        public FlickModel TestFlick { get; set; }

        private double ratedU;

        #endregion

        /// <summary>設定相關參數</summary>
        public void SetInfo(double ratedU = 0)
        {
            this.ratedU = ratedU;

            // Zero means not given, so the rated voltage defaults to 220.
            if (this.ratedU == 0) this.ratedU = 220;

            // The order of the checks sets the priority: with IsConsecutive and IsFlickModel both
            // true, only the consecutive branch runs.
            if (IsConsecutive) //連續模式
            {
                for (int i = 0; i < Tags.Count; i++)
                {
                    Tags[i].NextNo = 0;
                    Tags[i].Range = 20000;
                    Tags[i].Scale = 1;
                }
            }
            else if (IsFlickModel) //閃爍模式
            {
                InitNextNo();

                for (int i = 0; i < Tags.Count; i++)
                {
                    Tags[i].SetFlickInfo((int)TestFlick.VMode, TestFlick.SelectedMode);
                }
            }
            else if (DParamsModel != 0) //暫態電能參數量
            {
                InitNextNo();

                for (int i = 0; i < Tags.Count; i++)
                {
                    Tags[i].SetDParamsInfo(230);
                }


            }
            else //一般
            {
                for (int i = 0; i < Tags.Count; i++)
                {
                    // This branch is reached only when IsFlickModel is false and DParamsModel is
                    // 0, so those are the values passed.
                    Tags[i].SetInfo(IsFlickModel, DParamsModel);
                }
            }
        }

        /// <summary>
        /// 設定相關參數 by Device
        /// </summary>
        /// <param name="dev"></param>
        public void SetInfoByDev(OsciDevice dev, double ratedU = 0)
        {
            this.ratedU = ratedU;

            if (this.ratedU == 0) this.ratedU = 220;

            double scaleRate = 1.5;

            if (IsConsecutive) //連續模式
            {
                for (int i = 0; i < Tags.Count; i++)
                {
                    Tags[i].NextNo = 0;
                    // The int cast binds to the channel range before the division by 1000. For
                    // example, 20000 gives Range 20.0 and Scale Math.Ceiling(20 * 1.5) / 30000 =
                    // 30 / 30000 = 0.001. dev.Channels needs at least as many entries as Tags,
                    // matched by index.
                    Tags[i].Range = (int)dev.Channels[i].Range / 1000d;
                    Tags[i].Scale = Math.Ceiling(Tags[i].Range  * scaleRate) / 30000;
                }
            }
            else if (IsFlickModel) //閃爍模式
            {
                InitNextNo();

                for (int i = 0; i < Tags.Count; i++)
                {
                    Tags[i].Range = (int)dev.Channels[i].Range / 1000d;
                    Tags[i].Scale = Math.Ceiling(Tags[i].Range * scaleRate) / 30000;
                }
            }
            else if (DParamsModel != 0) //暫態電能參數量
            {
                InitNextNo();

                for (int i = 0; i < Tags.Count; i++)
                {
                    Tags[i].Range = (int)dev.Channels[i].Range / 1000d;
                    Tags[i].Scale = Math.Ceiling(Tags[i].Range * scaleRate) / 30000;

                    Tags[i].SetDParamsInfo(this.ratedU);
                }


            }
            else //一般
            {
                for (int i = 0; i < Tags.Count; i++)
                {
                    // Unlike the flick and transient branches, which call InitNextNo, the general
                    // branch zeroes each tag's position directly.
                    Tags[i].NextNo = 0;
                    Tags[i].Range = (int)dev.Channels[i].Range / 1000d;
                    Tags[i].Scale = Math.Ceiling(Tags[i].Range * scaleRate) / 30000;

                    Tags[i].SetInfo(IsFlickModel, DParamsModel);
                }
            }
        }

        /// <summary>初始化每個通道起始值</summary>
        public void InitNextNo()
        {
            // Each tag picks its own start from the current IsFlickModel and DParamsModel values,
            // so set those flags before calling.
            for (int i = 0; i < Tags.Count; i++)
            {
                Tags[i].InitNextNo(IsFlickModel, DParamsModel);
            }
        }

        /// <summary>取得Raw資料</summary>
        public byte[] GetRawData(double scale ,int chIndex, int dataNum)
        {
            // Two bytes per sample; the chosen Create method must return at least dataNum values.
            byte[] bytes = new byte[dataNum * 2];

            List<double> dataList = new List<double>(); //取資料初始化

            #region 依條件取資料
            if (IsConsecutive) //連續模式
            {
                dataList = Tags[chIndex].CreateConsecutiveList(dataNum);
            }
            else if (IsFlickModel)  //閃爍模式
            {
                if (IsVirModel) //虛擬通道閃爍
                {
                    bool isU = false;
                    // Odd channels are treated as voltage. For example, chIndex 3 gives 3 % 2 = 1
                    // and isU true, while 0, 2, 4 and 6 stay false.
                    if (chIndex % 2 > 0) isU = true; //u = 1,3,5,7 奇數

                    dataList = Tags[chIndex].CreateVirFlickList(TestFlick, dataNum, isU);
                }
                else
                {
                    bool isU = false;
                    if (chIndex % 2 > 0) isU = true; //u = 1,3,5,7 奇數

                    dataList = Tags[chIndex].CreateFlickList(TestFlick, dataNum, isU);
                }
            }
            else if (DParamsModel != 0)//暫態電能參數量測
            {
                dataList = Tags[chIndex].CreateDparamsList(DParamsModel, dataNum, 230);
            }
            else //一般
            {
                // Only the sine path uses the scale argument; other phase types build a square
                // wave.
                if (Tags[chIndex].PhaseType == EnumPhaseType.正弦波)
                    dataList = Tags[chIndex].CreateList(scale, dataNum);
                else
                    dataList = Tags[chIndex].CreateSqareList(dataNum);
            }
            #endregion

            //將List<double> 轉成 byte[]
            for (int i = 0; i < dataNum; i++)
            {
                // The cast to Int16 drops the fraction toward zero. BitConverter writes the two
                // bytes in the machine's byte order at offset i * 2, so sample 5 fills bytes 10
                // and 11.
                Byte[] temp = BitConverter.GetBytes((Int16)dataList[i]);
                Array.Copy(temp, 0, bytes, i * 2, 2);
            }

            return bytes;
        }
    }
}
