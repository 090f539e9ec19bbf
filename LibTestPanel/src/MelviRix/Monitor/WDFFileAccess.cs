/*
 * Reads a WDF file's header to find its type tag, loads the matching native library from an x64 or
 * x86 folder beside the entry assembly, and binds the library's exported functions into the
 * delegate fields of a WDFFileAPI. WDFFileAccess.Open must succeed before any API delegate is
 * called. Close unloads the library, so delegates bound from it must not be called after that.
 * WdfGetScaleWave64Data wraps the scale-wave export: it packs a WDFAccessParam64 that points at a
 * pinned destination array into bytes through StructBytesConvertor, calls the native function, and
 * reads the output count back from the same bytes.
 */
using MelviRix.Log;
using MelviRix.WDFFileAccess;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Reflection;

namespace MelviRix.Monitor
{
    /// <summary>
    /// Wraps a single module handle loaded with the Win32 loader, and hands out its exports as
    /// typed delegates.
    /// </summary>
    public class DllInvoke
    {
        /// <summary>
        /// Handle from the most recent Open; it is zero before Open runs or when loading failed.
        /// </summary>
        private IntPtr hLib;

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr lib, string funcName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern bool FreeLibrary(IntPtr lib);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern Int32 GetLastError();

        public DllInvoke()
        {

        }



        public bool Open(string dllPath)
        {
            var configPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Example: in a 64-bit process IntPtr.Size is 8, so "DL950.dll" resolves to the entry
            // assembly's folder plus x64\DL950.dll. The bitness folder must match the process,
            // because a process can't load a library of the other bitness.
            dllPath = Path.Combine(configPath, IntPtr.Size == 8 ? "x64" : "x86", dllPath);
            hLib = DllInvoke.LoadLibrary(dllPath);
            GetLastError();
            // True only when LoadLibrary returned a handle.
            return hLib != IntPtr.Zero;
        }
        public void Close()
        {
            FreeLibrary(hLib);
        }

        /// <summary>
        /// Looks up an export by name and wraps it as a delegate of type t, which must match the
        /// export's native signature. A name the library doesn't export gives a zero pointer, and
        /// GetDelegateForFunctionPointer rejects that with an exception.
        /// </summary>
        public Delegate Invoke(string APIName, Type t)
        {
            return Marshal.GetDelegateForFunctionPointer(GetProcAddress(hLib, APIName), t);
        }
    }

    public class WDFFileAccess
    {
        private DllInvoke dll = new DllInvoke();
        public WDFFileAPI API = new WDFFileAPI();
        public WDFFileAccess()
        {
        }

