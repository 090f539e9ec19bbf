/*
 * Holds the harmonic settings for one measurement group and builds the group's list of result
 * items. The setting properties store a value, pass it to ConfigChangeEvent along with the current
 * IsIecMode and SigmaIndex, and then raise PropertyChanged. HMaxOrder and the two range pairs also
 * clamp the value before storing it. Because IPWHC and IPOHC are each checked against their
 * partner bound, the order in which the bounds are assigned changes the result. InitElementGroup2
 * and InitSigmaGroup2 only append HarmonicFunctionDataModel items, and each item's FunIndex is its
 * position in FunctionList. Every item also gets this model's RecordTagsChanged as its callback,
 * which forwards to RecordTagsChangedEvent.
 */
namespace MelviRix.Power.Base
{
    using MelviRix.Osci;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;

    /// <summary>
    /// The instrument is told about each setting change through ConfigChangeEvent as (item,
    /// IsIecMode, SigmaIndex, value). Property change notice goes to bindings through
    /// PropertyChanged. The Set* methods write the field only: they neither clamp nor raise either
    /// event.
    /// </summary>
    [DataContract]
    public class HarmonicGroupDataModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A single delegate field, so assigning it replaces every earlier handler. It may be null,
        /// and each setter checks it before calling.
        /// </summary>
        public ConfigChangeEventHandler ConfigChangeEvent;
        /// <summary>
        /// Backing field for IsCalcHarm. The constructor and SetIsCalcHarm write it directly, so
        /// neither path sends a ConfigChangeEvent for it.
        /// </summary>
        private bool isCalcHarm;
        /// <summary>
        /// Backing field for HMaxOrder. The initializer and the constructor both give it 40, which
        /// is already inside the setter's 1..100 clamp. SetMaxOrder can put any int here.
        /// </summary>
        private int maxorder = 40;
        /// <summary>
        /// Backing field for Synchronization. It holds 0 until the constructor stores chIndex. No
        /// range is enforced on it by the property or by SetSynchronization.
        /// </summary>
        private int synchronization;
        /// <summary>
        /// Backing field for ThdFunction. It defaults to 1, and the constructor sets 1 again
        /// through the property. Any int is accepted.
        /// </summary>
        private int thdfunc = 1;
        /// <summary>
        /// Defaults put the IPWHC range at 14..40 and the IPOHC range at 21..39. Each pair should
        /// keep start &lt;= end, because every setter below clamps against the other bound.
        /// </summary>
        private int ipwhcs = 14;
        /// <summary>
        /// IPWHCStart caps itself at this value, so while the end stays at 40 no start above 40 can
        /// be stored through the property.
        /// </summary>
        private int ipwhce = 40;
        private int ipoths = 0x15;
        /// <summary>
        /// IPOHCStart caps against this field and IPOHCEnd raises itself to ipoths. Through the
        /// properties, the two bounds can only move relative to each other. The Set* methods bypass
        /// that check.
        /// </summary>
        private int ipothe = 0x27;
        /// <summary>
        /// Read only by RecordTagsChanged, and that method reads the field at call time. A handler
        /// assigned after the Init methods have built their items still applies to those items.
        /// Assigning it replaces any earlier handler.
        /// </summary>
        public RecordTagsChangedEventHandler RecordTagsChangedEvent;

        /// <summary>
        /// chIndex becomes the initial sync source. Because Synchronization is set here, a handler
        /// attached before construction could never see it; ConfigChangeEvent is still null at this
        /// point, so no event is raised.
        /// </summary>
        public HarmonicGroupDataModel(string name, int chIndex = 0)
        {
            this.GroupTitle = name;
            // The name must be non-empty and non-null. Substring(0, 1) on an empty string throws
            // ArgumentOutOfRangeException, and a null name throws NullReferenceException on the
            // next statement.
            this.GroupName = name;
            // Group names that start with "E" get a different display title. GroupName itself
            // keeps the raw name.
            this.GroupTitle = this.GroupName.Substring(0, 1) == "E" ? this.GroupName.Replace("E", "功率单元") : this.GroupName;
            // A new empty list. Both Init methods only append to it, so a group has no items until
            // one of them is called.
            this.FunctionList = new List<HarmonicFunctionDataModel>();
            // These go through the property setters, so the values are clamped as usual. The
            // events do not fire, because no handler can be attached yet.
            this.HMaxOrder = 40;
            // ThdFunction has no clamp, so this simply stores 1 again.
            this.ThdFunction = 1;
            // chIndex is not range-checked. Any int, including a negative one, is stored as the
            // sync source.
            this.Synchronization = chIndex;
            // Auto-property with no notice. Neither Init method reads this value: InitSigmaGroup2
            // uses its own wiring argument, and InitElementGroup2 ignores wiring.
            this.Wiring = WiringType.Wiring1P;
            // -1 means the group belongs to no Sigma set. WholeName then has no prefix, and the
            // events carry -1.
            this.SigmaIndex = -1;
            // A direct field write that bypasses the IsCalcHarm setter. False is also the field's
            // default value.
            this.isCalcHarm = false;
        }

