/*
 * Drives a WT200-family meter. The constructor swaps in this model's command strings. OnConnected
 * switches off response headers and verbose mode, clears the item presets and enables one
 * measurement item per defined function. ReadData queries normal values and then harmonic values,
 * turning each comma-separated token into a numbered channel. The flags set while connecting
 * decide how ReadData splits the reply, so OnConnected must have run for the current setting
 * before reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace MelviRix.Driver 
{
    public class WT200Handler : WTHandler
    {
        /// <summary>
        /// Set by OnConnected when a THD item is enabled; ReadData issues the harmonics query only
        /// when this is true.
        /// </summary>
        private bool harmonicOn = false;
        /// <summary>
        /// Set by OnConnected when a TIME item is enabled; ReadData then treats the last three
        /// normal-value tokens as hours, minutes and seconds.
        /// </summary>
        private bool timeOn = false;

        public WT200Handler(IComm comm, WTSetting setting) : base(comm, setting)
        {
            U_Range = ":VOLTage:RANGE";
            U_Auto  = ":VOLTAGE:AUTO";
            I_Range = ":CURRent:RANGE";
            I_Auto  = ":CURRent:AUTO";
            I_DIRect= ":CURRent:AUTO {0}";
            I_QAuto = ":CURRent:AUTO?";

            LOCK_HOLD = "SAMPle:HOLD";
            UPDate_RATE = "SAMPLE:RATE";

            sendSetItemsMessage = @"MEASURE:NORMAL:ITEM:{0}:ELEMENT{1} ON";
            sendSetMessageFormat = @":COMMunicate:HEADer 0;:COMMunicate:VERBose 0";
        }

        protected override bool OnConnected()
        {
            bool result = SendOneLine(comm, sendSetMessageFormat);
            if (result)
            {
                string msg = @"MEASURE:NORMAL:ITEM:PRESET CLEar";
                SendOneLine(comm, msg);
            }
            // The preset-clear results are ignored; only the header command decides whether items
            // are enabled.
            if (result)
            {
                string msg = @"MEASURE:HARMONICS:ITEM:PRESET CLEar";
                SendOneLine(comm, msg);
            }

            // Reset on each connect so that a reconnect with a changed setting does not keep stale
            // flags.
            timeOn = false;
            harmonicOn = false;

            // Enabling stops at the first failed send, and that failure is returned.
            for (int i = 0; i < setting.ItemList.Count && result; i++)
            {
                WTFuncItem item = setting.ItemList[i];
                string msg = "";
                if (item.Func == "TIME")
                {
                    msg = "MEASURE:NORMAL:ITEM:TIME On";
                    timeOn = true;
                }
                else if (item.Func == "UTHD" || item.Func == "ITHD" || item.Func == "PTHD")
                {
                    msg = string.Format(@"MEASURE:HARMONICS:ITEM:{0} ON", ConvertFunctionName(item.Func));
                    harmonicOn = true;
                }
                else
                {
                    msg = string.Format(sendSetItemsMessage, ConvertFunctionName(item.Func), item.Module);
                }
                result = SendOneLine(comm, msg);
            }
            return result;
        }

        public override bool ReadData(out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;

            string strOneLineRes = "";
            bool result = SendAndRecvOneLine(comm, "MEASURE:NORMAL:VALUE?", out strOneLineRes);

            int index = 1;

            if (result)
            {
                List<string> tokens = strOneLineRes.Split(',').ToList<string>();
                List<string> timeTokens = new List<string>(); ;
                // With TIME on, the last three tokens are taken out of the value list and folded
                // into one seconds channel placed after the other values.
                if (timeOn && tokens.Count > 3)
                {
                    timeTokens = tokens.Skip(tokens.Count - 3).Take(3).ToList<string>();
                    tokens.RemoveRange(tokens.Count - 3, 3);
                }
                foreach (var tok in tokens)
                {
                    double value = ConvertData(tok);
                    // Keys run from 1 in reply order, so channel numbers depend on the meter
                    // returning values in the order the items were enabled.
                    dataDict.Add(index, new List<double>() { value });
                    index++;
                }
                if (timeOn)
                {
                    int secValue = 0;
                    if (timeTokens.Count == 3)
                    {
                        int hour, min, sec;
                        if(int.TryParse(timeTokens[0], out hour)
                           && int.TryParse(timeTokens[1], out min)
                           && int.TryParse(timeTokens[2], out sec))
                        {
                            // Example: tokens "1", "02" and "03" give 3600 + 120 + 3 = 3723. If
                            // any token fails to parse, or fewer than three were present, the
                            // channel holds 0.
                            secValue = hour * 3600 + min * 60 + sec;
                        }
                    }
                    dataDict.Add(index, new List<double>() { secValue });
                    index++;
                }
            }

            if (result && harmonicOn)
            {
                result = SendAndRecvOneLine(comm, "MEASure:HARMonics:VALue?", out strOneLineRes);
                if (result)
                {
                    foreach (var tok in strOneLineRes.Split(',').ToList())
                    {
                        double value = ConvertData(tok);
                        dataDict.Add(index, new List<double>() { value });
                        index++;
                    }
                }
            }

            // The last two entries are added even when a query failed: 0 for the Send_Command
            // channel and cmdResult as an integer for ReadBack_Result.
            dataDict.Add(index, new List<double>() { 0 });
            index++;
            dataDict.Add(index, new List<double>() { (int)cmdResult });
            index++;

            return result;
        }

        /// <summary>
        /// Maps the driver's function names to this model's item keywords; names not listed pass
        /// through unchanged.
        /// </summary>
        private string ConvertFunctionName(string func)
        {
            string str = "";
            switch(func)
            {
                case "URMS":   str = "V"; break;
                case "IRMS":   str = "A"; break;
                case "P":      str = "W"; break;
                case "S":      str = "VA"; break;
                case "Q":      str = "VAR"; break;
                case "LAMBDA": str = "PF"; break;
                case "FU":     str = "VHZ"; break;
                case "FI":     str = "AHZ"; break;
                case "UTHD":   str = "VTHD"; break;
                case "ITHD":   str = "ATHD"; break;
                case "PTHD":   str = "W"; break;
                default: str = func; break;
            }
            return str;
        }

        private double ConvertData(string strValue)
        {
            double value = 0;
            strValue = strValue.Trim(new char[] { ' ', '\n', '\r' });
            // These two exact reply strings become NaN; any other token that fails
            // invariant-culture parsing becomes 0.
            if (strValue == "9.91E+37")
            {
                value = double.NaN;
            }
            else if (strValue == "9.9E+37")
            {
                value = double.NaN;
            }
            else
            {
                double.TryParse(strValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
            }
            return value;
        }
    }
}
