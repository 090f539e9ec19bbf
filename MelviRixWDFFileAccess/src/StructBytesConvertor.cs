/*
 * Converts between a marshalable struct and its raw bytes through a temporary unmanaged buffer of
 * Marshal.SizeOf(T) bytes. The buffer is freed in a finally block on every path. Failures are
 * written to the log and rethrown as a plain Exception carrying the original message.
 */
using MelviRix.Log;
using System;
using System.Runtime.InteropServices;

namespace MelviRix.WDFFileAccess
{
    public class StructBytesConvertor
    {
        // struct 转 byte[]
        public static byte[] StructToBytes<T>(T obj)
        {
            int size = Marshal.SizeOf(typeof(T));        // 获取obj的的大小
            IntPtr buffer = Marshal.AllocHGlobal(size); // 分配内存，生成一个buffer指针
            try
            {
                // fDeleteOld is false because the buffer is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(obj, buffer, false);  // obj存入buffer，buffer指向obj的指针
                byte[] bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);        // 从赋值buffer内的数据到bytes数组大小为size   
                return bytes;
            }
            catch(Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                throw new Exception("Error in StructToBytes ! " + ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        // byte[] 转 struct
        public static T BytesToStruct<T>(byte[] bytes, int startIndex = 0)
        {
            // Null or empty input returns default(T), which is a zeroed struct, instead of
            // throwing.
            if (bytes == null || bytes.Length == 0)
            {
                return default(T);
            }
            int size = Marshal.SizeOf(typeof(T));        // 获取obj的大小
            IntPtr buffer = Marshal.AllocHGlobal(size); // 分配内存，生成一个buffer指针

            try
            {
                // The input needs at least size bytes from startIndex onward; otherwise
                // Marshal.Copy throws, and that exception is logged and rethrown below.
                Marshal.Copy(bytes, startIndex, buffer, size);       // 将bytes数组赋值到buffer        

                return (T)Marshal.PtrToStructure(buffer, typeof(T)); // 从buffer返回一个结构struct
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                throw new Exception("Error in BytesToStruct ! " + ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

    }
}