        /// <summary>
        /// Plain auto-property that raises nothing when changed. Every later ConfigChangeEvent
        /// carries its current value. InitElementGroup2 does not read it and uses its own isIecMode
        /// argument instead.
        /// </summary>
        [DataMember]
        public bool IsIecMode { get; set; }

        /// <summary>
        /// Stored and serialized. No member of this class reads it.
        /// </summary>
        [DataMember]
        public int GroupIndex { get; set; }

        /// <summary>
        /// No notice is raised when this is set. WholeName is recomputed from it on each read, so
        /// it picks up the change the next time it is read.
        /// </summary>
        [DataMember]
        public string GroupTitle { get; set; }

        /// <summary>
        /// Only the constructor derives GroupTitle from this value. Changing GroupName later leaves
        /// GroupTitle as it was.
        /// </summary>
        [DataMember]
        public string GroupName { get; set; }

        [DataMember]
        public WiringType Wiring { get; set; }

        /// <summary>
        /// Sent as the third argument of every ConfigChangeEvent and used by WholeName for its
        /// prefix. Changing it raises no event. The constructor sets -1, and that is the value
        /// until a caller changes it.
        /// </summary>
        [DataMember]
        public int SigmaIndex { get; set; }

        /// <summary>
        /// Display name with the Sigma letter in front of the title. For example, SigmaIndex 0 with
        /// title "E1" gives "SigmaAE1". A negative index gives the title alone.
        /// </summary>
        public string WholeName
        {
            get
            {
                string str = "";
                if (this.SigmaIndex >= 0)
                {
                    // 0x41 is 'A', so index 0 maps to 'A' and 1 maps to 'B'. Indexes of 26 or more
                    // run past 'Z' into other characters.
                    str = string.Format("Sigma{0}", (char) (0x41 + this.SigmaIndex));
                }
                // Nothing is cached, so the result always reflects the current SigmaIndex and
                // GroupTitle. With SigmaIndex -1 and title "E2", this returns "E2".
                return (str + this.GroupTitle);
            }
        }

        /// <summary>
        /// During deserialization this setter runs while ConfigChangeEvent and PropertyChanged are
        /// both still null. The loaded value is stored and nothing is sent.
        /// </summary>
        [DataMember]
        public bool IsCalcHarm
        {
            get
            {
                return this.isCalcHarm;
            }
            set
            {
                // The field is written before the event is sent, so a handler that reads
                // IsCalcHarm back sees the new value.
                this.isCalcHarm = value;
                if (this.ConfigChangeEvent != null)
                {
                    // The event sends only ints, so the flag is sent as 1 for true and 0 for
                    // false.
                    int cHItem = this.isCalcHarm ? 1 : 0;
                    this.ConfigChangeEvent(HarmonicSetItem.IsCalc, this.IsIecMode, this.SigmaIndex, cHItem);
                }
                // There is no equality check, so setting the same value twice sends both the
                // config event and this notice twice.
                this.OnPropertyChanged("IsCalcHarm");
            }
        }

        /// <summary>
        /// Used to take a value back from the instrument without echoing it. Only 1 counts as true;
        /// any other number clears the flag. PropertyChanged still fires so the view refreshes, but
        /// ConfigChangeEvent does not.
        /// </summary>
        public void SetIsCalcHarm(int val)
        {
            // For example, 1 gives true, while 0, 2 and -1 all give false.
            this.isCalcHarm = val == 1;
            this.OnPropertyChanged("IsCalcHarm");
        }

