/*
 * Holds function settings: collections of normal and harmonic groups, a list of user-defined math
 * items, and a derived count of harmonic lock elements. The constructor creates both group
 * collections empty, then calls InitUserFuncs with no argument, which fills 100 default math
 * slots. Later calls to InitUserFuncs replace that list with a new collection. The auto-properties
 * raise no notifications themselves, so PropertyChanged fires only when code calls
 * OnPropertyChanged.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;
using MelviRix.Osci;
using System.Collections.ObjectModel;

namespace MelviRix.Power.Base
{
    public class FunctionSettingDataModel : INotifyPropertyChanged
    {
        public RecordTagsChangedEventHandler RecordTagsChangedEvent;

        public FunctionSettingDataModel()
        {
            ListNormalGroup = new ObservableCollection<NormalGroupDataModel>();
            ListHarmonicGroup = new ObservableCollection<HarmonicGroupDataModel>();
            InitUserFuncs();
        }

        [DataMember]
        public ObservableCollection<NormalGroupDataModel> ListNormalGroup { get; set; }
        [DataMember]
        public ObservableCollection<HarmonicGroupDataModel> ListHarmonicGroup { get; set; }
        [DataMember]
        public ObservableCollection<DeviceMathSettingItem> ListUserDefFun { get; set; }

        /// <summary>
        /// Only the first harmonic group is read. The result is 0 when the list is null or empty,
        /// and otherwise 1 unless that group's SigmaIndex is 0. In that case WRT_2 or WRT_3P3W2M
        /// gives 2, WRT_3P4W or WRT_3P3W3M gives 3, and any other wiring stays 1. Nothing raises
        /// PropertyChanged for this value when the groups change.
        /// </summary>
        public int HarmLockElementsCnt
        {
            get {
                if (ListHarmonicGroup != null && ListHarmonicGroup.Count>0)
                {
                    int result = 1;
                    if (ListHarmonicGroup[0].SigmaIndex == 0)
                    {
                        WiringType wiring = ListHarmonicGroup[0].Wiring;
                        if (wiring == WiringType.WRT_2 || wiring == WiringType.WRT_3P3W2M)
                        {
                            result = 2;
                        }
                        else if (wiring == WiringType.WRT_3P4W || wiring == WiringType.WRT_3P3W3M)
                        {
                            result = 3;
                        }
                    }
                    return result;
                }
                return 0;
            }
        }

        
        public void InitFunc()
        {
        }
        /// <summary>
        /// A non-null list, even an empty one, is copied into a new collection with no defaults
        /// added. With null the method builds 100 unused slots with channels A001 to A100; the
        /// number is i+1 padded to three digits, so i=99 gives "A100". Every slot starts with range
        /// 0 to 1000, four decimals and an empty expression.
        /// </summary>
        public void InitUserFuncs(List<DeviceMathSettingItem> items=null)
        {
            if (items!=null)
            {
                ListUserDefFun = new ObservableCollection<DeviceMathSettingItem>(items);
                return;
            }
            ListUserDefFun = new ObservableCollection<DeviceMathSettingItem>();
            for (int i = 0; i < 100; i++)
            {
                // Slots 0 to 3 get TagNo ETA1 to ETA4 and unit "%".
                if (i<=3)
                {
                    ListUserDefFun.Add(new DeviceMathSettingItem()
                                        {
                                            Channel = string.Format("A{0}", (i+1).ToString().PadLeft(3, '0')),
                                            IsUsed = false,
                                            Max=1000,
                                            Min =0,
                                            TagNo = string.Format("ETA{0}",i+1),
                                            TagComment = string.Format("效率{0}", i+1),
                                            Unit = "%",
                                            Expression = "",
                                            DeciPos = 4
                                        }
                                      );
                }
                else if (i >= 4 && i <= 19)
                {
                    // TagNo uses i-3 while the comment number uses i+1, so i=4 gives TagNo "F1"
                    // with comment number 5, and i=19 gives "F16" with 20.
                    ListUserDefFun.Add(new DeviceMathSettingItem()
                    {
                        Channel = string.Format("A{0}", (i + 1).ToString().PadLeft(3, '0')),
                        IsUsed = false,
                        Max = 1000,
                        Min = 0,
                        TagNo = string.Format("F{0}", (i-3)),
                        TagComment = string.Format("自定义{0}", i + 1),
                        Unit = "",
                        Expression = "",
                        DeciPos = 4
                    }
                  );
                }
                else
                {
                    // Slots 20 to 99 keep an empty TagNo, comment and unit.
                    ListUserDefFun.Add(new DeviceMathSettingItem()
                    {
                        Channel = string.Format("A{0}", (i + 1).ToString().PadLeft(3, '0')),
                        IsUsed = false,
                        Max = 1000,
                        Min = 0,
                        TagNo = "",
                        TagComment = "",
                        Unit = "",
                        Expression = "",
                        DeciPos = 4
                    }
                  );
                }
            }
        }

        #region 对象属性变更处理
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name and does nothing when there are no
        /// subscribers.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
