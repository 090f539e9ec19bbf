/*
 * Describes the MODBUS driver to the proxy base class. It finds the device types it can serve by
 * loading the XML definition files beside the executable and collects their port numbers. It also
 * builds the id used for a connection's pipe address from the host part of its display address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelviRix.Driver.LibDriverProxyClient;
using System.Diagnostics;
using MelviRix.Modbus;
using System.Linq;

namespace MelviRix.Driver
{
    /// <summary>
    /// Modbus機器のプロキシを提供する
    /// </summary>
    public class MODBUSProxy : ProxyDeviceBase
    {
        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        public MODBUSProxy()
            :
                base("MODBUS.dll", "MODBUS", false)
        {
        }

        /// <summary>
        /// 通信方式共通のドライバ情報を要求
        /// </summary>
        /// <param name="devTypes">[o]機器種別URL</param>
        /// <param name="portNos">[o]通信ポート</param>
        /// <param name="configUrl">[o]設定ツールURL</param>
        /// <param name="id">[o]ドライバ専用ID</param>
        /// <returns>false:取得不可能</returns>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // Definition files are looked up under Drivers/Modbus in the running executable's
            // folder.
            var pathname = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            var defdir = Path.Combine(pathname, "Drivers", "Modbus");

            var devTypesList = new List<string>();
            var portNosList = new List<ushort>();

            try
            {
                var defFiles = Directory.GetFiles(defdir, "*.xml");
                // Each file that loads adds its name without extension as a device type, and its
                // port number at the same index in the second list. Files that fail to load are
                // skipped.
                foreach (var defFile in defFiles)
                {
                    var reader = new DefineFileReader();

                    SMRDevice retDevice = default(SMRDevice);
                    if (reader.LoadDefineFile(defFile, ref retDevice))
                    {
                        devTypesList.Add(Path.GetFileNameWithoutExtension(defFile));
                        portNosList.Add((ushort)retDevice.portNo);
                    }
                }
            }
            catch
            {
            }

            // Any exception, such as a missing folder, ends the scan silently and keeps what was
            // collected so far. The method returns true even when both lists are empty.
            devTypes = devTypesList.ToArray();
            portNos = portNosList.ToArray();

            // 機種別の設定ツールは未定
            configUrl = "";
            id = 0;
            return true;
        }
        
        /// <summary>IComm情報を元にパイプアドレスを生成して返す</summary>
        /// <remarks>通信方式ごとにオーバーライドして使用</remarks>
        protected override string MakeCommIdForPipeAddr(IComm comm)
        {
            // Only the text before the first comma counts, so "hostA,502" gives "MODBUS_hostA",
            // and connections that differ only after the comma share an id.
            var host = comm.GetDisplayAddress().Split(',').First();
            return "MODBUS_" + host;
        }
    }
}