        /// <summary>
        /// Not a DataMember, so it is not serialized and is false after a load. No member of this
        /// class reads it.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Both Init methods append here and derive FunIndex from Count. Replacing or clearing the
        /// list between calls makes numbering restart at 0. Leaving it makes later items continue
        /// from the current count.
        /// </summary>
        [DataMember]
        public List<HarmonicFunctionDataModel> FunctionList { get; set; }

        [DataMember]
        public int HMaxOrder
        {
            get
            {
                return this.maxorder;
            }
            // The stored order is always within 1..100. For example, 0 becomes 1 and 150 becomes
            // 100. The event and the notice carry the clamped value, not the one passed in.
            set
            {
                // The upper bound is tested first, and the else-if means a value can match at most
                // one of the two clamps.
                if (value > 100)
                {
                    this.maxorder = 100;
                }
                else if (value < 1)
                {
                    this.maxorder = 1;
                }
                else
                {
                    this.maxorder = value;
                }
                if (this.ConfigChangeEvent != null)
                {
                    // Sends the stored value, so a caller that asked for 0 sees 1 here.
                    this.ConfigChangeEvent(HarmonicSetItem.HMaxOrder, this.IsIecMode, this.SigmaIndex, this.maxorder);
                }
                this.OnPropertyChanged("HMaxOrder");
            }
        }

        /// <summary>
        /// Stores val as given, with no 1..100 clamp and no events. Callers must pass a value that
        /// is already valid.
        /// </summary>
        public void SetMaxOrder(int val)
        {
            // For example, SetMaxOrder(0) makes HMaxOrder return 0, whereas the property setter
            // would have stored 1. PropertyChanged is not raised, so a bound view keeps its old
            // value.
            this.maxorder = val;
        }
        
        [DataMember]
        public int ThdFunction
        {
            get
            {
                return this.thdfunc;
            }
            set
            {
                // No range check here. Whatever int arrives is stored and forwarded.
                this.thdfunc = value;
                if (this.ConfigChangeEvent != null)
                {
                    // The handler receives exactly the int that was assigned, with no translation
                    // or check.
                    this.ConfigChangeEvent(HarmonicSetItem.ThdFunction, this.IsIecMode, this.SigmaIndex, this.thdfunc);
                }
                // Raised after the config event, so a ConfigChangeEvent handler runs before
                // bindings refresh.
                this.OnPropertyChanged("ThdFunction");
            }
        }
        
        /// <summary>
        /// A field-only write: no ConfigChangeEvent and no PropertyChanged. OnPropertyChanged is
        /// public, so a caller can raise the ThdFunction notice after this write.
        /// </summary>
        public void SetThdFunction(int val)
        {
            this.thdfunc = val;
        }
        
        [DataMember]
        public int Synchronization
        {
            get
            {
                return this.synchronization;
            }
            set
            {
                // The value is sent on without checks. The constructor's chIndex ends up here.
                this.synchronization = value;
                if (this.ConfigChangeEvent != null)
                {
                    // Any int is sent as is, and a negative chIndex from the constructor would be
                    // sent the same way once a handler is attached.
                    this.ConfigChangeEvent(HarmonicSetItem.Synchronization, this.IsIecMode, this.SigmaIndex, this.synchronization);
                }
                this.OnPropertyChanged("Synchronization");
            }
        }
        
        /// <summary>
        /// A field-only write that raises neither event, so bindings on Synchronization are not
        /// told of the change.
        /// </summary>
        public void SetSynchronization(int val)
        {
            this.synchronization = val;
        }

