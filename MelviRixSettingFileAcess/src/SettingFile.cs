using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelviRix.SettingFileAcess
{
    /// <summary>
    /// Collects settings as key/value pairs and saves them as a text file, one "key=value" line
    /// each, in the order first set, in the encoding the caller gives (the client uses Unicode).
    /// </summary>
    public class SettingFileWriter
    {
        private readonly List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();

        /// <summary>Sets a key's value; a key set again keeps its place and takes the new value.</summary>
        public void SetParam(string key, string value)
        {
            int index = items.FindIndex(i => i.Key == key);
            KeyValuePair<string, string> item = new KeyValuePair<string, string>(key, value ?? "");
            if (index >= 0)
            {
                items[index] = item;
            }
            else
            {
                items.Add(item);
            }
        }

        public void SetParam(string key, int value)
        {
            SetParam(key, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Writes the file; false when it cannot be written.</summary>
        public bool Save(string path, Encoding encode)
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, string> item in items)
            {
                text.Append(item.Key).Append('=').Append(item.Value).Append("\r\n");
            }
            try
            {
                File.WriteAllText(path, text.ToString(), encode);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>Reads a setting file that <see cref="SettingFileWriter"/> wrote.</summary>
    public class SettingFileReader
    {
        private readonly Dictionary<string, string> items = new Dictionary<string, string>();

        /// <summary>Reads the file's "key=value" lines; false when it is missing or cannot be read.</summary>
        public bool Load(string path, Encoding encode)
        {
            items.Clear();
            try
            {
                foreach (string line in File.ReadAllLines(path, encode))
                {
                    int pos = line.IndexOf('=');
                    if (pos > 0)
                    {
                        items[line.Substring(0, pos)] = line.Substring(pos + 1);
                    }
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>A key's value; false (value unchanged) when the key is absent.</summary>
        public bool GetParam(string key, ref string value)
        {
            string text;
            if (!items.TryGetValue(key, out text))
            {
                return false;
            }
            value = text;
            return true;
        }

        /// <summary>A key's whole-number value; false (value unchanged) when the key is absent or not a number.</summary>
        public bool GetParam(string key, ref int value)
        {
            string text = null;
            int number;
            if (!GetParam(key, ref text) || !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return false;
            }
            value = number;
            return true;
        }
    }
}
