/*
 * Converts objects to and from JSON with DataContractJsonSerializer, either through a file or
 * through an in-memory string. Each method serializes into or parses from a MemoryStream,
 * converting to and from text as UTF-8. Failure is reported by returning false after logging the
 * exception message, rather than by throwing. The two readers require a parameterless constructor
 * so their out value starts as a fresh default instance, which the caller keeps when reading
 * fails.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using MelviRix.Log;

namespace MelviRix.Math
{
    public class JsonHelper
    {
        /// <summary>
        /// Writes the JSON text of data to filePath, replacing any existing file, and returns true
        /// only after the write has completed.
        /// </summary>
        public static bool SaveJson<T>(string filePath ,T data)
        {
            bool bSuccess = false;
            try
            {
                DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream ms = new MemoryStream())
                {
                    json.WriteObject(ms, data);
                    // The serializer emits UTF-8 bytes, so they are decoded with the same encoding
                    // before being written as text.
                    string jsonStr = Encoding.UTF8.GetString(ms.ToArray());
                    File.WriteAllText(filePath, jsonStr);
                    bSuccess = true;
                }
            }
            catch (Exception ex)
            {
               LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in SaveJson(). Detail:{0}", ex.Message));
            }
            return bSuccess;
        }

        public static bool LoadJson<T>(string filePath, out T setting) where T : new()
        {
            bool bSuccess = false;
            // Assigned before the try so the out parameter holds a default instance on every
            // return path, including when the file is missing.
            setting = new T();
            try
            {
                // A missing file is not treated as an error: nothing is logged, and false is
                // returned with the default setting.
                if (File.Exists(filePath))
                {
                    string jsonStr = File.ReadAllText(filePath);
                    using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
                    {
                        DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(T));
                        // Data contract deserialization does not run T's constructor, so members
                        // absent from the JSON are left at their type defaults instead of the
                        // constructor's values.
                        setting = (T)json.ReadObject(ms);
                        bSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in LoadJson(). Detail:{0}", ex.Message));
            }
            return bSuccess;
        }

        public static bool ObjectToJsonString<T>(T data, out string jsonStr)
        {
            bool bSuccess = false;
            jsonStr = "";
            try
            {
                DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream ms = new MemoryStream())
                {
                    json.WriteObject(ms, data);
                    jsonStr = Encoding.UTF8.GetString(ms.ToArray());
                    bSuccess = true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in ObjectToJsonString(). Detail:{0}", ex.Message));
            }
            return bSuccess;
        }

        public static bool JsonStringToObject<T>(string jsonStr, out T data) where T: new ()
        {
            bool bSuccess = false;
            data = new T();
            try
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
                {
                    DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(T));
                    data = (T)json.ReadObject(ms);
                    bSuccess = true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in JsonStringToObject(). Detail:{0}", ex.Message));
            }
            return bSuccess;
        }

    }
}