        /// <summary>
        /// DataContractSerializer creates the object without calling the constructor, so the field
        /// initializers do not run and fields start at zero. Members are set in alphabetical order,
        /// so IPWHCEnd is applied before IPWHCStart. With the start still 0, the loaded end passes
        /// the start check, and the start is then capped at that end.
        /// </summary>
        [DataMember]
        public int IPWHCStart
        {
            get
            {
                return this.ipwhcs;
            }
            // Clamps to 1..100 first, then caps at the current end. For example, with end 40, a
            // value of 55 gives 40 and a value of 0 gives 1. Raising both bounds therefore means
            // setting the end before the start, or the start gets capped at the old end.
            set
            {
                // For example, 150 becomes 100 and -3 becomes 1 before the comparison with the
                // end.
                if (value > 100)
                {
                    value = 100;
                }
                else if (value < 1)
                {
                    value = 1;
                }
                // Compared with the stored end. If SetIPWHCEnd has written a raw value, the cap
                // uses that raw value as it is.
                if (value > this.ipwhce)
                {
                    this.ipwhcs = this.ipwhce;
                }
                else
                {
                    this.ipwhcs = value;
                }
                if (this.ConfigChangeEvent != null)
                {
                    // Sends the capped value. A caller that passed 55 while the end was 40 sees 40
                    // here, not 55.
                    this.ConfigChangeEvent(HarmonicSetItem.IPWHCStart, this.IsIecMode, this.SigmaIndex, this.ipwhcs);
                }
                this.OnPropertyChanged("IPWHCStart");
            }
        }

        /// <summary>
        /// Raw write with no clamp, no start &lt;= end check, and no events.
        /// </summary>
        public void SetIPWHCStart(int val)
        {
            // After this write, IPWHCStart can exceed IPWHCEnd, and a later IPWHCEnd assignment is
            // then raised to this start.
            this.ipwhcs = val;
        }

        [DataMember]
        public int IPWHCEnd
        {
            get
            {
                return this.ipwhce;
            }
            // Only the upper clamp changes value; a value below 1 is stored directly as 1.
            // Otherwise the end is raised to the current start when needed. For example, with
            // start 14, a value of 10 gives 14.
            set
            {
                // For example, with start 14, a value of 150 is cut to 100 here and then passes
                // the start check unchanged.
                if (value > 100)
                {
                    value = 100;
                }
                if (value < 1)
                {
                    this.ipwhce = 1;
                }
                else if (value < this.ipwhcs)
                {
                    this.ipwhce = this.ipwhcs;
                }
                else
                {
                    // For example, with start 14, a value of 60 is stored as 60. The value reached
                    // here is already at most 100.
                    this.ipwhce = value;
                }
                if (this.ConfigChangeEvent != null)
                {
                    // Sends the stored value, which may differ from the one passed in when the
                    // start check raised it.
                    this.ConfigChangeEvent(HarmonicSetItem.IPWHCEnd, this.IsIecMode, this.SigmaIndex, this.ipwhce);
                }
                this.OnPropertyChanged("IPWHCEnd");
            }
        }

        /// <summary>
        /// Raw write with no clamp, no start &lt;= end check, and no events.
        /// </summary>
        public void SetIPWHCEnd(int val)
        {
            // Because of the start cap, writing only the end through this method lowers the limit
            // that later IPWHCStart assignments are capped at.
            this.ipwhce = val;
        }

        [DataMember]
        public int IPOHCStart
        {
            get
            {
                return this.ipoths;
            }
            // Same rule as IPWHCStart. The value is clamped to 1..100 and then capped at IPOHCEnd.
            // For example, with end 39, a value of 45 gives 39.
            set
            {
                // For example, 0 becomes 1 and 250 becomes 100 before the comparison with
                // IPOHCEnd.
                if (value > 100)
                {
                    value = 100;
                }
                else if (value < 1)
                {
                    value = 1;
                }
                // As with IPWHC, IPOHCEnd sorts before IPOHCStart when loaded. A loaded start is
                // therefore capped at the loaded end, not at the zero the field holds before
                // loading.
                if (value > this.ipothe)
                {
                    this.ipoths = this.ipothe;
                }
                else
                {
                    this.ipoths = value;
                }
                if (this.ConfigChangeEvent != null)
                {
                    // Sends the capped value, so with end 39 a request for 45 is sent as 39.
                    this.ConfigChangeEvent(HarmonicSetItem.IPOHCStart, this.IsIecMode, this.SigmaIndex, this.ipoths);
                }
                this.OnPropertyChanged("IPOHCStart");
            }
        }

        /// <summary>
        /// Raw write with no clamp, no ordering check, and no events.
        /// </summary>
        public void SetIPOHCStart(int val)
        {
            // No event is raised, so the instrument is not told of this change and bindings are
            // not refreshed.
            this.ipoths = val;
        }

