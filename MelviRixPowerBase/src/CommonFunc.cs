/*
 * Static helpers used across the power-measurement code, working only on their arguments and the
 * files they name. JSON settings are read and written either with Newtonsoft.Json or with
 * DataContractJsonSerializer; a failure is logged through LogWriter and turned into a default
 * value or a false result rather than thrown. RangeType values are turned into display text
 * through their "RT_" enum names, which encode a number, an optional "m" and a unit. Measured
 * values are formatted by unit, with an SI prefix returned separately. Other helpers compute IIR
 * filter delays in sample points, build element and Sigma lists for harmonic tests, and average
 * one tagged channel read through an IDataProvider.
 */
using Newtonsoft.Json;
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Osci;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace MelviRix.Power.Base
{
  public static class CommonFunc
  {
    /// <summary>
    /// Gives default(T) when the file is missing or when reading or parsing throws; the error is
    /// logged, so callers must check the result themselves.
    /// </summary>
    public static T LoadJson<T>(string filePath)
    {
      T result = default(T);
      try
      {
        if (File.Exists(filePath))
        {
          // Only tokens directly after a colon are changed: {"a":NaN} becomes {"a":null}, but "a":
          // NaN with a space is left as it is. The other LoadJson overload does no such
          // replacement.
          string jsonStr = File.ReadAllText(filePath).Replace(":INF", ":null").Replace(":NaN", ":null");
          result = JsonConvert.DeserializeObject<T>(jsonStr);
        }
      }
      catch (Exception e)
      {
        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in LoadJson(). Detail:{0}", e.Message));
      }

      return result;
    }

    /// <summary>
    /// Uses DataContractJsonSerializer rather than Newtonsoft. If parsing fails, or jsonStr is null
    /// so GetBytes throws, the freshly constructed new T() is returned after logging.
    /// </summary>
    public static T JsonStringToObject<T>(string jsonStr) where T : new()
    {
      T t = new T();
      try
      {
        using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
        {
          DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
          t = (T)serializer.ReadObject(stream);
          return t;
        }
      }
      catch (Exception e)
      {
        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in JsonStringToObject(). Detail:{0}", e.Message));
      }

      return t;
    }

    /// <summary>
    /// The RT_ name of a range value, else fallback: ToString may give a Range name of the same
    /// value.
    /// </summary>
    private static string RTName(RangeType type, string fallback)
    {
      // Takes the first name in Enum.GetNames order that starts with "RT_" and parses to the same
      // value. Array.Find returns null when there is none, which selects the fallback. Callers
      // strip three characters from the result either way.
      return Array.Find(Enum.GetNames(typeof(RangeType)), n => n.StartsWith("RT_") && Enum.Parse(typeof(RangeType), n).Equals(type)) ?? fallback;
    }

    /// <summary>
    /// DL上的量程显示，需要考虑乘以0.6获取真实值
    /// </summary>
    public static string ExtractDLURangeTypeString(RangeType type)
    {
      // With a name such as "RT_100mV" the steps below give "100mV", a numeric part of 100, 100 ×
      // 0.6 = 60, and the result "60mV(100mV)".
      string str = type.ToString();

      if (type == RangeType.NoRange)
      {
        return str;
      }

      if (type == RangeType.x1000V_7B)
      {
        return "1000V(2000V)";
      }

      // Removes the "RT_" prefix; what remains must end in the unit letter, optionally preceded by
      // "m".
      str = RTName(type, str).Substring(3);

      int offset = str.Length - 1;
      string unit = "V";

      // offset marks where the number ends: one character before the end for "V", two for "mV".
      // The name needs at least two characters after the prefix, or Substring throws.
      if (str.Substring(str.Length - 2, 1) == "m")
      {
        offset = str.Length - 2;
        unit = "mV";
      }

      str = str.Replace("_", ".");

      // double.Parse runs after underscores have become dots, so a name such as "RT_1_5V" yields
      // 1.5 × 0.6 = 0.9 and "0.9V(1.5V)".
      double newValue = double.Parse(str.Substring(0, offset)) * 0.6;

      return newValue.ToString() + unit + "(" + str + ")";
    }

    /// <summary>
    /// Reverses the 0.6 display factor: the enum's numeric value is the range divided by 0.6, with
    /// 1000000 as a special case.
    /// </summary>
    public static RangeType GetDLURangeType(double range)
    {
      RangeType result;

      if (range == 1000000)
      {
        result = RangeType.x1000V_7B;
      }
      else
      {
        // Convert.ToInt32 rounds half to even, so 60 / 0.6 gives 100 when the division is exact.
        // The cast does not check that the value is a defined member.
        result = (RangeType)Convert.ToInt32(range / 0.6);
      }

      return result;
    }
    /// <summary>
    /// The numeric enum value is twice the range, so 0.5 maps to (RangeType)1 and 2.5 to
    /// (RangeType)5.
    /// </summary>
    public static RangeType GetDLIRangeType(double range)
    {
      return (RangeType)Convert.ToInt32(range * 2);
    }

    /// <summary>
    /// Unlike the DL variants, no scaling is applied and underscores are kept. Two members have
    /// fixed labels.
    /// </summary>
    public static string ExtractWTURangeTypeString(RangeType type)
    {
      string str = type.ToString();

      if (type == RangeType.NoRange)
      {
        return str;
      }

      if (type == RangeType.x1000V_1000)
      {
        return "1000V(1500VDC)";
      }


      if (type == RangeType.x1500_15)
      {
        return "1.5V";
      }

      str = RTName(type, str).Substring(3);
      return str;
    }

    /// <summary>
    /// Halves the numeric part and prefixes "S": a name such as "RT_200mV" gives 100 and
    /// "S100mV(200mV)". Underscores are not converted first, so the numeric part must parse as it
    /// stands.
    /// </summary>
    public static string ExtractIRangeTypeString(RangeType type)
    {
      string str = type.ToString();

      if (type == RangeType.NoRange)
      {
        return str;
      }

      str = RTName(type, str).Substring(3);

      int offset = str.Length - 1;
      string unit = "V";

      if (str.Substring(str.Length - 2, 1) == "m")
      {
        offset = str.Length - 2;
        unit = "mV";
      }


      double newValue = double.Parse(str.Substring(0, offset)) / 2;

      string curValue = newValue.ToString() + unit + "(" + str + ")"; 


      return "S" + curValue;
    }
    
    /// <summary>
    /// A lookup by type code (0, 2 and 1, marked EK_T, EK_S and EK_F): iRange is the range in
    /// milli-units. Any other type code or unlisted value gives "".
    /// </summary>
    public static string ExtractWTIRangeTypeString_bak(int type, int iRange)
    {
      string result = "";
      string enumStr = iRange.ToString();

      if (type == 0) //EK_T
      {
        switch (iRange)
        {
          case 0:
            result = enumStr;
            break;
          case 5:
            result = "5mA";
            break;
          case 10:
            result = "10mA";
            break;
          case 20:
            result = "20mA";
            break;
          case 50:
            result = "50mA";
            break;
          case 100:
            result = "100mA";
            break;
          case 200:
            result = "200mA";
            break;
          case 500:
            result = "500mA";
            break;
          case 1000:
            result = "1A";
            break;
          case 2000:
            result = "2A";
            break;
          case 5000:
            result = "5A";
            break;
          case 10000:
            result = "10A";
            break;
          case 20000:
            result = "20A";
            break;
          case 30000:
            result = "30A";
            break;
          default:
            result = "";
            break;
        }

      }
      else if (type == 2) //EK_S
      {
        switch (iRange)
        {
          case 0:
            result = enumStr;
            break;
          case 50:
            result = "S50mV";
            break;
          case 100:
            result = "S100mV";
            break;
          case 200:
            result = "S200mV";
            break;
          case 500:
            result = "S500mV";
            break;
          case 1000:
            result = "S1V";
            break;
          case 2000:
            result = "S2V";
            break;
          case 5000:
            result = "S5V";
            break;
          case 10000:
            result = "S10V";
            break;
          default:
            result = "";
            break;
        }

      }
      else if (type == 1) //EK_F
      {
        // For type 1 the keys are truncated values: 6 gives "6.67mA" and 33 gives "33.3mA", and 0
        // means "Auto".
        switch (iRange)
        {
          case 0:
            result = "Auto";
            break;
          case 5:
            result = "5mA";
            break;
          case 6:
            result = "6.67mA";
            break;
          case 10:
            result = "10mA";
            break;
          case 16:
            result = "16.7mA";
            break;
          case 20:
            result = "20mA";
            break;
          case 25:
            result = "25mA";
            break;
          case 33:
            result = "33.3mA";
            break;
          case 50:
            result = "50mA";
            break;
          case 66:
            result = "66.7mA";
            break;
          case 100:
            result = "100mA";
            break;
          case 167:
            result = "167mA";
            break;
          case 200:
            result = "200mA";
            break;
          case 250:
            result = "250mA";
            break;
          case 333:
            result = "333mA";
            break;
          case 500:
            result = "500mA";
            break;
          case 667:
            result = "667mA";
            break;
          case 1000:
            result = "1A";
            break;
          default:
            result = "";
            break;
        }
      }
      return result;
    }

    /// <summary>
    /// iRange is read as a RangeType value, and 0 returns that value's ToString unchanged.
    /// </summary>
    public static string ExtractWTIRangeTypeString(int type, int iRange)
    {
      string result = ((RangeType)iRange).ToString();
        
      if (iRange == 0)
      {
        return result;
      }
      string middleStr = "";

      // With a hypothetical name "RT_1_5V", type 0 gives "1.5A", type 2 gives "S1.5V", and any
      // other type code takes the final branch, which again gives "1.5A".
      result = RTName((RangeType)iRange, result).Substring(3);

      if (type == 0) //EK_T
      {
        middleStr = result.Replace("_", ".").Replace("V","A");
      }
      else if (type == 2) //EK_S
      {
        middleStr = "S" + result.Replace("_", ".");

      }
      else //EK_F
      {
        middleStr = result.Replace("_", ".").Replace("V", "A");
      }
      
      return middleStr;
    }

    /// <summary>
    /// Same prefix stripping as the other range helpers, with no scaling; underscores become
    /// decimal points.
    /// </summary>
    public static string ExtractURangeTypeString(RangeType type)
    {
      string result = type.ToString();

      if (type == RangeType.NoRange)
      {
        return result;
      }
      result = RTName(type, result).Substring(3);
      return result.Replace("_", ".");
    }

    /// <summary>
    /// Only four shunt values have a label; any other value gives "".
    /// </summary>
    public static string ExtractIResistanceString(IResistance resist)
    {
      string value = "";
      if (resist == IResistance.Shunt_1A)
      {
        value = "1Ω";
      }
      else if (resist == IResistance.Shunt_1_5A)
      {
        value = "1.5Ω";
      }
      else if (resist == IResistance.Shunt_5A)
      {
        value = "5Ω";
      }
      else if (resist == IResistance.Shunt_10A)
      {
        value = "10Ω";
      }

      return value;
    }

    /// <summary>
    /// The enum name must contain an underscore, because element 1 of the split is used. Any wiring
    /// other than x1P2W gets a "(Sigma" + letter + ")" suffix.
    /// </summary>
    public static string ExtractWiringTypeString(WiringType type, int index)
    {
      string[] str = type.ToString().Split(new char[] { '_' });

      string value = "";
      if (type != WiringType.x1P2W)
      {
        ASCIIEncoding encoding = new ASCIIEncoding();
        // Maps index 1 to 'A', 2 to 'B' and so on, so index 2 yields "(SigmaB)".
        byte[] btChar = new byte[] { (byte)(0x41 + index - 1) };
        value = "(Sigma" + encoding.GetString(btChar) + ")";
      }

      return str[1] + value;
    }

    /// <summary>
    /// 后台统计是电工要求这么显示
    /// </summary>
    public static string ExtractSynchronization(int i)
    {
      // i = 0 gives "U1". In 1..16, odd i gives U((i+1)/2) and even i gives I(i/2): 3 gives "U2"
      // and 4 gives "I2". Any other i leaves j at 0 and returns "".
      int j = 0;
      string str = "U{0}";
      if (i == 0)
      {
        return "U1";
      }
      if ((i > 0) && (i <= 16))
      {
        if (i % 2 == 0)
        {
          j = i / 2;
          str = "I{0}";
        }
        else
        {
          j = (i + 1) / 2;
        }
      }
      return (j != 0) ? string.Format(str, j) : "";
    }

    /// <summary>
    /// 获取函数用于显示
    /// </summary>
    public static string ExtractSFunctionTypeString(SFunctionType type)
    {
      // Needs at least one underscore in the enum name. Only the first two parts are joined, so
      // "A_B" becomes "A * B".
      string[] result = type.ToString().Split(new char[] { '_' });

      return result[0] + " * " + result[1];
    }

    /// <summary>
    /// preUnit is only filled for an OK status; otherwise newValue carries the status label.
    /// </summary>
    public static void ConvertValueToString(double value, DataStatus status, int digitsCnt, string unit, out string newValue, out string preUnit)
    {
      preUnit = "";

      if (status == DataStatus.OK)
      {
        ValueToString(value, digitsCnt, unit, out newValue, out preUnit); 
      }
      else
      {
        newValue = DataStatusHelper.GetStatusLabel(status);
      }
    }

    /// <summary>
    /// The number formatted here comes from MAX_Value, picked by unit, and not from the value
    /// argument. With digitsCnt 5 and unit "V", -40 goes through ValueToString and comes out as
    /// "-40.000".
    /// </summary>
    public static void MeasValueFormater(double value, DataStatus status, int digitsCnt, string unit, out string newValue, out string preUnit)
    {
      preUnit = "";
      // Replaced below for "%", "°" and "Hz"; every other unit keeps -(digitsCnt - 1) × 10.
      double MAX_Value = (-1 * (digitsCnt - 1) * 10);
      
      //time这个项目比较特殊，需要特殊处理下。
      //固定显示99d23h59m59.9s
      if (unit == "s")
      {
        newValue = "99d23h59m59.9s";
        return;
      }
      if (unit == "%")
      {
        MAX_Value = -9999;
      }
      else if (unit == "°")
      {
        MAX_Value = -180;
      }
      else if (unit == "Hz")
      {
        MAX_Value = 10;
      }
      ValueToString(MAX_Value, digitsCnt, unit, out newValue, out preUnit);

    }

    /// <summary>
    /// NaN yields an empty string. preUnit is only set on the NormalFormat path; the "%", "°", "s"
    /// and empty-unit branches always leave it "".
    /// </summary>
    public static void ValueToString(double value, int digitsCnt, string unit, out string newValue, out string preUnit)
    {
      preUnit = "";
      double absValue = Math.Abs(value);

      if (double.IsNaN(value) == false)
      {
        if (String.IsNullOrEmpty(unit))
        {
          newValue = Format(value, digitsCnt);
          return;
        }
        else if (unit == "%")
        {
          newValue = PercentToValue(value, digitsCnt);
          return;
        }
        else if (unit == "°")
        {
          newValue = PhaseToValue(value);
          return;
        }
        else if (unit == "s")
        {
          newValue = TimeToValue(value);
          return;
        }
        else
        {
          NormalFormat(absValue, value, digitsCnt, unit, out newValue, out preUnit);
          return;
        }
      }
      else
      {
        newValue = string.Format("{0}", "");
      }
    }

    /// <summary>
    /// value is in seconds, and larger units appear only once one of them is nonzero: 3725.372
    /// gives "1h2m5.4s" and 4.372 gives "4.4s".
    /// </summary>
    public static string TimeToValue(double value)
    {
      // Converts to whole milliseconds in an int. Above about 2147483 seconds Convert.ToInt32
      // throws OverflowException, which this method does not catch.
      TimeSpan sp = new TimeSpan(0, 0, 0, 0, Convert.ToInt32(value * 1000));
      
      string result = "";
      if (sp.Days > 0)
      {
        result += string.Format("{0}d", sp.Days);
      }

      if (sp.Days > 0 || sp.Hours > 0)
      {
        result += string.Format("{0}h", sp.Hours);
      }
      
      if (sp.Days > 0 || sp.Hours > 0 || sp.Minutes > 0)
      {
        result += string.Format("{0}m", sp.Minutes);
      }
      //秒后面显示一位小数，例如4.372秒应显示4.4秒
      double m = Math.Round(sp.Milliseconds / 1000.0, 1);
      // The rounding touches only the millisecond part, so 59.96 s gives 59 + 1.0 and prints
      // "60.0s".
      double s = sp.Seconds + m;
      result += string.Format("{0}s", s.ToString("F1"));
      return result;
    }

    /// <summary>
    /// 相位范围-180°~180°
    /// </summary>
    public static string PhaseToValue(double value)
    {
      // Shifts by whole turns into -180..180, both ends included: 540 becomes 180 and 190 becomes
      // -170.
      while (value > 180)
      {
        value -= 360;
      }
      while (value < -180)
      {
        value += 360;
      }
      return value.ToString("F3");
    }

    public static string PercentToValue(double value, int digitsCnt)
    {
      return Format(value, digitsCnt); ;
    }

    /// <summary>
    /// Rounds to six significant digits, then prints four decimals: 50.123456 becomes "50.1235".
    /// </summary>
    public static string FreqToValue(double value)
    {
      return double.Parse(Format(value, 6)).ToString("F4");
    }

    /// <summary>
    /// Writes UTF-8 JSON from DataContractJsonSerializer, overwriting the file. Returns false after
    /// logging if anything throws, including the Newtonsoft call before it.
    /// </summary>
    public static bool SaveJson<T>(string filePath, T data)
    {
      bool result = false;
      try
      {
        JsonConvert.SerializeObject(data);
        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
        using (MemoryStream stream = new MemoryStream())
        {
          serializer.WriteObject(stream, data);
          string jsonString = Encoding.UTF8.GetString(stream.ToArray());
          File.WriteAllText(filePath, jsonString);
          result = true;
        }

      }
      catch (Exception e)
      {
        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in SaveJson(). Detail:{0}", e.ToString()));
      }

      return result;
    }

    public static bool SaveJson2<T>(string filePath, T data)
    {
      bool result = false;
      try
      {
        JsonConvert.SerializeObject(data);
        // The contract is built from the runtime type of data, not from T; a null data throws
        // here, which is caught and gives false.
        DataContractJsonSerializer serializer = new DataContractJsonSerializer(data.GetType());
        using (MemoryStream stream = new MemoryStream())
        {
          serializer.WriteObject(stream, data);
          string jsonString = Encoding.UTF8.GetString(stream.ToArray());
          File.WriteAllText(filePath, jsonString);
          result = true;
        }

      }
      catch (Exception e)
      {
        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in SaveJson(). Detail:{0}", e.ToString()));
      }

      return result;
    }

    /// <summary>
    /// Writes Newtonsoft output, so the file format differs from the one SaveJson writes for the
    /// same object.
    /// </summary>
    public static bool SaveJsonByNewtonJson<T>(string filePath, T data)
    {
      bool result = false;
      try
      {
        string jsonString = JsonConvert.SerializeObject(data);
        File.WriteAllText(filePath, jsonString);
        result = true;
      }
      catch (Exception e)
      {
        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in SaveJson(). Detail:{0}", e.ToString()));
      }

      return result;
    }

    /// <summary>
    /// Returns true only when the file exists and parses. A missing file or a parse error returns
    /// false and leaves setting as a new T().
    /// </summary>
    public static bool LoadJson<T>(string filePath, out T setting) where T : new()
    {
      bool result = false;
      setting = new T();
      try
      {
        if (File.Exists(filePath))
        {
          string jsonString = File.ReadAllText(filePath);

          using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
          {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            setting = (T)serializer.ReadObject(stream);
            result = true;
          }
        }
      }
      catch (Exception e)
      {
        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in LoadJson(). Detail:{0}", e.Message));
      }

      return result;
    }

    /// <summary>
    /// The Newtonsoft counterpart of the overload above. A file holding the JSON literal null
    /// leaves setting null while the method returns true.
    /// </summary>
    public static bool LoadJsonByNewtonJson<T>(string filePath, out T setting) where T : new()
    {
      bool result = false;
      setting = new T();

      try
      {
        if (File.Exists(filePath))
        {
          string jsonStr = File.ReadAllText(filePath);

          setting = JsonConvert.DeserializeObject<T>(jsonStr);
          result = true;
        }
      }
      catch (Exception e)
      {
        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in LoadJson(). Detail:{0}", e.Message));
      }

      return result;
    }


    /// <summary>
    /// 注意，广义LowPass，是与wp比较，而不是与wn比较，wp称为通带频率，wn称为阻带频率
    /// 要注意查看正确的频率，基本上都是大写的W,而且比wp还要大的频率
    /// 返回的是多少个点， 要注意不是对应这个频率的相位
    /// </summary>
    /// <param name="sampleRate">采样频率</param>
    /// <param name="w">频率</param>
    /// <param name="wn">窄带滤波器的截止频率</param>
    public static int PhiBackIIR(int sampleRate, double w, double wn)
    {
      int rslt = 0;
      // wn is the cutoff. The result counts sample points: the phase lag at w, in cycles, times
      // the samples in one cycle of w (sampleRate / w). Any case not matched below, such as w ≤ 0,
      // wn < 0 or wn > 6000, gives 0.
      if (wn == 0)//广义LowPass Filter
      {
        rslt = 0;
      }
      else if (wn < 1000)
      {
        if (wn > w && w > 0)
        {
          // Below 1000 the lag is a first-order term atan(w/wn) plus two second-order terms with
          // coefficients 2cos(π/5) and 2cos(2π/5).
          double xxp = Math.Atan(w / wn);
          double yyp = wn * wn - w * w;

          double xl = Math.Atan((2 * Math.Cos(Math.PI / 5) * wn * w) / yyp);
          double yl = Math.Atan((2 * Math.Cos(2 * Math.PI / 5) * wn * w) / yyp);
          double angle = (xxp + xl + yl) / (2 * Math.PI);
          // Math.Round rounds half to even before the cast. For sampleRate 10000 and w = wn = 500
          // the equality branch below gives 20 × 0.625 = 12.5, which rounds to 12.
          rslt = (int)Math.Round(sampleRate / w * angle);
        }
        else if (w > wn && wn > 0)
        {
          double xxp = Math.Atan(w / wn);
          double yyp = wn * wn - w * w;

          // Above wn the denominator is negative, so atan is negative; adding π keeps each
          // second-order term's phase in (π/2, π) instead of letting it jump back.
          double xl = Math.PI + Math.Atan((2 * Math.Cos(Math.PI / 5) * wn * w) / yyp);
          double yl = Math.PI + Math.Atan((2 * Math.Cos(2 * Math.PI / 5) * wn * w) / yyp);
          double angle = (xxp + xl + yl) / (2 * Math.PI);
          rslt = (int)Math.Round(sampleRate / w * angle);
        }
        else if (w == wn && w > 0)
        {
          // At w == wn the denominator would be zero, so a fixed lag in cycles is used instead.
          double angle = 0.625;
          rslt = (int)Math.Round(sampleRate / w * angle);
        }
      }
      else if (wn >= 1000 && wn <= 6000)
      {
        // From 1000 to 6000 only two second-order terms are used, with coefficients 2cos(π/8) and
        // 2cos(3π/8), and no first-order term.
        if (wn > w && w > 0)
        {
          double yyp = wn * wn - w * w;

          double xl = Math.Atan((2 * Math.Cos(Math.PI / 8) * wn * w) / yyp);
          double yl = Math.Atan((2 * Math.Cos(3 * Math.PI / 8) * wn * w) / yyp);
          double angle = (xl + yl) / (2 * Math.PI);
          rslt = (int)Math.Round(sampleRate / w * angle);
        }
        else if (w > wn && wn > 0)
        {
          double yyp = wn * wn - w * w;

          double xl = Math.PI + Math.Atan((2 * Math.Cos(Math.PI / 8) * wn * w) / yyp);
          double yl = Math.PI + Math.Atan((2 * Math.Cos(3 * Math.PI / 8) * wn * w) / yyp);
          double angle = (xl + yl) / (2 * Math.PI);
          rslt = (int)Math.Round(sampleRate / w * angle);
        }
        else if (w == wn && w > 0)
        {
          // For sampleRate 10000 and w = wn = 1000 this gives 10 × 0.5 = 5 points.
          double angle = 0.5;
          rslt = (int)Math.Round(sampleRate / w * angle);
        }
      }
      return rslt;
    }

    /// <summary>
    /// The same branches and formulas as PhiBackIIR, with the rounded value returned as a double
    /// instead of an int.
    /// </summary>
    public static double PhiBackIIRDouble(int sampleRate, double w, double wn)
    {
      double rslt = 0;
      if (wn == 0)//广义LowPass Filter
      {
        rslt = 0;
      }
      else if (wn < 1000)
      {
        if (wn > w && w > 0)
        {
          double xxp = Math.Atan(w / wn);
          double yyp = wn * wn - w * w;

          double xl = Math.Atan((2 * Math.Cos(Math.PI / 5) * wn * w) / yyp);
          double yl = Math.Atan((2 * Math.Cos(2 * Math.PI / 5) * wn * w) / yyp);
          double angle = (xxp + xl + yl) / (2 * Math.PI);
          rslt = Math.Round(sampleRate / w * angle);
        }
        else if (w > wn && wn > 0)
        {
          double xxp = Math.Atan(w / wn);
          double yyp = wn * wn - w * w;

          double xl = Math.PI + Math.Atan((2 * Math.Cos(Math.PI / 5) * wn * w) / yyp);
          double yl = Math.PI + Math.Atan((2 * Math.Cos(2 * Math.PI / 5) * wn * w) / yyp);
          double angle = (xxp + xl + yl) / (2 * Math.PI);
          rslt = Math.Round(sampleRate / w * angle);
        }
        else if (w == wn && w > 0)
        {
          double angle = 0.625;
          rslt = Math.Round(sampleRate / w * angle);
        }
      }
      else if (wn >= 1000 && wn <= 6000)
      {
        if (wn > w && w > 0)
        {
          double yyp = wn * wn - w * w;

          double xl = Math.Atan((2 * Math.Cos(Math.PI / 8) * wn * w) / yyp);
          double yl = Math.Atan((2 * Math.Cos(3 * Math.PI / 8) * wn * w) / yyp);
          double angle = (xl + yl) / (2 * Math.PI);
          rslt = Math.Round(sampleRate / w * angle);
        }
        else if (w > wn && wn > 0)
        {
          double yyp = wn * wn - w * w;

          double xl = Math.PI + Math.Atan((2 * Math.Cos(Math.PI / 8) * wn * w) / yyp);
          double yl = Math.PI + Math.Atan((2 * Math.Cos(3 * Math.PI / 8) * wn * w) / yyp);
          double angle = (xl + yl) / (2 * Math.PI);
          rslt = Math.Round(sampleRate / w * angle);
        }
        else if (w == wn && w > 0)
        {
          double angle = 0.5;
          rslt = Math.Round(sampleRate / w * angle);
        }
      }
      return rslt;
    }

    /// <summary>
    /// Any test type without a case here returns "".
    /// </summary>
    public static string GetSpecialTestTypeName(TestTypes type)
    {
      string result = "";
      switch (type)
      {
        case TestTypes.VoltageFlick:
          result = "电压闪变";
          break;
        case TestTypes.VoltageSwitch:
          result = "手动开关";
          break;
        case TestTypes.CurrentFlick:
          result = "虚拟闪变";
          break;
        case TestTypes.CurrentSwitch:
          result = "投切测试";
          break;
        case TestTypes.HarmonicInPowerRange:
          result = "风电谐波";
          break;
        case TestTypes.IEC6100032:
          result = "IEC61000-3-2(Ed5)";
          break;
        case TestTypes.IEC61000312:
          result = "IEC61000-3-12(Ed2)";
          break;
        default:
          break;
      }

      return result;
    }

    /// <summary>
    /// A null value gives ""; otherwise the text uses a fixed 24-hour pattern that does not depend
    /// on culture.
    /// </summary>
    public static string GetDataTime(DateTime? dt)
    {
      if (dt == null)
      {
        return "";
      }
      else
      {
        return dt.Value.ToString("yyyy-MM-dd HH:mm:ss");
      }
    }

    /// <summary>
    /// Joins with backslashes, so the path uses Windows separators.
    /// </summary>
    public static string GetAppDataFolder()
    {
      string result = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + CommonParams.settingFileSubFolder;
      return result;
    }

    public static string GetReportInfoFilePath()
    {
      return GetAppDataFolder() + @"\" + CommonParams.reportInfoFileName;
    }
    /// <summary>
    /// 获取测试模块 ELEMENT只显示 
    /// </summary>
    public static ObservableCollection<ComboBoxDataItem> GetTestModuleItems( MonitorSetModel monitorSet, FunctionSettingDataModel FuncSet, List<ProjectElementSetting> elements)
    {
      ObservableCollection<ComboBoxDataItem> result = new ObservableCollection<ComboBoxDataItem>();

      // Element i is paired with ListHarmonicGroup[i], so that list needs at least as many entries
      // as elements. A PhaseSystem that is neither Single nor Three gives an empty list.
      if (monitorSet.PhaseSystem == (int)PhaseSystemType.Single)
      {
        for (int i = 0; i < elements.Count; i++)
        {
          if (FuncSet.ListHarmonicGroup[i].IsCalcHarm)
          {
            result.Add(new ComboBoxDataItem(string.Format("E{0}", elements[i].EleNo), string.Format("E{0}", elements[i].EleNo)));
          }
        }
      }
      else if (monitorSet.PhaseSystem == (int)PhaseSystemType.Three)
      {

        for (int i = 0; i < elements.Count; i++)
        {
          if (FuncSet.ListHarmonicGroup[i].IsCalcHarm)
          {

            // The three-phase entry is taken from the group's first element. Only 3P4W, 3V3A3A and
            // 3P3W add items, and any other wiring adds nothing.
            if ((int)elements[i].Wiring == (int)WiringType.x3P4W || (int)elements[i].Wiring == (int)WiringType.x3V3A3A)
            {
              // WiringNo 1 gives "SigmaA" as the display text and "S1" as the value that
              // GetCalcElements parses.
              string displayStr = string.Format("Sigma{0}", (char)(0x41 + elements[i].WiringNo - 1));
              result.Add(new ComboBoxDataItem(displayStr, string.Format("S{0}", elements[i].WiringNo)));
              // Together with the loop's own i++, this skips the group's other two elements; the
              // 3P3W branch below skips one.
              i += 2;
            }
            else if ((int)elements[i].Wiring == (int)WiringType.x3P3W)
            {
              string displayStr = string.Format("Sigma{0}", (char)(0x41 + elements[i].WiringNo - 1));
              result.Add(new ComboBoxDataItem(displayStr, string.Format("S{0}", elements[i].WiringNo)));
              i += 1;
            }
          }

        }
      }
      return result;
    }

    /// <summary>
    /// Parses the "E{n}" or "S{n}" values built by GetTestModuleItems. A null or empty moduleNo is
    /// treated as "E1".
    /// </summary>
    public static List<int> GetCalcElements(string moduleNo, List<ProjectElementSetting> elements)
    {
      if (String.IsNullOrEmpty(moduleNo))
      {
        moduleNo = "E1";
      }

      List<int> result = new List<int>();

      string type = moduleNo.Substring(0, 1);
      // Only one character is read, so "E12" yields 1, a one-character string makes Substring
      // throw, and a non-digit makes Convert throw.
      int no = Convert.ToInt32(moduleNo.Substring(1, 1));

      if (type == "E")
      {
        result.Add(no);
      }
      else
      {
        // Any prefix other than "E" selects every element whose WiringNo matches, in list order;
        // no match gives an empty list.
        foreach (var ele in elements.Where(c => c.WiringNo == no))
        {
          result.Add(ele.EleNo);
        }
      }
      return result;
    }

    /// <summary>
    /// None and any unlisted status share the label used for Created.
    /// </summary>
    public static string GetTestStatusStr(TestRunStatus status)
    {
      string result = "";
      switch (status)
      {
        case TestRunStatus.Created:
          result = "未开始";
          break;
        case TestRunStatus.Running:
          result = "运行中";
          break;
        case TestRunStatus.Paused:
          result = "暂停";
          break;
        case TestRunStatus.Interrupt:
          result = "中断";
          break;
        case TestRunStatus.Stoped:
          result = "结束";
          break;
        case TestRunStatus.None:
        default:
          result = "未开始";
          break;
      }
      return result;
    }

    /// <summary>
    /// Averages samples startNo..endNo inclusive of the tag named "{eleNo}:{func}". A single non-OK
    /// sample, or an empty range, gives NaN: samples 1, 2 and 3 all OK give 2.
    /// </summary>
    public static double CalcChAvg(IDataProvider provider, long startNo, long endNo, string eleNo, string func)
    {
      double result = Double.NaN;

      string comment = string.Format("{0}:{1}", eleNo, func);

      int idx = GetTagIndex(provider, comment);
      List<double> sumList = new List<double>();
      bool avgValid = true;
      for (long i = startNo; i <= endNo; i++)
      {
        double v;
        DataStatus s; byte u;
        provider.GetData(idx, i, out v, out s, out u);
        if (s == DataStatus.OK)
        {
          sumList.Add(v);
        }
        else
        {
          avgValid = false;
        }



      }
      if (avgValid)
      {
        if (sumList.Count > 0)
          result = sumList.Average();
      }

      return result;
    }

    /// <summary>
    /// A linear scan with exact, case-sensitive comparison. It returns the first matching index, or
    /// -1 when no tag matches.
    /// </summary>
    public static int GetTagIndex(IDataProvider provider, string tagComment)
    {
      int index = -1;
      //根据名称进行过滤
      for (int tagIndex = 0; tagIndex < provider.TagNum; tagIndex++)
      {
        if (provider.Tags[tagIndex].tagComment == tagComment)
        {
          index = tagIndex;
          break;
        }
      }
      return index;
    }

    public static long GetUnixTime(DateTime dt)
    {
      // DateTime.Subtract ignores Kind, so a local time is counted as if it were UTC. The cast
      // truncates fractions toward zero.
      return (long)(dt.Subtract(new DateTime(1970, 1, 1, 0, 0, 0))).TotalSeconds;
    }

    #region

    /// <summary>
    /// Needs an underscore in the enum name. A third part is shown in parentheses; padright adds 4
    /// spaces after a suffix and 16 when there is none.
    /// </summary>
    public static string ExtractWiringTypeString(WiringType type, bool padright = false)
    {
      string[] str = type.ToString().Split(new char[] { '_' });

      string value = str[1];

      if (str.Length > 2)
      {
        value = value + "(" + str[2] + ")";
        if (padright)
        {
          value += "    ";
        }
      }
      else
      {
        if (padright)
        {
          value += "                ";
        }
      }

      return value;
    }

    /// <summary>
    /// Returns 100 for NoRange or when parsing fails, the failure being logged. A name such as
    /// "RT_500mV" gives 0.5 and "RT_1_5V" gives 1.5.
    /// </summary>
    public static double ExtractRangeTypeDouble(RangeType rangeType)
    {
      double res = 100;
      try
      {
        if (rangeType != RangeType.NoRange)
        {
          string str = rangeType.ToString();
          str = RTName(rangeType, str).Substring(3);
          //去下划线
          str = str.Replace("_", ".").Replace("V", "");
          // A trailing "m" means milli, so the number is divided by 1000.
          if (str.EndsWith("m"))
          {
            res = Convert.ToDouble(str.Replace("m", "")) / 1000.0;
          }
          else
          {
            res = Convert.ToDouble(str);
          }
        }
      }
      catch (Exception ex)
      {

        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Range Error! {0} {1}", rangeType.ToString(), ex.Message));
      }

      return res;

    }

    /// <summary>
    /// 获取该digit下的最大值，根据metric unit的最大值，  according to metric unit
    /// </summary>
    /// <param name="digit">要显示的插件</param>
    /// <returns>插件目前对应的最大值</returns>
    public static double GetMaxValue(int digit)
    {
      // A digit count of zero or less means no limit.
      double result = double.MaxValue;
      if (digit > 0)
      {
        result = 0;
        for (int i = 0; i < digit; i++)
        {
          // Sums 9 × 10^i, which gives 10^digit - 1: 3 gives 999.
          result += 9 * Math.Pow(10, i);
        }

      }
      return result;
    }



    /// <summary>
    /// Wirings not listed give "".
    /// </summary>
    public static string WTWiringStr(WiringType wiring)
    {
      string strWiring = "";
      switch (wiring)
      {
        case WiringType.x1P2W:
          strWiring = "P1W2";
          break;

        case WiringType.x1P3W:
          strWiring = "P1W3";
          break;

        case WiringType.x3P3W:
          strWiring = "P3W3";
          break;

        case WiringType.x3P4W:
          strWiring = "P3W4";
          break;

        case WiringType.x3V3A3A:
          strWiring = "V3A3";
          break;
      }

      return strWiring;
    }

    public static bool IsWT5000(String module)
    {
      bool result = false;
      // Enum.Parse is case-sensitive and throws for a name that is not a member; this method does
      // not catch it.
      ElementModuleType moduleType = module.ToEnum<ElementModuleType>();

      switch (moduleType)
      {
        case ElementModuleType.x165A150V:
        case ElementModuleType.x550A150V:
        case ElementModuleType.x5A150V:
          result = true;
          break;
        default:

          break; ;
      }
      return result;
    }


    /// <summary>
    /// 如果文件夹路径太长，做一下额外处理
    /// </summary>
    public static string GetSimplePath(string path)
    {
      // Paths of 60 characters or fewer come back unchanged.
      string des = path;
      if (path.Length > 60)
      {
        string[] strSplit = path.Split('\\');
        des = "";
        int index = strSplit.Length - 1;
        // Prepends trailing segments until the text exceeds 55 characters; the segment that
        // crosses the limit is kept, so the result may be longer than 55.
        for (; index >= 0 && des.Length <= 55; index--)
        {
          des = strSplit[index] + "\\" + des;
        }
        // The first iteration left a trailing backslash; this cuts from the last one.
        des = des.Remove(des.LastIndexOf("\\"));//剔除掉最后面的\符号

        // Marks that leading segments were dropped. A path with no backslash comes back whole,
        // with no prefix.
        if (index > 0)
        {
          des = "...\\" + des;
        }
      }
      return des;
    }


    /// <summary>
    /// 根据小数点个数转化成字符串。
    /// </summary>
    static string Format(double value, int digitsCnt)
    {
      // Shows digitsCnt digits in total: the integer digits plus digitsCnt minus those as
      // decimals. 1.23456 with 5 gives "1.2346" and 12345.6 gives "12346".
      string newValue = value.ToString();
      //不包括小数点的个数
      int digit = newValue.IndexOf(".");

      //-0.123,这种情况下要减去符号占用的1
      if (digit < 0)
      {
        digit = newValue.Length;
      }
      if (value < 0)
      {
        digit--;
      }

      // With as many integer digits as digitsCnt or more, no decimals are shown.
      if (digit >= digitsCnt)
      {
        newValue = value.ToString("F0");
      }
      else
      {
        // For digit 2 and digitsCnt 6, "0." becomes "#0." and then "#0.0000", which is four
        // decimals.
        string format = "0.";
        format = format.PadLeft(digit + 1, '#').PadRight(digitsCnt + 1, '0');
        newValue = value.ToString(format);
      }
      return newValue;
    }

    /// <summary>
    /// Scales value to an SI prefix returned in preUnit, then formats with Format. 1234.5 gives
    /// "1.2345" and "k"; 0.05 gives "50.000" and "m".
    /// </summary>
    static void NormalFormat(double absValue, double value, int digitsCnt, string unit, out string newValue, out string preUnit)
    {
      newValue = "";
      preUnit = "";

      //频率有些特殊
      //10以上的，保留6位有效数字
      //10以下的保留 5位有效数字
      if (unit == "Hz")
      {
        // A frequency of 10 or more gets six digits and anything lower gets five, whatever the
        // caller passed.
        if (absValue >= 10)
        {
          digitsCnt = 6;
        }
        else
        {
          digitsCnt = 5;
        }
      }

      if (absValue >= 1E12)
      {
        newValue = Format(value / 1E12, digitsCnt);
        preUnit = "T";
        return;
      }
      if (absValue >= 1E9)
      {
        newValue = Format(value / 1E9, digitsCnt);
        preUnit = "G";
        return;
      }
      if (absValue >= 1E6)
      {
        newValue = Format(value / 1E6, digitsCnt);
        preUnit = "M";
        return;
      }
      if (absValue >= 1E3)
      {
        newValue = Format(value / 1E3, digitsCnt);
        preUnit = "k";
        return;
      }
      // From 0.1 up to just under 1000 no prefix is used, so 0.5 stays "0.5000" rather than
      // becoming 500 m.
      if (absValue >= 1E-1)
      {
        newValue = Format(value, digitsCnt);
        return;
      }
      // Values from 1E-4 up to just under 0.1 are shown in milli units.
      if (absValue >= 1E-4)
      {
        newValue = Format(value * 1E3, digitsCnt);
        preUnit = "m";
        return;
      }
      if (absValue >= 1E-7)
      {
        newValue = Format(value * 1E6, digitsCnt);
        preUnit = "μ";
        return;
      }
      if (absValue >= 1E-10)
      {
        newValue = Format(value * 1E9, digitsCnt);
        preUnit = "n";
        return;
      }
      // Values below 1E-10, including zero, are formatted without scaling: zero with 5 digits
      // gives "0.0000".
      newValue = Format(value, digitsCnt);
    }

    /// <summary>
    /// An extension on string, used by IsWT5000. Enum.Parse throws for null or for a name that is
    /// not a member.
    /// </summary>
    public static T ToEnum<T>(this String name)
    {
      return (T)Enum.Parse(typeof(T), name);
    }


    #endregion
  }
}
