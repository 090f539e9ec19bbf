/*
 * Carries licence data reported for a server, namely version numbers, end-user name, trial state,
 * product-info bytes and counts of online clients and running tests, and checks whether an
 * assembly may be used. IsValidDLL reads the assembly's GuidAttribute. It accepts the assembly if
 * the GUID is in a fixed list, or if the ProductInfo byte paired with its position in a second
 * list is non-zero. Being a struct, a ServerInfo is copied on assignment, so setting a property on
 * a copy leaves the original unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MelviRix.Test.Base
{
    public struct ServerInfo
    {
        /// <summary>
        /// GUIDs accepted regardless of ProductInfo; for these, ProductInfo is never read.
        /// </summary>
        private static Guid[] ExceptionDllGuids =
        {
            new Guid("ac449ae4-15e1-479c-ac2b-b356e5822d76"),
            new Guid("6a9dbb44-9c77-4773-8a85-ca6185d40bc2"),
            new Guid("6a9dbb44-9c77-4773-8a85-ca6185d40bc2"),
            new Guid("ac449ae4-15e1-479c-ac2b-b356e5822d76")
        };
        /// <summary>
        /// Its 26 entries line up with ProductInfo bytes 4 to 29: entry i is enabled by byte i + 4.
        /// </summary>
        private static Guid[] ValidDllGuids = 
        {
                new Guid("e60a55b7-e258-4885-9201-18c9ed17a905"),
                new Guid("f7d36412-7fcd-4428-8546-6748ecf05bdc"),
                new Guid("70ac9078-8472-4ebd-b7fe-33d987cbe917"),
                new Guid("25d5c128-4900-432c-b671-4d000326ca91"),
                new Guid("c512881b-df11-44ee-94f9-37bb39227d5c"),
                new Guid("ef2a4f47-0742-4d0d-b159-328b493d8ab0"),
                new Guid("c47f9602-12b7-4d7e-a1dc-08577024690e"),
                new Guid("6d15d463-b4e5-4473-8edc-9fd34bfe67cf"),
                new Guid("1e01f0c4-49e0-424f-8326-c80537acc3e9"),
                new Guid("0f66eab1-86ee-4f25-bfd3-7c6572921d23"),
                new Guid("57676f54-a34a-4137-82dc-ac61e94a5a86"),
                new Guid("d5a282d8-e08b-410d-9ffb-450326d27810"),
                new Guid("4934b443-6b40-4363-91c9-4d8baeb13d5b"),
                new Guid("20e6404e-a6fc-465b-8906-d2233a33c2be"),
                new Guid("abe69af0-f06f-48d6-b732-d97df9043003"),
                new Guid("cccb274d-2ada-44f8-a2e2-656fb9b48fcc"),
                new Guid("5cc6bffa-fe85-4f6a-acb9-f9a17d9a19f9"),
                new Guid("004047c4-9b41-415f-bf9a-c32652f3bf74"),
                new Guid("5a9bb15d-340c-45f2-8568-548193e3b744"),
                new Guid("b970608d-1acf-421e-9ccc-700b1399b912"),
                new Guid("f3b340d7-41d0-45ee-b45c-879bf0ac4a96"),
                new Guid("2c666cf5-324f-4fc9-8313-5d1c4b69326d"),
                new Guid("2fdaa079-6fb7-47d3-8f65-ffeb7281ff8b"),
                new Guid("1a3c099d-e46a-4a4b-b91d-48be34cc3c5b"),
                new Guid("d38a7cab-2344-4214-bcb1-b9e6af7f0ba0"),
                new Guid("2bd3436a-435b-4bf7-99cf-cfbf075c1df0")
        };
        public int MajorVersion { get; set; }
        public int SubVersion { get; set; }
        public string EndUserName { get; set; }
        public bool TrialOverdueStatus { get; set; }
        public byte[] ProductInfo { get; set; }
        /// <summary>
        /// 针对专用测试机种，判断指定的动态链接库是否可用
        /// </summary>
        /// <param name="ass"></param>
        /// <returns></returns>
        public bool IsValidDLL(Assembly ass)
        {
            bool isValid = false;
            // An assembly without a GuidAttribute is rejected; a malformed GUID string makes the
            // Guid constructor throw FormatException.
            var atts = Attribute.GetCustomAttribute(ass, typeof(GuidAttribute));
            if (atts != null)
            {
                string guidStr = (atts as GuidAttribute).Value;
                Guid assGuid = new Guid(guidStr);
                //只读动态库在专用机种授权信息中列出，不受ProductInfo影响
                isValid = ExceptionDllGuids.Contains(assGuid);
                //专用机种动态库受ProductInfo信息控制
                if (!isValid)
                {
                    //动态库和授权信息中的机种列表一一对应
                    var MachineOwnGuids = new List<Guid>();  //授权拥有的机种动态库
                    // ProductInfo must be non-null and hold at least 30 bytes here, or indexing
                    // throws. Example: bytes 4 and 29 set to 1, all others 0, enable only
                    // ValidDllGuids[0] and ValidDllGuids[25].
                    for (int i = 4; i < 30; i++)
                    {
                        if (ProductInfo[i] > 0)
                            MachineOwnGuids.Add(ValidDllGuids[i - 4]);
                    }
                    isValid = MachineOwnGuids.Contains(assGuid);
                }
            }
            return isValid;

        }

        /// <summary>
        /// 判断是否是试用版
        /// </summary>
        /// <returns></returns>
        public bool IsTrialVersion()
        {
            // A missing or empty end-user name counts as trial, as does the exact, case-sensitive
            // name DebugUser.
            return EndUserName == null || EndUserName.Length <= 0 || EndUserName == "DebugUser";
        }

        /// <summary>
        /// 在线客户端数量
        /// </summary>
        public int OnlineClientNum { get; set; }
        /// <summary>
        /// 正在进行的测试个数
        /// </summary>
        public int RunningTestNum { get; set; }
    }
}