        [DataMember]
        public int IPOHCEnd
        {
            get
            {
                return this.ipothe;
            }
            // Clamped to 1..100, then raised to at least IPOHCStart. For example, with start 21, a
            // value of 5 gives 21. Lowering both bounds means setting the start first.
            set
            {
                if (value > 100)
                {
                    value = 100;
                }
                else if (value < 1)
                {
                    value = 1;
                }
                // Compared with the stored start. With start 21, a value of 30 stays 30, and 5 is
                // raised to 21 as described above.
                if (value < this.ipoths)
                {
                    this.ipothe = this.ipoths;
                }
                else
                {
                    this.ipothe = value;
                }
                if (this.ConfigChangeEvent != null)
                {
                    // Sends the stored value after both clamps.
                    this.ConfigChangeEvent(HarmonicSetItem.IPOHCEnd, this.IsIecMode, this.SigmaIndex, this.ipothe);
                }
                this.OnPropertyChanged("IPOHCEnd");
            }
        }

        /// <summary>
        /// Raw write with no clamp, no ordering check, and no events.
        /// </summary>
        public void SetIPOHCEnd(int val)
        {
            // Writing the end below the current start this way is not corrected. The next
            // IPOHCStart assignment is then capped at this value.
            this.ipothe = val;
        }

        /// <summary>
        /// Each function item is given this as its callback. With no handler attached it answers
        /// true, so the change goes ahead.
        /// </summary>
        private bool RecordTagsChanged()
        {
            // True is the answer when no handler is attached, so items built before
            // RecordTagsChangedEvent is assigned are not blocked.
            bool flag = true;
            if (this.RecordTagsChangedEvent != null)
            {
                // The handler's result is returned unchanged. If the handler throws, the exception
                // propagates to the function item that called this callback.
                flag = this.RecordTagsChangedEvent();
            }
            return flag;
        }

