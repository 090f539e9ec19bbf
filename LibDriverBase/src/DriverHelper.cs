/*
 * Keeps a process-wide registry of device driver types, keyed by type name. LoadDrivers fills it
 * by scanning the DLLs in a Drivers folder beside the entry assembly, and DeviceBase creates
 * driver instances from it by name. A driver is registered only if GetDriverInfo succeeds with
 * non-null lists and its id passes IsValid. IsValid reads ProductInfo and EndUserName, so Setup
 * should run before LoadDrivers. SetupDllPath separately points native DLL loading at an x64 or
 * x86 subfolder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using System.Reflection;
using System.Runtime.InteropServices;
using MelviRix.Log;

namespace MelviRix.Driver
{
	public class DriverHelper
	{
		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool SetDllDirectory(string path);

		/// <summary>
		/// ドライバの辞書
		/// </summary>
		public static Dictionary<string, DriverInfo> DriverDict { get; set; }

		/// <summary>
		/// 製品情報
		/// </summary>
		public static byte[] ProductInfo { get; set; }

		/// <summary>
		/// ユーザー名
		/// </summary>
		public static string EndUserName { get; set; }

		/// <summary>
		/// Static state starts empty, so lookups and IsValid work before Setup and LoadDrivers are
		/// called.
		/// </summary>
		static DriverHelper()
		{
			DriverDict = new Dictionary<string, DriverInfo>();
			ProductInfo = new byte[0];
			EndUserName = "";
		}

		public static void Setup(string endUserName, byte[] productInfo)
		{
			EndUserName = endUserName;
			ProductInfo = productInfo;
		}

		/// <summary>
		/// Returns null when the name is not registered; each call builds a new instance.
		/// </summary>
		public static IDeviceComm CreateDeviceComm(string name)
		{
			IDeviceComm deviceComm = null;
			if (DriverDict.ContainsKey(name))
			{
				deviceComm = CreateDeviceComm(DriverDict[name].Type);
			}
			return deviceComm;
		}

		/// <summary>
		/// Needs a public parameterless constructor. Any exception is logged and null is returned,
		/// and a type that does not implement IDeviceComm also gives null.
		/// </summary>
		public static IDeviceComm CreateDeviceComm(Type type)
		{
			IDeviceComm deviceComm = null;
			try
			{
				deviceComm = Activator.CreateInstance(type) as IDeviceComm;
			}
			catch (Exception ex)
			{
                LogWriter.Instance.WriteToLog(ex);
			}
			return deviceComm;
		}

		//ドライバのロード
		public static void LoadDrivers()
		{
			string currentpath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

			string path = System.IO.Path.Combine(currentpath, "Drivers");
			try
			{
				if (System.IO.Directory.Exists(path))
				{
					var fileNames = System.IO.Directory.GetFiles(path, "*.dll").ToList();
					// MODBUS.dll is always sorted last, and the other files are compared by name.
					// The first type registered under a name wins, so this order decides which DLL
					// supplies a name that appears in several.
					fileNames.Sort((a, b) =>
					{
						string fileA = System.IO.Path.GetFileNameWithoutExtension(a);
						string fileB = System.IO.Path.GetFileNameWithoutExtension(b);
						int ret = 0;
						if (fileA == "MODBUS")
						{
							ret = 1;
						}
						else if (fileB == "MODBUS")
						{
							ret = -1;
						}
						else
						{
							ret = fileA.CompareTo(fileB);
						}
						return ret;
					});

					foreach (var fileName in fileNames)
					{
						try
						{
							var asm = System.Reflection.Assembly.LoadFrom(fileName);
							if (asm != null)
							{
								var types = asm.GetTypes();
								for (int i = 0; i < types.Length; i++)
								{
									// The interface is matched by name only.
									if (types[i].GetInterface("IDeviceComm") != null)
									{
										string name = types[i].Name;
										// Each candidate is created once just to query its info.
										// That instance is then dropped, and CreateDeviceComm
										// makes fresh ones later.
										if (!DriverDict.ContainsKey(name))
										{
											var drv = CreateDeviceComm(types[i]);
											if (drv != null)
											{
												//ドライバー情報の取得
												string[] supportDeviceTypeList;
												UInt16[] supportDevicePortNoList;
												string url;
												int id;

												if (drv.GetDriverInfo(out supportDeviceTypeList, out supportDevicePortNoList, out url, out id)
													&& supportDeviceTypeList != null && supportDevicePortNoList != null 
													&& IsValid(id))
												{
													DriverInfo info = new DriverInfo()
													{
														Name = name,
														SupportedDevicePortNoList = supportDevicePortNoList.ToList(),
														SupportedDeviceTypeList = supportDeviceTypeList.ToList(),
														Type = types[i],
														Url = url,
													};
													DriverDict.Add(name, info);
												}
											}
										}
									}
								}
							}
						}
						catch (System.Reflection.ReflectionTypeLoadException ex)
						{
                            // When types fail to load, each loader exception is logged so the
                            // failing dependency can be found. Other failures on one file are
                            // logged, and the scan moves on to the next file.
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Information
								, fileName + " load failed.");
                            LogWriter.Instance.WriteToLog(ex);
							if (ex.LoaderExceptions != null)
							{
								foreach (var subEx in ex.LoaderExceptions)
								{
                                    LogWriter.Instance.WriteToLog(subEx);
								}
							}
							else
							{
								LogWriter.Instance.WriteToLog(ex.InnerException);
							}
						}
						catch (Exception ex)
						{
                            LogWriter.Instance.WriteToLog(ex);
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogWriter.Instance.WriteToLog(ex);
			}
		}

		/// <summary>
		/// DLLのパスの指定
		/// メインのコードから呼ばれていると、ほかの下位DLLの場所を認識できなかったので
		/// 明示的に指定する。
		/// </summary>
		public static void SetupDllPath()
		{
			var currentpath = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
			// IntPtr.Size is 8 in a 64-bit process, so the matching subfolder beside the
			// executable is used. On failure, the Win32 last error is thrown.
			if (!SetDllDirectory(System.IO.Path.Combine(currentpath, IntPtr.Size == 8 ? "x64" : "x86")))
			{
				throw new System.ComponentModel.Win32Exception();
			}
		}

		/// <summary>
		/// Example: id 40035 gives idSubtract 35. It passes if ProductInfo has at least 35 bytes
		/// and ProductInfo[34] is above 0, or if EndUserName is empty or DebugUser. An idSubtract
		/// of 30 or less, or one past the end of ProductInfo, always fails.
		/// </summary>
		private static bool IsValid(int id)
		{
			bool ret = false;
			int idSubtract = id - 40000;
			if (ProductInfo != null && idSubtract > 30 && idSubtract <= ProductInfo.Length)
			{
				ret = ProductInfo[idSubtract - 1] > 0 ||
					EndUserName.Length <= 0 || EndUserName == "DebugUser";
			}
			return ret;
		}
	}
}
