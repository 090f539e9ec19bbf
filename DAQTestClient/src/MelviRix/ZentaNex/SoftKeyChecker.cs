/*
 * Derives machine identifiers for licensing by hashing the first processor ID concatenated with a
 * network adapter's MAC address. GetCpuID and GetMacAddress collect the raw parts and swallow
 * errors. MD5Encrypt turns each combination into 32 uppercase hex characters. GetSerialNo uses the
 * first qualifying adapter, GetSirialNoAll builds one identifier per adapter, and LoadSoftKey
 * reads license text from a file under the common application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MelviRix.ZentaNex
{
    internal class SoftKeyChecker
    {
        /// <summary>
        /// Returns false with an empty serial when no adapter qualifies. An unreadable processor ID
        /// still yields a serial, derived from the MAC alone.
        /// </summary>
        public bool GetSerialNo(out string serialNo)
        {
            var res = false;
            serialNo = "";

            var CPUSerialNo = GetCpuID();
            var macAddrList = GetMacAddress();

            if (macAddrList.Count > 0)
            {
                res = true;
            }

            if (res)
            {
                // The MAC used is whichever qualifying adapter GetAllNetworkInterfaces lists
                // first.
                var machineid = CPUSerialNo + macAddrList[0];
                serialNo = MD5Encrypt(machineid);
            }
            return res;
        }

        private bool LoadSoftKey(out string license)
        {
            var ProgramDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DAQTest", "DAQTestLicense.lic");
         
            license = "";
            try
            {
                if (File.Exists(ProgramDataPath))
                {
                    license = File.ReadAllText(ProgramDataPath);
                }
            }
            catch
            {
                license = "";
            }

            // A missing, unreadable or empty file each gives false with an empty license.
            return (license.Length > 0);
        }
        private string MD5Encrypt(string strText)
        {
            var md5 = new MD5CryptoServiceProvider();
            // The 16-byte hash is printed as hex, and removing the dashes leaves 32 uppercase
            // characters.
            return BitConverter.ToString(md5.ComputeHash(Encoding.Default.GetBytes(strText))).Replace("-", "").ToUpper();
        }

        private bool GetSirialNoAll(out List<string> serialList)
        {
            var res = false;
            serialList = new List<string>();

            var CPUSerialNo = GetCpuID();
            var macAddrList = GetMacAddress();
            if (macAddrList.Count > 0)
            {
                res = true;
            }

            if (res)
            {
                // Adapter order matches GetMacAddress, so entry i corresponds to the i-th
                // qualifying adapter.
                foreach (var macAddr in macAddrList)
                {
                    var machineid = CPUSerialNo + macAddr;
                    serialList.Add(MD5Encrypt(machineid));
                }
            }
            return res;
        }

        private string GetCpuID()
        {
            string strCpuID = "";
            try
            {
                ManagementClass mc = new ManagementClass("Win32_Processor");
                ManagementObjectCollection moc = mc.GetInstances();
                // Only the first processor instance is read. A null ProcessorId throws inside the
                // loop and is swallowed, leaving an empty string.
                foreach (ManagementObject mo in moc)
                {
                    strCpuID = mo.Properties["ProcessorId"].Value.ToString();
                    break;
                }
            }
            catch
            {
            }

            return strCpuID;
        }

        private List<string> GetMacAddress()
        {
            var results = new List<string>();
            try
            {
                foreach (var NetWork in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Adapters whose description contains any of the listed words are skipped
                    // entirely.
                    if (NetWork.Description.Contains("VMware") ||
                        NetWork.Description.Contains("VirtualBox") ||
                        NetWork.Description.Contains("Virtual"))
                    {
                        continue;
                    }

                    var lst = NetWork.GetPhysicalAddress().GetAddressBytes();
                    // Only 6-byte addresses count, which drops adapters that report no address.
                    // For example, bytes 00 1A 2B 3C 4D 5E become "001A2B3C4D5E".
                    if (lst.Length == 6)
                    {
                        results.Add(string.Format("{0:x2}{1:x2}{2:x2}{3:x2}{4:x2}{5:x2}", lst[0], lst[1], lst[2], lst[3], lst[4], lst[5]).ToUpper());
                    }
                }
            }
            catch
            {
            }

            return results;
        }
    }
}
