/*
 * Holds one named group of function entries with its index, wiring type and display title, and
 * builds the group's entry list in a fixed order. The constructor must run first because it
 * creates the empty FunctionList; then a caller uses InitElementGroup2 for an element group with
 * prefix E1, E2, and so on, or InitSigmaGroup2 for a summed group with prefix SigmaA, SigmaB, and
 * so on. Each entry gets this group's RecordTagsChanged as its callback. So a change reported by
 * any entry is passed on to whatever handler RecordTagsChangedEvent holds at that moment, and that
 * handler's bool result is returned to the entry.
 */
using MelviRix.Osci;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace MelviRix.Power.Base
{
    /// <summary>
    /// 普通功率数据组数据模型
    /// </summary>
    [DataContract()]
    public class NormalGroupDataModel
    {
        /// <summary>
        /// 功率变化事件(用于组内其它Wave使用功率所选的各种wave)
        /// </summary>
        public RecordTagsChangedEventHandler RecordTagsChangedEvent;
        /// <summary>
        /// Creates the empty FunctionList that both init methods append to, so it must run before
        /// either of them. Wiring starts as WIRING_1P2W, and neither init method changes it.
        /// </summary>
        public NormalGroupDataModel(string name)
        {
            GroupTitle = name;
            GroupName = name;
            // A name starting with "E" has every "E" in it replaced, so "E2" is shown as "功率单元2";
            // other names such as "SigmaA" are shown unchanged. An empty name makes Substring
            // throw and a null name throws on the call, so the name needs at least one character.
            GroupTitle = GroupName.Substring(0, 1) == "E" ? GroupName.Replace("E", "功率单元") : GroupName;
            FunctionList = new ObservableCollection<NormalFunctionDataModel>();
            Wiring = WiringType.WIRING_1P2W;
        }
        /// <summary>
        /// 组合索引(与OSCI中的Group对应)
        /// </summary>
        [DataMember()]
        public int GroupIndex
        {
            // Nothing in this class assigns it, so it stays 0 unless a caller or deserialized data
            // sets it.
            get;
            set;
        }
        /// <summary>
        /// 展示用组名
        /// </summary>
        [DataMember()]
        public string GroupTitle
        { 
            get; 
            set;
        }
        /// <summary>
        /// 组名
        /// </summary>
        [DataMember()]
        public string GroupName
        {
            // Only the constructor derives GroupTitle from this value, so setting GroupName later
            // leaves the title as it was.
            get;
            set;
        }
        /// <summary>
        /// 一组合内信号接线位置
        /// </summary>
        [DataMember()]
        public WiringType Wiring
        {
            // Both init methods take wiring as an argument and do not read or write this property.
            get;
            set;
        }
        /// <summary>
        /// 相关运算列表
        /// </summary>
        [DataMember()]
        public ObservableCollection<NormalFunctionDataModel> FunctionList
        {
            // It is a DataMember, so the entries are serialized with the group. While entries are
            // only appended by the init methods, each entry's position in the list equals its
            // FunIndex.
            get;
            set;
        }
        /// <summary>
        /// 功率变化事件
        /// </summary>
        private bool RecordTagsChanged()
        {
            // With no handler assigned, the method returns true to the calling entry. The field is
            // read on every call, so a handler assigned after the entries were built still
            // receives their changes. The field is not a DataMember and is not written out with
            // the group.
            bool result=true;
            if (RecordTagsChangedEvent != null)
            {
                // If several handlers are combined into this delegate, only the return value of
                // the last one invoked comes back, following C# multicast delegate rules.
                result=RecordTagsChangedEvent();
            }
            return result;
        }
        /// <summary>
        /// 初始化普通参数组
        /// </summary>
        public void InitElementGroup2(int index, WiringType wiring, bool isIecMode)
        {
            // index is zero-based: index 0 gives the prefix "E1" and index 2 gives "E3".
            var title = String.Format("E{0}", (index + 1));
            // FunIndex reads FunctionList.Count before Add runs, so each entry's FunIndex equals
            // its position in the list. On an empty list the 33 fixed entries from Urms to WQ get
            // 0 to 32. A second call on the same group appends another full set after the first.
            // Entries built with IsRecord = true start recorded; the others keep whatever default
            // IsRecord has.
            FunctionList.Add(new NormalFunctionDataModel(title + ":Urms", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Umn", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Udc", RecordTagsChanged) { FunIndex = FunctionList.Count });
            // This item is built with the same callback as its neighbours, so toggling it
            // raises RecordTagsChangedEvent.
            FunctionList.Add(new NormalFunctionDataModel(title + ":Uac", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Irms", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Imn", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Idc", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Iac", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":P", RecordTagsChanged) { FunIndex = FunctionList.Count,IsRecord = true });
            FunctionList.Add(new NormalFunctionDataModel(title + ":S", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Q", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":PF", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Phi", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":fU", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
            FunctionList.Add(new NormalFunctionDataModel(title + ":fI", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
            FunctionList.Add(new NormalFunctionDataModel(title + ":fPLL", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":U+pk", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":U-pk", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Upk", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":I+pk", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":I-pk", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Ipk", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":CFU", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":CFI", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WP", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WP+", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WP-", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WPsold", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WPsold+", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WPsold-", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":q", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WS", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WQ", RecordTagsChanged) { FunIndex = FunctionList.Count });
            // Only the first element group (E1) gets the Time entry, at position 33. This shifts
            // every later entry in that group up by one.
            if (index == 0)
            {
                FunctionList.Add(new NormalFunctionDataModel(title + ":Time", RecordTagsChanged) { FunIndex = FunctionList.Count });
            }
            // The two IEC entries take positions 34 and 35 in E1, and 33 and 34 in every other
            // element group, because of the Time entry above. Both start with IsRecord true.
            if (isIecMode == true)
            {
                FunctionList.Add(new NormalFunctionDataModel(title + ":Pt1.5s", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
                FunctionList.Add(new NormalFunctionDataModel(title + ":PFt1.5s", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
            }
            // CommonParams.IsENERGY is read when this method runs, so the flag's value at that
            // time decides the outcome. Only element indexes 0 to 2 qualify.
            if (CommonParams.IsENERGY && index < 3)
            {
                // The same number is reused with an "F" prefix, so index 1 gives names such as
                // "F2:Pst". For E1 with IEC mode on, the four entries take positions 36 to 39;
                // with IEC mode off they take 34 to 37.
                var fTitle = String.Format("F{0}", (index + 1));
                FunctionList.Add(new NormalFunctionDataModel(fTitle + ":Pst", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
                FunctionList.Add(new NormalFunctionDataModel(fTitle + ":Dc", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
                FunctionList.Add(new NormalFunctionDataModel(fTitle + ":Dmax", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
                FunctionList.Add(new NormalFunctionDataModel(fTitle + ":Tmax", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
            }
        }
        /// <summary>
        /// 初始化累计参数组
        /// </summary>
        public void InitSigmaGroup2(int index,WiringType wiring)
        {
            // Adding index to 'A' picks the suffix letter: index 0 yields "SigmaA" and index 2
            // yields "SigmaC".
            char chrA=(char)('A'+index);
            var title = String.Format("Sigma{0}",chrA );
            // These 22 fixed entries match the element group's list without fU, fI, fPLL, the six
            // pk entries, CFU, CFI and Time. On an empty list they get FunIndex 0 to 21. Urms,
            // Irms, P, S and PF start with IsRecord true.
            FunctionList.Add(new NormalFunctionDataModel(title + ":Urms", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Umn", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Udc", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Uac", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Irms", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Imn", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Idc", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Iac", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":P", RecordTagsChanged) { FunIndex = FunctionList.Count ,IsRecord=true});
            FunctionList.Add(new NormalFunctionDataModel(title + ":S", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Q", RecordTagsChanged) { FunIndex = FunctionList.Count  });
            FunctionList.Add(new NormalFunctionDataModel(title + ":PF", RecordTagsChanged) { FunIndex = FunctionList.Count, IsRecord = true });
            FunctionList.Add(new NormalFunctionDataModel(title + ":Phi", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WP", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WP+", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WP-", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WPsold", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WPsold+", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WPsold-", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":q", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WS", RecordTagsChanged) { FunIndex = FunctionList.Count });
            FunctionList.Add(new NormalFunctionDataModel(title + ":WQ", RecordTagsChanged) { FunIndex = FunctionList.Count });
            // The switch reads the wiring argument, not the Wiring property, and appends entries
            // after position 21. Any wiring value not listed adds nothing, leaving 22 entries.
            // None of the added entries sets IsRecord.
            switch (wiring)
            {
                // Adds four entries, at positions 22 to 25 on an empty list.
                case WiringType.WIRING_1P3WEOU:
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUabrms", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUabmn", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaIcrms", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaIcmn", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    break;
                // Adds six entries, at positions 22 to 27.
                case WiringType.WIRING_1P3W3M:
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUarms", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUamn", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUbrms", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUbmn", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUcrms", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUcmn", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    break;
                // Also adds six entries at positions 22 to 27, but with ab, bc and ca names
                // instead of a, b and c.
                case WiringType.WIRING_3P3WDABC:
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUabrms", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUabmn", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUbcrms", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUbcmn", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUcarms", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    FunctionList.Add(new NormalFunctionDataModel(title + ":DeltaUcamn", RecordTagsChanged) { FunIndex = FunctionList.Count });
                    break;
            }
            
        }
    }
}
