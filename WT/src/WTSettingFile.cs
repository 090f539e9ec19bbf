/*
 * Parses an ASCII WT-CAN setting file into a WTSetting and logs the outcome. Line two must be
 * version "1", line four sets the link, lines five and six set the define type and interval, and
 * later lines become items.
 */
using System;
using System.Text;
using System.IO;
using MelviRix.Log;


namespace MelviRix.Driver
{
    class WTSettingFile
    {
        public static WTSetting LoadSettingFile(string path)
        {
            WTSetting setting = null;
            try
            {
                string[] strItemList = File.ReadAllLines(path, Encoding.ASCII);
                // Needs at least eleven lines, since indexes 3 to 5 and items from index 9 on are
                // read.
                if (strItemList.Length > 10
                    && strItemList[0] == "WT-CAN Setting File")
                {
                    if (strItemList[1] == "1")
                    {
                        // set driver setting
                        // get driver param
                        setting = new WTSetting();
                        // Both prefixes use ID parsing; any other line, even an empty one, only
                        // sets the Ethernet port.
                        if (strItemList[3].StartsWith("USB,") || strItemList[3].StartsWith("VISAUSB,"))
                        {
                            if (strItemList[3].StartsWith("USB,"))
                                setting.Param.CommType = CommType.TM_CTL_USB;
                            else
                                setting.Param.CommType = CommType.TM_CTL_VISAUSB;
                            string[] strs = strItemList[3].Split(',');
                            // E.g. "USB,3" gives ID 3; "USB" alone gives ID 1.
                            if (strs.Length > 1)
                                setting.Param.Usb.ID = Int32.Parse(strs[1]);
                            else
                                setting.Param.Usb.ID = 1;
                        }
                        else
                        {
                            string[] strs = strItemList[3].Split(',');
                            // E.g. "X,5000" sets port 5000, no comma gives port 0, and a
                            // non-number throws so the load fails.
                            if (strs.Length > 1)
                                setting.Param.Ethernet.Port = UInt16.Parse(strs[1]);
                            else
                                setting.Param.Ethernet.Port = 0;
                        }

                        // The type name comes from the file name, e.g. "C:\cfg\ABC.txt" gives
                        // "ABC".
                        setting.WTType = Path.GetFileNameWithoutExtension(path);
                        setting.WTDefineType = strItemList[4];
                        setting.IntervalMS = int.Parse(strItemList[5]);

                        // Every line from index 9 to the end goes to AppendItem in file order.
                        for (int i = 9; i < strItemList.Length; i++)
                            setting.AppendItem(strItemList[i]);

                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, String.Format("Succeed to load WT define file[{0}], chNum:{1}!",
                            path, setting.ItemList.Count));
                    }
                    else
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Failed to load WT define file[{0}] because wrong file version!", path));
                }
                else
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Failed to load WT define file[{0}] because wrong format!", path));
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Failed to load WT define file[{0}], Exception:{1}!",
                    path, ex.Message));
                // A failure part way returns null rather than a partly filled setting.
                setting = null;
            }

            // Null on a wrong header, wrong version, too few lines or any exception.
            return setting;
        }
    }
}
