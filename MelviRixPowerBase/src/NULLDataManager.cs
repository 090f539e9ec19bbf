/*
 * Keeps one shared instance that learns a zero-point offset for each channel and range from
 * provider data, then hands out the offsets that match each element's current ranges. Setup
 * supplies the provider and elements, SetTagNum sizes the arrays, SetChannelRangeList fills the
 * range items and SetNull(true) starts collection. Repeated PreparNULLData calls sum new rows and,
 * at max rows, store clamped averages for RangeIndex. Once the last range is done,
 * SetActiveNullData picks the offsets for each element.
 */
using MelviRix.Data.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Power.Base
{
  public class NULLDataManager
  {
    /// <summary>
    /// Reset replaces this field, so references taken from Instance before a Reset still point at
    /// the old object.
    /// </summary>
    private static NULLDataManager _instance = new NULLDataManager();

    public Action<int> ReadyAtCurrentRange;
    public Action<bool> ActiveNullSeted;

    private const int NullAnalyzeTime = 10;
    private int NullAnalyzeNum;
   
    private IDataProvider provider;
    private int TagNum;
    private long NextNo;
    
    private double[] tmpNullData;
    public bool IsExceeded = false;

    public bool IsNullOn = false;
    public bool IsReady = false;

    public double[] ActiveNullData = null;
    /// <summary>
    /// OFF unless collection is on and finished. Otherwise it is NG if any range item of any
    /// channel was clamped, and OK if none was.
    /// </summary>
    public NullStatus NullState
    {
      get
      {
        NullStatus retVal = NullStatus.OFF;
        if (IsNullOn && IsReady)
        {
          retVal = NullStatus.OK;
          foreach (ChannelRangeNULLValueItem[] items in ChRangeNULLList)
          {
            if (items == null) continue;
            foreach(ChannelRangeNULLValueItem item in items)
            {
              if(item.IsExceeded)
              {
                retVal = NullStatus.NG;
                break;
              }
            }
            if (retVal == NullStatus.NG) break;
          }
        }
        return retVal;
      }
    }

    private List<ProjectElementSetting> elements { get; set; }

    public ChannelRangeNULLValueItem[][] ChRangeNULLList { get; set; }

    public int RangeIndex { get; set; }
    public int RangeCnt { get; set; }

    /// <summary>
    /// Row count at which the sums are averaged. Averaging happens only when the count equals it
    /// exactly.
    /// </summary>
    private long max = 1000000L;

    private NULLDataManager(){
      tmpNullData = null;
      ActiveNullData = null;
      NullAnalyzeNum = 0;
      IsNullOn = false;
      RangeIndex = 0;
    }

    public static NULLDataManager Instance
    {
      get { return _instance; }
    }

    /// <summary>
    ///  追加
    /// </summary>
    /// <param name="provider"></param>
    public void Setup(IDataProvider provider, List<ProjectElementSetting> elements)
    {
      // TagNum is copied here, but ChRangeNULLList is allocated only by SetTagNum or
      // SetNull(false), so one of those must run before collection.
      this.provider = provider;
      this.elements = elements;
      TagNum = provider.TagNum;
    }

    public void Reset()
    {
      _instance = new NULLDataManager();
    }


    public void SetTagNum(int tagNum)
    {
      TagNum = tagNum;

      tmpNullData = new double[TagNum];
      ActiveNullData = new double[TagNum];

      NullAnalyzeNum = 0;
      ChRangeNULLList = new ChannelRangeNULLValueItem[TagNum][];
      for (int i = 0; i < TagNum; i++)
      {
        tmpNullData[i] = 0;
        ActiveNullData[i] = 0;
      }

      IsReady = false;
      IsNullOn = false;

      RangeIndex = 0;
    }

    /// <summary>
    /// PowerBase.InitPeriodの前に行うこと
    /// </summary>
    public void Init()
    {
      // Restarts the row cursor at provider row 0 and clears the sums for a new measurement.
      NextNo = 0;
      NullAnalyzeNum = 0;

      tmpNullData = new double[TagNum];
      for (int i = 0; i < TagNum; i++)
      {
        tmpNullData[i] = 0;
      }
    }

    /// <summary>
    /// Null 設定 
    /// </summary>
    /// <param name="status"></param>
    public void SetNull(bool status)
    {
      IsNullOn = status;
      // Turning collection off discards the sums, offsets and range lists. Turning it on keeps
      // whatever is already there.
      if (!status)
      {
        tmpNullData = new double[TagNum];
        ActiveNullData = new double[TagNum];
        NullAnalyzeNum = 0;
        ChRangeNULLList = new ChannelRangeNULLValueItem[TagNum][];
        for (int i = 0; i < TagNum; i++)
        {
          tmpNullData[i] = 0;
          ActiveNullData[i] = 0;
        }

        IsReady = false;
      }
    }

    public void InitChannelRangeList(int chIndex, int rangeCnt)
    {
      // Leaves every entry null, while PreparNULLData and SetActiveNullData read the entries'
      // members, so those methods expect lists built by SetChannelRangeList.
      ChRangeNULLList[chIndex] = new ChannelRangeNULLValueItem[rangeCnt];
    }

    public void SetChannelRangeList(int chIndex, List<StringValuePair> rangeList)
    {
      ChRangeNULLList[chIndex] = new ChannelRangeNULLValueItem[rangeList.Count];
      for (int i = 0; i < rangeList.Count; i++)
      {
        ChRangeNULLList[chIndex][i] = new ChannelRangeNULLValueItem
        {
          Range = (Osci.RangeType)rangeList[i].DataValue
        };
      }
    }

    public bool GetNull()
    {
      return IsNullOn;
    }

    /// <summary>
    /// ゼロ点データ準備
    /// </summary>
    public void PreparNULLData()
    {
      if (IsNullOn && !IsReady)
      {
        // Number of rows the provider has added since the last call. Zero or a negative value
        // means nothing is read.
        int count = (int)(provider.NextNo - NextNo);
        if (count > 0)
        {
          for (long j = NextNo; j < provider.NextNo; j++)
          {
            for (int i = 0; i < TagNum; i++)
            {
              int tNo = i;
              // Channels with no range list, or one shorter than RangeIndex, are skipped.
              if (ChRangeNULLList[i] != null && ChRangeNULLList[i].Length > RangeIndex)//未設定の場合があるためガード
              {
                double tempvalue = 0;
                ushort dataStatus = 0;
                provider.GetData(tNo, j, ref tempvalue, ref dataStatus);
                // A sample with a nonzero status is left out of the sum, yet its row still counts
                // toward NullAnalyzeNum below.
                if (dataStatus == 0)
                {
                  tmpNullData[tNo] += tempvalue;
                }
              }
            }

            NullAnalyzeNum++;
            if (NullAnalyzeNum == max)
            {
              for (int i = 0; i < TagNum; i++)
              {
                if (ChRangeNULLList[i] != null && ChRangeNULLList[i].Length > RangeIndex)//未設定の場合があるためガード
                {
                  // Divides each channel's sum by the row count. NullAnalyzeNum then keeps rising
                  // past max, so this block does not run again until the count is reset.
                  ChRangeNULLList[i][RangeIndex].NULLValue = tmpNullData[i] / NullAnalyzeNum;
                  double upper = (int)ChRangeNULLList[i][RangeIndex].Range / 1000.0;
                  // For modules where CommonFunc.IsWT5000 is true, the sensor scaling is skipped,
                  // so the same range value of 10000 gives a limit of 2.
                  if (!CommonFunc.IsWT5000(elements[i/2].Module))
                  {
                    //ユニット 入力可能レンジ 50mVは1.8π型センサで入力可能な数値(1000mV/5.9mV*10.6mV=1797mV) WT3000/WT3300のみ

                    if (i % 2 == 0) upper *= (elements[(i/2)].UseVoltSensor == 0) ? 0.6 : 1.92;  //U
                    else upper /= ((elements[(i/2)].UseCurSensor == 0) ? 2: 4);     //I
                  } 
                  upper *= 0.2;//ユニットのタイプに関わらず、ユニットのレンジに対するゼロ点のエラーは0.2%以内であること
                  // Excess in either direction is capped; a value beyond ±upper is clamped to the
                  // limit and flagged.
                  if (ChRangeNULLList[i][RangeIndex].NULLValue > upper)
                  {
                    ChRangeNULLList[i][RangeIndex].IsExceeded = true;
                    ChRangeNULLList[i][RangeIndex].NULLValue = upper;
                  }
                  else if (ChRangeNULLList[i][RangeIndex].NULLValue < -upper)
                  {
                    ChRangeNULLList[i][RangeIndex].IsExceeded = true;
                    ChRangeNULLList[i][RangeIndex].NULLValue = -upper;
                  }
                }
              }

              if (ReadyAtCurrentRange != null) ReadyAtCurrentRange(RangeIndex);

              // Only the last range marks collection finished. RangeIndex is read here but never
              // raised above 0 by this class.
              if (RangeIndex + 1 == RangeCnt) IsReady = true;
            }
          }

          NextNo += count;
        }
      }
    }

    /// <summary>
    /// NULLが正しい設定になるようにチェック
    /// 正しいNULLデータが存在する場合はNULLデータをElementに反映し、NULLデータ監視
    /// </summary>
    public void SetActiveNullData(List<ProjectElementSetting> elements)
    {
      // Does nothing unless collection is on and every range is done. Otherwise ActiveNullData and
      // IsExceeded keep their earlier values.
      if (IsReady && IsNullOn)
      {
        IsExceeded = false;

        // Two slots per element passed in, so ChRangeNULLList must hold at least twice as many
        // channels as there are elements.
        ActiveNullData = new double[elements.Count * 2];

        for (int i = 0; i < elements.Count; i++)
        {
          ActiveNullData[i * 2] = 0;
          ActiveNullData[i * 2 + 1] = 0;
          // The offset comes from the range item whose value equals the element's current U range.
          // With no such item, or with UNull off, the slot stays 0.
          if (elements[i].UNull && ChRangeNULLList[i * 2] != null) //Uゼロ点が存在していれば
          {
            //該当するレンジがあるか確認し、なければ0固定
            ChannelRangeNULLValueItem item = ChRangeNULLList[i * 2].Where(c => (int)c.Range == elements[i].DevURange).FirstOrDefault();
            if (item != null)
            {
              ActiveNullData[i * 2] = item.NULLValue;
              if(item.IsExceeded)
              {
                IsExceeded = true;
              }
            }
          }
          if (elements[i].INull && ChRangeNULLList[i * 2 + 1] != null) //Iゼロ点が存在していれば
          {
            //該当するレンジがあるか確認し、なければ0固定
            ChannelRangeNULLValueItem item = ChRangeNULLList[i * 2 + 1].Where(c => (int)c.Range == elements[i].DevIRange).FirstOrDefault();
            if (item != null)
            {
              ActiveNullData[i * 2 + 1] =item.NULLValue;
              if (item.IsExceeded)
              {
                IsExceeded = true;
              }
            }
          }
        }
        if (ActiveNullSeted != null) ActiveNullSeted(IsExceeded);
      }
    }
  }

  public class ChannelRangeNULLValueItem
  {
    public Osci.RangeType Range { get; set; }
    public double NULLValue { get; set; }
    public Boolean IsExceeded { get; set; }

    public ChannelRangeNULLValueItem()
    {
      NULLValue = 0;
      IsExceeded = false;
    }
  }
}
