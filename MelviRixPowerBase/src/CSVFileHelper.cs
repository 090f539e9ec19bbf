/*
 * Moves tabular data between CSV files and DataTable objects, and maps table rows onto typed
 * objects. The writers double inner quotes and wrap cells that hold commas, quotes or line breaks.
 * Two of them append numeric arrays to files in a log\FlickData folder next to the running
 * executable. The three OpenCSV readers share one loop: the first line either names the columns or
 * fixes their count as CH1, CH2 and so on, and each later line becomes a row. They differ in how
 * errors come back and in how much of the file they read. ConvertToModel then copies columns into
 * same-named properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Reflection;
using MelviRix.Log;

namespace MelviRix.Power.Base
{
    public static class CSVFileHelper
    {
        /// <summary>
        /// Writes the header line and then one line per row. FileMode.Create replaces any existing
        /// file, and Encoding.UTF8 makes the writer put a byte order mark at the start.
        /// </summary>
        public static void SaveCSV(DataTable dt, string fullPath)
        {
            FileInfo fi = new FileInfo(fullPath);
            // Creates the missing folder chain first, so the FileStream below can open a file on a
            // new path.
            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }
            FileStream fs = new FileStream(fullPath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8);
            string data = "";
            //写出列名称
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                // Column names are joined as they are; only the cell values below get quoting.
                data += dt.Columns[i].ColumnName.ToString();
                if (i < dt.Columns.Count - 1)
                {
                    data += ",";
                }
            }
            sw.WriteLine(data);
            //写出各行数据
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                data = "";
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    string str = dt.Rows[i][j].ToString();
                    // Doubling comes before the check, so a quote both gets escaped and forces the
                    // wrapping: say "hi" is written as "say ""hi""".
                    str = str.Replace("\"", "\"\""); //替换英文双引号 英文双引号需要换成两个双引号
                    if (str.Contains(',') || str.Contains('"')
                    || str.Contains('\r') || str.Contains('\n')) //含逗号 双引号 换行符的需要放到引号中
                    {
                        str = string.Format("\"{0}\"", str);
                    }

                    data += str;
                    if (j < dt.Columns.Count - 1)
                    {
                        data += ",";
                    }
                }
                sw.WriteLine(data);
            }
            sw.Close();
            fs.Close();
        }

        /// <summary>
        /// Appends one value per line, so repeated calls extend a single column. A byte order mark
        /// is written only when the file is new or empty, since StreamWriter skips it once the
        /// stream position is past zero.
        /// </summary>
        public static void SaveSingleCSV(double[] array, string fileName)
        {
            string fullPath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\log\\FlickData\\"
                                    + fileName;
            FileInfo fi = new FileInfo(fullPath);
            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }
            FileStream fs = new FileStream(fullPath, System.IO.FileMode.Append, System.IO.FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8);
            //写出各行数据
            for (int i = 0; i < array.Length; i++)
            {
                // double.ToString follows the current culture. With a comma decimal separator, 1.5
                // becomes 1,5 and is then quoted by the check below.
                string str = array[i].ToString();
                str = str.Replace("\"", "\"\""); //替换英文双引号 英文双引号需要换成两个双引号
                if (str.Contains(',') || str.Contains('"')
                || str.Contains('\r') || str.Contains('\n')) //含逗号 双引号 换行符的需要放到引号中
                {
                    str = string.Format("\"{0}\"", str);
                }
                sw.WriteLine(str);
            }
            sw.Close();
            fs.Close();
        }

        /// <summary>
        /// Appends the whole array as one comma-separated line, so each call adds one row; an empty
        /// array adds an empty line.
        /// </summary>
        public static void AppendCsvLine(double[] array, string fileName)
        {
            string fullPath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName)
                                    + "\\log\\FlickData\\" + fileName;
            FileInfo fi = new FileInfo(fullPath);
            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }
            FileStream fs = new FileStream(fullPath, System.IO.FileMode.Append, System.IO.FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8);
            string data = "";
            for (int i = 0; i < array.Length; i++)
            {
                string str = array[i].ToString();
                str = str.Replace("\"", "\"\""); //替换英文双引号 英文双引号需要换成两个双引号
                if (str.Contains(',') || str.Contains('"')
                || str.Contains('\r') || str.Contains('\n')) //含逗号 双引号 换行符的需要放到引号中
                {
                    str = string.Format("\"{0}\"", str);
                }
                // The separator goes before every value but the first, so three values give a,b,c
                // with no trailing comma.
                if (i > 0)
                {
                    data += ",";
                }
                data += str;
            }
            sw.WriteLine(data);
            sw.Close();
            fs.Close();
        }

        /// <summary>
        /// 读取CSV文件到DataTable
        /// </summary>
        /// <param name="filePath">csv文件路径</param>
        /// <param name="isHeader">第一行有没有列名</param>
        /// <returns></returns>
        public static DataTable OpenCSV(string filePath, bool isHeader)
        {
            // Returns the file as a table of string cells, or an empty table for an empty file.
            // After logging any exception, such as a short row or a duplicate column name, it
            // returns null.
            DataTable dt = new DataTable();
            try
            {
                FileStream fs = new FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                // Lines are split on every comma with no quote handling, so a quoted cell that
                // contains a comma is read as two fields.
                StreamReader sr = new StreamReader(fs, Encoding.Default);
                string strLine = "";
                string[] aryLine = null;
                string[] tableHead = null;
                int ColCount = 0;
                bool IsFirst = true;
                while ((strLine = sr.ReadLine()) != null)
                {
                    if (IsFirst == true && isHeader == true)
                    {
                        tableHead = strLine.Split(',');
                        IsFirst = false;
                        ColCount = tableHead.Length;
                        for (int i = 0; i < ColCount; i++)
                        {
                            // A blank header cell becomes a single space instead of an empty name.
                            // Two blank cells both become a space, so the second Add throws and
                            // the whole read returns null.
                            DataColumn dc = new DataColumn(tableHead[i] != "" ? tableHead[i] : " ");
                            dt.Columns.Add(dc);
                        }
                    }
                    else
                    {
                        aryLine = strLine.Split(',');
                        if (IsFirst == true && isHeader == false)
                        {
                            IsFirst = false;
                            // Without a header, the first data line fixes the column count: a
                            // first line with 4 fields gives CH1 to CH4.
                            ColCount = aryLine.Length;
                            for (int i = 0; i < ColCount; i++)
                            {
                                DataColumn dc = new DataColumn("CH" + (i + 1).ToString());
                                dt.Columns.Add(dc);
                            }
                        }
                        DataRow dr = dt.NewRow();
                        // Only ColCount fields are copied. Extra fields in a longer line are
                        // dropped, and a shorter line throws and ends the read in the catch.
                        for (int j = 0; j < ColCount; j++)
                        {
                            dr[j] = aryLine[j];
                        }
                        dt.Rows.Add(dr);
                    }
                }

                // aryLine is only set once a data line has been split, so a file with just a
                // header, or with no lines, gets no sort.
                if (aryLine != null && aryLine.Length > 0)
                {
                    // Only the DefaultView is sorted; the rows in dt stay in file order. Cells are
                    // strings, so the order is textual: 10 sorts before 9.
                    dt.DefaultView.Sort = dt.Columns[0].Caption + " asc";
                }

                sr.Close();
                fs.Close();
            }
            catch (Exception ex)
            {
                dt = null;
                MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Error, ex.ToString());
            }
            return dt;
        }

        /// <summary>
        /// Parses the same way as the overload above, but returns an error text (empty on success)
        /// and hands the table out through dt.
        /// </summary>
        public static string OpenCSV(string filePath, bool isHeader, out DataTable dt)
        {
            string errorInfo = "";
            dt = new DataTable();
            try
            {
                FileStream fs = new FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                StreamReader sr = new StreamReader(fs, Encoding.Default);
                string strLine = "";
                string[] aryLine = null;
                string[] tableHead = null;
                int ColCount = 0;
                bool IsFirst = true;
                while ((strLine = sr.ReadLine()) != null)
                {
                    try
                    {
                        if (IsFirst == true && isHeader == true)
                        {
                            tableHead = strLine.Split(',');
                            IsFirst = false;
                            ColCount = tableHead.Length;
                            for (int i = 0; i < ColCount; i++)
                            {
                                DataColumn dc = new DataColumn(tableHead[i] != "" ? tableHead[i] : " ");
                                dt.Columns.Add(dc);
                            }
                        }
                        else
                        {
                            aryLine = strLine.Split(',');
                            if (IsFirst == true && isHeader == false)
                            {
                                IsFirst = false;
                                ColCount = aryLine.Length;
                                for (int i = 0; i < ColCount; i++)
                                {
                                    DataColumn dc = new DataColumn("CH" + (i + 1).ToString());
                                    dt.Columns.Add(dc);
                                }
                            }
                            DataRow dr = dt.NewRow();
                            for (int j = 0; j < ColCount; j++)
                            {
                                dr[j] = aryLine[j];
                            }
                            dt.Rows.Add(dr);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Anything thrown while handling a line leaves the method, because the
                        // outer catch only takes IOException. A short row therefore reaches the
                        // caller as an exception, not as an error text.
                        throw ex;
                    }
                }

                if (aryLine != null && aryLine.Length > 0)
                {
                    dt.DefaultView.Sort = dt.Columns[0].Caption + " asc";
                }

                sr.Close();
                fs.Close();

                // A readable file with no data rows still yields an error text, and dt stays the
                // empty table.
                if (dt.Rows.Count == 0)
                {
                    errorInfo = "请检查导入的CSV文件";
                }
            }
            catch (IOException ex)
            {
                // A missing file also lands here, since FileNotFoundException is an IOException;
                // dt is then null.
                dt = null;
                errorInfo = ex.ToString();
                MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Error, ex.ToString());
            }
            return errorInfo;
        }

        /// <summary>
        /// 读取CSV文件到DataTable
        /// </summary>
        /// <param name="filePath">csv文件路径</param>
        /// <param name="isHeader">第一行有没有列名</param>
        /// <returns></returns>
        public static string OpenCSV(string filePath, bool isHeader, string startStr, string endStr,
            string[] igoreHeadcharacter, out DataTable dt, out int startIndex)
        {
            // counter counts the lines that start with startStr before reading stops. It is handed
            // out as startIndex, even after an IOException.
            string errorInfo = "";
            int counter = 0;
            dt = new DataTable();
            try
            {
                FileStream fs = new FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                StreamReader sr = new StreamReader(fs, Encoding.Default);
                string strLine = "";
                List<string> aryArray = null;
                string[] tableHead = null;
                int ColCount = 0;
                bool IsFirst = true;
                bool startReadFlag = false;
                while ((strLine = sr.ReadLine()) != null)
                {
                    // Every line that starts with startStr is skipped and turns reading on. A
                    // marker met later inside the block is therefore skipped and counted too.
                    if (strLine.StartsWith(startStr))
                    {
                        ++counter;
                        startReadFlag = true;
                        continue;
                    }
                    else if (startReadFlag == false)
                    {
                        continue;
                    }
                    else
                    {
                        // The end marker is looked for only after a start marker, so earlier lines
                        // that start with endStr are skipped like any others.
                        if (strLine.StartsWith(endStr))
                        {
                            break;
                        }
                        if (IsFirst == true && isHeader == true)
                        {
                            // Each listed string is removed from the header line before splitting.
                            // For example, removing a quote turns "A","B" into A,B.
                            for (int i = 0; i < igoreHeadcharacter.Length; ++i)
                            {
                                strLine = strLine.Replace(igoreHeadcharacter[i], "");
                            }
                            tableHead = strLine.Split(',');
                            IsFirst = false;
                            ColCount = tableHead.Length;
                            for (int i = 0; i < ColCount; i++)
                            {
                                DataColumn dc = new DataColumn(tableHead[i] != "" ? tableHead[i] : " ");
                                dt.Columns.Add(dc);
                            }
                        }
                        else
                        {
                            aryArray = new List<string>();
                            #region 去掉双引号里的逗号
                            SortedList sl = new SortedList();//键是序号，值是两个双引号内的字符字符串
                            // Escaped double quotes become single quotes first, so they cannot end
                            // a quoted field for the regex. They are turned back after the split.
                            string strLine2 = strLine.Replace("\"\"", "'");
                            // Matches a quoted field with a comma on each side. A quoted first or
                            // last field has no such pair of commas and is split like any other
                            // text.
                            IEnumerator ie = System.Text.RegularExpressions.Regex.Matches(strLine2, ",\"([^\"]+)\",",
                                System.Text.RegularExpressions.RegexOptions.ExplicitCapture).GetEnumerator();
                            while (ie.MoveNext())
                            {
                                var curstr = ie.Current.ToString();
                                // The key is the number of fields before the match: in a,"b,c",d
                                // the prefix a splits into 1 field, so "b,c" gets key 1.
                                var findIndex = strLine2.Substring(0, strLine2.IndexOf(curstr)).Split(',').Length;
                                if (!sl.ContainsKey(findIndex))
                                {
                                    sl.Add(findIndex, curstr.Trim(',', '"').Replace("'", "\""));
                                    // Replacing the match with two commas keeps later fields at
                                    // their positions. Once a,"b,c",d,"e,f",g becomes
                                    // a,,d,"e,f",g, the second match still gets key 3.
                                    strLine2 = strLine2.Replace(curstr, ",,");
                                }
                            }
                            string[] aryString = strLine2.Split(',');
                            for (int i = 0; i < aryString.Length; i++)
                            {
                                // Keys already filled by quoted fields are kept, which drops the
                                // empty part left by each ,, replacement. SortedList then yields
                                // the values in field order.
                                if (!sl.ContainsKey(i))
                                {
                                    sl.Add(i, aryString[i]);
                                }
                            }
                            IDictionaryEnumerator id = sl.GetEnumerator();
                            while (id.MoveNext())
                            {
                                aryArray.Add(id.Value.ToString().Replace("'", "\""));
                            }
                            sl.Clear();
                            strLine2 = string.Empty;
                            #endregion 去掉双引号里的逗号
                            if (IsFirst == true && isHeader == false)
                            {
                                IsFirst = false;
                                ColCount = aryArray.Count;
                                for (int i = 0; i < ColCount; i++)
                                {
                                    DataColumn dc = new DataColumn("CH" + (i + 1).ToString());
                                    dt.Columns.Add(dc);
                                }
                            }
                            
                            DataRow dr = dt.NewRow();
                            // As in the other overloads, a row shorter than ColCount throws. That
                            // exception is not an IOException, so it reaches the caller.
                            for (int j = 0; j < ColCount; j++)
                            {
                                dr[j] = aryArray[j];
                            }
                            dt.Rows.Add(dr);
                        }
                    }
                }

                if (aryArray != null && aryArray.Count > 0)
                {
                    dt.DefaultView.Sort = dt.Columns[0].Caption + " asc";
                }

                sr.Close();
                fs.Close();

                if (dt.Rows.Count == 0)
                {
                    errorInfo = "请检查导入的CSV文件";
                }
            }
            catch (IOException ex)
            {
                dt = null;
                errorInfo = ex.ToString();
                MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Error, ex.ToString());
            }
            startIndex = counter;

            return errorInfo;
        }

        /// <summary>
        /// Builds one T per row and copies each cell into the public property named like its
        /// column. Cells holding DBNull are skipped. A property that fails to take its value is
        /// logged and left at its default, while the other properties are still filled.
        /// </summary>
        public static List<T> ConvertToModel<T>(DataTable dt) where T : new()
        {
            //定义集合  
            List<T> ts = new List<T>();

            string tempName = "";
            foreach (DataRow dr in dt.Rows)
            {
                T t = new T();
                PropertyInfo[] propertys = t.GetType().GetProperties(BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.GetProperty);
                foreach (PropertyInfo pi in propertys)
                {
                    tempName = pi.Name;
                    if (dt.Columns.Contains(tempName))
                    {
                        try
                        {
                            // Read-only properties are skipped here, before the List branch, so a
                            // list property needs a setter even though values are only added to
                            // it.
                            if (!pi.CanWrite) continue;
                            object value = dr[tempName];
                            // Nullable DateTime and double are parsed from the cell text; other
                            // nullable types are left unset.
                            if (pi.PropertyType.IsGenericType && pi.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                            {
                                if (value != DBNull.Value)
                                {
                                    if (pi.PropertyType.GetGenericArguments()[0].Name == "DateTime")
                                    {
                                        pi.SetValue(t, DateTime.Parse(value.ToString()), null);
                                    }
                                    else if (pi.PropertyType.GetGenericArguments()[0].Name == "Double")
                                    {
                                        pi.SetValue(t, Double.Parse(value.ToString()), null);
                                    }
                                }
                            }
                            else if (pi.PropertyType.IsGenericType && pi.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                            {
                                if (value != DBNull.Value)
                                {
                                    // The value is added to the list the property already returns,
                                    // so that list must exist after new T(); otherwise Invoke
                                    // throws and the error is logged.
                                    var add = pi.PropertyType.GetMethod("Add");
                                    if (pi.PropertyType.GetGenericArguments()[0].Name == "DateTime")
                                    {
                                        object currentList = pi.GetValue(t, null);
                                        add.Invoke(currentList, new object[] { DateTime.Parse(value.ToString()) });
                                    }
                                    else if (pi.PropertyType.GetGenericArguments()[0].Name == "Double")
                                    {
                                        object currentList = pi.GetValue(t, null);
                                        add.Invoke(currentList, new object[] { Double.Parse(value.ToString()) });
                                    }
                                }
                            }
                            else
                            {
                                if (value != DBNull.Value)
                                {
                                    // The cell object is assigned as it is. A table from OpenCSV
                                    // holds strings, so only string properties accept it; others
                                    // throw and are logged.
                                    pi.SetValue(t, value, null);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.ToString());
                            MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Error, ex.ToString());
                        }
                    }
                }
                ts.Add(t);
            }
            return ts;
        }
    }
}