        /// <summary>
        /// Returns false with no library loaded when the header can't be read or its tag isn't
        /// recognised, and false after a log entry when the library fails to load. Otherwise it
        /// binds the common exports and returns true.
        /// </summary>
        public Boolean Open(string filePath)
        {
            WDFFileTypes type = WDFFileTypes.None;
            bool res = ReadWdfType(filePath, out type);
            if (res == true)
            {
                string fileName = GetDllFileName(type);
                res = dll.Open(fileName);
                if (res)
                {
                    API.WdfOpenFileEx = (DGWdfOpenFileEx)dll.Invoke("WdfOpenFileEx", typeof(DGWdfOpenFileEx));
                    API.WdfCloseFile = (DGWdfCloseFile)dll.Invoke("WdfCloseFile", typeof(DGWdfCloseFile));
                    API.WdfGetTraceNumber = (DGWdfGetTraceNumber)dll.Invoke("WdfGetTraceNumber", typeof(DGWdfGetTraceNumber));
                    API.WdfGetTraceName = (DGWdfGetTraceName)dll.Invoke("WdfGetTraceName", typeof(DGWdfGetTraceName));
                    API.WdfGetTraceBlockNumber = (DGWdfGetTraceBlockNumber)dll.Invoke("WdfGetTraceBlockNumber", typeof(DGWdfGetTraceBlockNumber));
                    API.WdfGetHUnit = (DGWdfGetHUnit)dll.Invoke("WdfGetHUnit", typeof(DGWdfGetHUnit));
                    API.WdfGetHResolution = (DGWdfGetHResolution)dll.Invoke("WdfGetHResolution", typeof(DGWdfGetHResolution));
                    API.WdfGetHOffset = (DGWdfGetHOffset)dll.Invoke("WdfGetHOffset", typeof(DGWdfGetHOffset));
                    API.WdfGetVUnit = (DGWdfGetVUnit)dll.Invoke("WdfGetVUnit", typeof(DGWdfGetVUnit));
                    API.WdfGetVOffset = (DGWdfGetVOffset)dll.Invoke("WdfGetVOffset", typeof(DGWdfGetVOffset));
                    API.WdfGetVResolution = (DGWdfGetVResolution)dll.Invoke("WdfGetVResolution", typeof(DGWdfGetVResolution));
                    API.WdfGetVDataType = (DGWdfGetVDataType)dll.Invoke("WdfGetVDataType", typeof(DGWdfGetVDataType));
                    API.WdfGetDate = (DGWdfGetDate)dll.Invoke("WdfGetDate", typeof(DGWdfGetDate));
                    API.WdfGetTime = (DGWdfGetTime)dll.Invoke("WdfGetTime", typeof(DGWdfGetTime));
                    API.WdfGetBlockSize64 = (DGWdfGetBlockSize64)dll.Invoke("WdfGetBlockSize64", typeof(DGWdfGetBlockSize64));
                    API.WdfGetScaleWave64 = (DGWdfGetScaleWave64)dll.Invoke("WdfGetScaleWave64", typeof(DGWdfGetScaleWave64));
                    API.WdfGetVIllegalData = (DGWdfGetVIllegalData)dll.Invoke("WdfGetVIllegalData", typeof(DGWdfGetVIllegalData));
                    API.WdfIsEnabledVIllegalData = (DGWdfIsEnabledVIllegalData)dll.Invoke("WdfIsEnabledVIllegalData", typeof(DGWdfIsEnabledVIllegalData));

                    // Only WDFFileTypes.DL950 libraries get these three exports. For other types
                    // they are set to null, which also clears delegates left from an earlier DL950
                    // open, so callers must null-check them.
                    if (type == WDFFileTypes.DL950)
                    {
                        API.WdfGetVMaxData = (DGWdfGetVMaxData)dll.Invoke("WdfGetVMaxData", typeof(DGWdfGetVMaxData));
                        API.WdfGetVMinData = (DGWdfGetVMinData)dll.Invoke("WdfGetVMinData", typeof(DGWdfGetVMinData));
                        API.WdfGetRawHResolution = (DGWdfGetRawHResolution)dll.Invoke("WdfGetRawHResolution", typeof(DGWdfGetRawHResolution));

                    }
                    else
                    {
                        API.WdfGetVMaxData = null;
                        API.WdfGetVMinData = null;
                        API.WdfGetRawHResolution = null;
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Load WDF file access dll failed. FilePath:{0}", filePath));
                }
            }
            return res;
        }
        public void Close()
        {
            dll.Close();
        }
        //-------------------------------------------------------------------------------------
        #region private
        private static Boolean ReadWdfType(string filePath, out WDFFileTypes type)
        {
            // Takes the type tag from the first 40 bytes of the file. The tag is the 7 bytes at
            // offset 32, decoded as UTF-8 with NUL padding removed and compared with the enum
            // names DL850E, DL950 and DL350. It returns false with type None if the file can't be
            // opened, yields fewer than 40 bytes, or carries any other tag, so WDFFileTypes.DL850
            // is never produced here.
            Boolean res = false;
            type = WDFFileTypes.None;
            string str = "";
            try
            {
                // FileShare.ReadWrite lets the header be read while another process still has the
                // file open for writing.
                FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] bt = new byte[40];
                if (fs.Read(bt, 0, bt.Length) == bt.Length)
                {
                    // Example: tag bytes "DL950" followed by two NULs become "DL950" after the
                    // Replace below. Seven bytes leave room for the six-character "DL850E".
                    str = Encoding.UTF8.GetString(bt, 32, 7);
                    res = true;
                }
                fs.Close();
            }
            catch (Exception ex)
            {
                res = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("ReadWdfType error. Exception:{0}", ex.Message));
            }
            if (res == true)
            {
                if (str.Replace("\0", "") == WDFFileTypes.DL850E.ToString())
                {
                    type = WDFFileTypes.DL850E;
                }
                else if (str.Replace("\0", "") == WDFFileTypes.DL950.ToString())
                {
                    type = WDFFileTypes.DL950;
                }
                else if (str.Replace("\0", "") == WDFFileTypes.DL350.ToString())
                {
                    type = WDFFileTypes.DL350;
                }
                else
                {
                    type = WDFFileTypes.None;
                    res = false;
                }
            }
            return res;
        }
        /// <summary>
        /// Maps a file type to its library file name. None and any unlisted value fall through to
        /// "DL350.dll".
        /// </summary>
        private string GetDllFileName(WDFFileTypes type)
        {
            string dllName = "DL850E.dll";
            switch (type)
            {
                case WDFFileTypes.DL850E:
                    dllName = "DL850E.dll";
                    break;
                case WDFFileTypes.DL850:
                    dllName = "DL850.dll";
                    break;
                case WDFFileTypes.DL350:
                    dllName = "DL350.dll";
                    break;
                case WDFFileTypes.DL950:
                    dllName = "DL950.dll";
                    break;
                default:
                    dllName = "DL350.dll";
                    break;
            }
            return dllName;
        }
        #endregion
    }

    /// <summary>
    /// Delegate table filled by WDFFileAccess.Open. Every field stays null until then, and the last
    /// three stay null unless the file type is DL950.
    /// </summary>
    public class WDFFileAPI
    {
        public DGWdfOpenFileEx WdfOpenFileEx;
        public DGWdfCloseFile WdfCloseFile;
        public DGWdfGetTraceNumber WdfGetTraceNumber;
        public DGWdfGetTraceName WdfGetTraceName;
        public DGWdfGetTraceBlockNumber WdfGetTraceBlockNumber;
        public DGWdfGetHUnit WdfGetHUnit;
        public DGWdfGetHResolution WdfGetHResolution;
        public DGWdfGetHOffset WdfGetHOffset;
        public DGWdfGetVUnit WdfGetVUnit;
        public DGWdfGetVOffset WdfGetVOffset;
        public DGWdfGetVResolution WdfGetVResolution;
        public DGWdfGetVDataType WdfGetVDataType;
        public DGWdfGetDate WdfGetDate;
        public DGWdfGetTime WdfGetTime;
        public DGWdfGetBlockSize64 WdfGetBlockSize64;
        public DGWdfGetScaleWave64 WdfGetScaleWave64;
        public DGWdfGetVIllegalData WdfGetVIllegalData;
        public DGWdfIsEnabledVIllegalData WdfIsEnabledVIllegalData;
        public DGWdfGetVMaxData WdfGetVMaxData;
        public DGWdfGetVMinData WdfGetVMinData;
        public DGWdfGetRawHResolution WdfGetRawHResolution;

        public static Int32 WdfGetScaleWave64Data(DGWdfGetScaleWave64 WdfGetScaleWave64, IntPtr handle, uint trace, uint block, long start, long count, Int32 dataSize, ref long cntOut, out byte[] data)
        {
            // Example: count 1000 with dataSize 2 gives a 2000-byte array.
            Int32 byteCount = (Int32)(count * dataSize);// multiply by the data width
            data = new byte[byteCount];
            // The array is pinned so the garbage collector can't move it while native code writes
            // through dst, a raw address that travels only inside the packed parameter bytes.
            GCHandle gcSrc = GCHandle.Alloc(data, GCHandleType.Pinned);
            IntPtr buffer = gcSrc.AddrOfPinnedObject();
            WDFAccessParam64 param = new WDFAccessParam64()
            {
                version = 1,
                trace = trace,
                block = block,
                start = start,
                count = count,
                ppRate = 128 * 1024,
                waveType = 0,
                dataType = 0,
                cntOut = cntOut,
                dst = buffer,
                box = 0,
                compMode = 0,
                rsv1 = 0,
                rsv2 = 0,
                rsv3 = 0,
                rsv4 = 0
            };

            // The parameters go in as a byte block that the native call writes its outputs back
            // into, which is why the block is unpacked again after a successful call.
            byte[] lpData = StructBytesConvertor.StructToBytes<WDFAccessParam64>(param);

            Int32 intReturn = WdfGetScaleWave64.Invoke(handle, lpData);
            if (intReturn == (int)WDFResultKind.WDF_OK)
            {
                // read the returned parameter block back to get the output count
                param = StructBytesConvertor.BytesToStruct<WDFAccessParam64>(lpData);
                cntOut = param.cntOut;
            }
            else
            {
                // On any non-OK result the count is reset to 0, and data stays a zero-filled array
                // of the full requested size.
                cntOut = 0;
            }
            if (gcSrc.IsAllocated)
            {
                gcSrc.Free();
            }

            // The native result code is returned unchanged, so callers compare it with
            // WDFResultKind.WDF_OK.
            return intReturn;
        }
    }
}