        /// <summary>
        /// Appends the result items of element group i+1 to FunctionList, named
        /// "E&lt;i+1&gt;:&lt;item&gt;". Each FunIndex is the list count before its Add, so it
        /// always equals the item's position. Reordering, inserting or removing an Add shifts the
        /// index of every later item. Calling this twice appends a second set without clearing the
        /// first. The wiring, sigmaIndex, synIndex and isVRT parameters are not read here.
        /// </summary>
        public void InitElementGroup2(int i, WiringType wiring, int sigmaIndex, int synIndex, bool isIecMode, bool isIHF, bool isVRT)
        {
            // For example, i = 0 gives the prefix "E1", so the first item in ENERGY mode is named
            // "E1:Uthd". The name depends only on i, not on GroupName.
            string str = string.Format("E{0}", i + 1);
            // In ENERGY mode the list is fixed, and isIecMode and isIHF are ignored.
            if (CommonParams.IsENERGY)
            {
                // The ENERGY list has 14 items, taking FunIndex 0..13 when the list starts empty.
                // Uthd, Ithd, Usgk and Isgk start recorded.
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uthd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count,IsRecord=true });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ithd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsRecord = true });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Usgk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsRecord = true });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Isgk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsRecord = true });
                // Pk and Phik are flagged IsMultiple like Usgk and Isgk but do not start recorded.
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Pk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true});
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Phik", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true});
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Sfnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Qfnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PFfnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Phifnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                // Uisgk and Iisgk are the only items in this branch flagged IsInterHarmonic.
                // Neither starts recorded.
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uisgk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true});
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Iisgk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true});
                // IPWHC and IPOHC close the ENERGY list, at FunIndex 12 and 13 on an empty list.
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IPWHC", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IPOHC", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
            }
            else
            {
                // The IEC and non-IEC branches give the same item a different FunIndex. For
                // example, Ik is at index 4 in IEC mode but at 2 otherwise. Anything that stores
                // these indexes must use the same mode.
                if (isIecMode)
                {
                    // In IEC order each value is followed by its t3s form and then the two percent
                    // forms. On an empty list, Uk, Ut3sk, Uk% and Ut3sk% take FunIndex 0..3.
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ut3sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true });
                    // In each branch only the last percent item starts out recorded.
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ut3sk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true ,IsRecord=true});
                }
                else
                {
                    // Without IEC mode only Uk and Uk% are added, at FunIndex 0 and 1 on an empty
                    // list. Uk% starts recorded.
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true, IsRecord=true});
                }
                if (isIecMode)
                {
                    // Ik lands at FunIndex 4 here because four voltage items come before it, and
                    // It1.5sk% at 7 starts recorded.
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ik", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":It1.5sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ik%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":It1.5sk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true ,IsRecord=true});
                }
                else
                {
                    // Ik and Ik% take FunIndex 2 and 3 on an empty list, and Ik% starts recorded.
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ik", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ik%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true ,IsRecord=true});
                }
                // Pk is common to both modes. It is at FunIndex 8 with IEC mode and 4 without, on
                // an empty list.
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Pk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true});
                if (isIecMode)
                {
                    // Only IEC mode inserts Pt1.5sk, which moves Phik and every later item up by
                    // one more position.
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Pt1.5sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true });
                }
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Phik", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true});
                // The five fundamental items from Ufnd to Pfnd are common to both modes. Without
                // IEC mode they take FunIndex 6..10 on an empty list.
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ufnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ufnd%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsPercent = true});
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ifnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ifnd%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsPercent = true});
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Pfnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                if (isIecMode)
                {
                    // IEC mode adds the five time-aggregated fundamental items right after Pfnd.
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ufndt3s", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ufndt3s%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ifndt1.5s", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ifndt1.5s%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Pfndt1.5s", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                }
                // Sfnd, Qfnd, PFfnd and Phifnd are common to both modes. Without IEC mode they
                // take FunIndex 11..14.
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Sfnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Qfnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PFfnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Phifnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                if (isIecMode)
                {
                    // These 32 grouped, subgrouped and interharmonic items exist only in IEC mode.
                    // Each value is followed by its percent form, and all are flagged IsMultiple.
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ugk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ugk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ugt3sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ugt3sk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Usgk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Usgk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Usgt3sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Usgt3sk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Igk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Igk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Igt1.5sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Igt1.5sk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Isgk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Isgk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Isgt1.5sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Isgt1.5sk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsPercent = true });
                    // From here to the end of this block, items are also flagged IsInterHarmonic,
                    // and each value is again followed by its percent form.
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uigk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uigk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uigt3sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uigt3sk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Iigk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Iigk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Iigt1.5sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Iigt1.5sk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uisgk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uisgk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uisgt3sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uisgt3sk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Iisgk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Iisgk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, IsPercent = true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Iisgt1.5sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Iisgt1.5sk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, IsPercent = true });
                    // The 5 Hz interharmonic items exist only when both IEC mode and isIHF are on.
                    if (isIHF)
                    {
                        // Flagged both IsInterHarmonic and Is5Hz. With isIHF these add 8 items, so
                        // every later item's FunIndex rises by 8.
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ui_5Hz", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, Is5Hz = true});
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ui_5Hz%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, Is5Hz = true, IsPercent = true });
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uit3s_5Hz", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, Is5Hz = true});
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uit3s_5Hz%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, Is5Hz = true, IsPercent = true });
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ii_5Hz", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, Is5Hz = true});
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ii_5Hz%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, Is5Hz = true, IsPercent = true });
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Iit1.5s_5Hz", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, Is5Hz = true});
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Iit1.5s_5Hz%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsMultiple = true, IsInterHarmonic = true, Is5Hz = true, IsPercent = true });
                    }
                }
                // Uthd follows the common items. On an empty list its FunIndex is 15 without IEC
                // mode, 57 in IEC mode with isIHF off, and 65 with both on.
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uthd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                if (isIecMode)
                {
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uthdt3s", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                }
                // Without IEC mode Ithd is the last item, at FunIndex 16, so that list holds 17
                // items.
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ithd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                if (isIecMode)
                {
                    // Each t1.5s companion follows its base item directly, so Ithd and Ithdt1.5s
                    // are adjacent in IEC mode.
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ithdt1.5s", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                }
                // A second IEC block, so the THD group and subgroup items follow Ithdt1.5s. On an
                // empty list, IEC mode totals 75 items without isIHF and 91 with it.
                if (isIecMode)
                {
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uthdg", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uthdgt3s", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ithdg", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ithdgt1.5s", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uthds", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uthdst3s", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ithds", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ithdst1.5s", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    // IPWHC and IPOHC appear here only in IEC mode. The non-IEC, non-ENERGY list
                    // has neither.
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IPWHC", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IPWHCt1.5s", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IPWHCg", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IPWHCs", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count});
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IPOHC", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IPOHCt1.5s", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    // The high-frequency items likewise need both IEC mode and isIHF.
                    if (isIHF)
                    {
                        // These are flagged IsHFItem and IsPercent where applicable, but not
                        // IsMultiple, unlike the k-indexed harmonic items above.
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":UHFk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsHFItem = true});
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":UHFk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsHFItem = true, IsPercent = true });
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":UHFt3sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsHFItem = true});
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":UHFt3sk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsHFItem = true, IsPercent = true });
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IHFk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsHFItem = true});
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IHFk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsHFItem = true, IsPercent = true });
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IHFt1.5sk", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsHFItem = true});
                        this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IHFt1.5sk%", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count, IsHFItem = true, IsPercent = true });
                    }
                }
            }
        }

        /// <summary>
        /// Appends the Sigma-set items, named "Sigma&lt;letter&gt;:&lt;item&gt;", using the same
        /// FunIndex = position rule. The synIndex and isIecMode parameters are not read.
        /// </summary>
        public void InitSigmaGroup2(int i, WiringType wiring, int synIndex, bool isIecMode)
        {
            // For example, i = 1 gives "SigmaB". This uses the i argument rather than SigmaIndex,
            // so the two can differ.
            string str = string.Format("Sigma{0}", (char) (0x41 + i));
            // The seven fundamental items always come first and take FunIndex 0..6 on an empty
            // list, whatever the wiring.
            this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ufnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
            this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ifnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
            this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Pfnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
            this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Sfnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
            this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Qfnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
            this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PFfnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
            this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Phifnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
            // Three-phase wiring gets five phase-angle items and two-phase wiring gets three. Any
            // other wiring gets none, and the list ends after Phifnd.
            if ((wiring == WiringType.Wiring3P3W) || (wiring == WiringType.Wiring3P4W))
            {
                // Three-phase wiring adds these five angle items at FunIndex 7..11 on an empty
                // list.
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PhiU2-U1fnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PhiU3-U1fnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PhiI1-U1fnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PhiI2-I1fnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PhiI3-I1fnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
            }
            else if ((wiring == WiringType.Wiring2P2W) || (wiring == WiringType.Wiring2P3W))
            {
                // Two-phase wiring adds three items at FunIndex 7..9, without the U3 and I3
                // angles. That list ends with 10 items.
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PhiU2-U1fnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PhiI1-U1fnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PhiI2-I1fnd", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
            }
            // The sequence and unbalance items are added for three-phase wiring only.
            if ((wiring == WiringType.Wiring3P3W) || (wiring == WiringType.Wiring3P4W))
            {
                // On an empty list these eight take FunIndex 12..19, giving 20 three-phase items
                // before the SingleCycle block.
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ups", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uns", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uzs", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Uunb", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ips", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Ins", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Izs", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Iunb", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                // The full-cycle sequence items are added only when SingleCycle is on and the
                // wiring is three-phase. Among them only IQ_Pos_Full starts out recorded.
                if(CommonParams.SingleCycle)
                {
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":U_Pos_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":U_Neg_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":U_Zero_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IP_Pos_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IP_Neg_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IP_Zero_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    // FunIndex 26 on an empty list, counting the 20 earlier items and the six
                    // before it in this block. With SingleCycle on, the list totals 41 items.
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IQ_Pos_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count,IsRecord=true });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IQ_Neg_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":IQ_Zero_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":P_Pos_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":P_Neg_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":P_Zero_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Q_Pos_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Q_Neg_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":Q_Zero_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":S_Pos_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":S_Neg_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":S_Zero_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PF_Pos_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PF_Neg_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                    this.FunctionList.Add(new HarmonicFunctionDataModel(str + ":PF_Zero_Full", new RecordTagsChangedEventHandler(this.RecordTagsChanged)) { FunIndex = this.FunctionList.Count });
                }
            }
        }

        /// <summary>
        /// The standard INotifyPropertyChanged event. Every setting setter raises it after
        /// ConfigChangeEvent, so config handlers run before bindings refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public so that other code can raise a notice for any name. A null PropertyChanged means
        /// nothing is notified.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                // The sender is this model, so one handler attached to several groups can tell
                // them apart.
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
