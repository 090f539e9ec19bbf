/*
 * Builds and holds process-wide option lists of value/label pairs for range, bandwidth, current
 * connection type and resistance selectors. It also offers label helpers, most of which forward to
 * CommonFunc. Init must run before any list property is read; it calls InitCmbboxSourse, which
 * fills the connection-type and resistance lists first, then every range list, then the bandwidth
 * lists. Each builder assigns a new ObservableCollection to a static property. Keys come either
 * from RangeType or BWidth enum casts or from plain integers, and labels come either from the
 * Extract helpers or from literal strings. All lists are static and shared by every caller, and
 * their public setters let other code replace them.
 */
using System;
using System.Text;
using MelviRix.Osci;
using System.Collections.ObjectModel;

namespace MelviRix.Power.Base
{
    /// <summary>
    /// There is no static constructor, so every list property stays null until Init has been called
    /// once.
    /// </summary>
    public static class ElementStaticListsManager
    {
        /// <summary>
        /// Voltage range choices keyed by the RangeType integer, built by InitUrange720268: auto
        /// followed by thirteen ranges up to RT_2000000V.
        /// </summary>
        public static ObservableCollection<StringValuePair> URangeList_720268 { get; set; }
        /// <summary>
        /// Built by InitIrange720268 with the same kind of keys, but it stops at RT_200000V, so it
        /// has three fewer entries than the voltage list above.
        /// </summary>
        public static ObservableCollection<StringValuePair> IRangeList_720268 { get; set; }

        /// <summary>
        /// Built by InitUrange720254; unlike the 720268 list it starts at RT_100V and ends at
        /// RT_500000V.
        /// </summary>
        public static ObservableCollection<StringValuePair> URangeList_720254 { get; set; }
        /// <summary>
        /// Built by InitIrange720254 with the same keys as the voltage list above except
        /// RT_500000V.
        /// </summary>
        public static ObservableCollection<StringValuePair> IRangeList_720254 { get; set; }

        /// <summary>
        /// Built by InitUrange701250 and InitIrange701250, which use the same keys item for item
        /// and differ only in the label helper used.
        /// </summary>
        public static ObservableCollection<StringValuePair> URangeList_701250 { get; set; }
        public static ObservableCollection<StringValuePair> IRangeList_701250 { get; set; }
        /// <summary>
        /// Filled by InitUrange760901 with RangeType keys but literal labels, so label changes in
        /// CommonFunc do not reach these entries.
        /// </summary>
        public static ObservableCollection<StringValuePair> URangeList_WT { get; set; }
        /// <summary>
        /// Keyed by plain integers rather than RangeType casts, with 0 for the auto entry, so
        /// consumers must compare against these raw numbers.
        /// </summary>
        public static ObservableCollection<StringValuePair> IRangeList_Ext { get; set; }
        /// <summary>
        /// Each of these current lists starts with a 0-keyed auto entry, followed by integer keys
        /// in ascending order that follow the milliamp figure in the label.
        /// </summary>
        public static ObservableCollection<StringValuePair> IRangeList_760901 { get; set; }
        public static ObservableCollection<StringValuePair> IRangeList_760902 { get; set; }
        public static ObservableCollection<StringValuePair> IRangeList_760903_1 { get; set; }
        public static ObservableCollection<StringValuePair> IRangeList_760903_1_5 { get; set; }
        public static ObservableCollection<StringValuePair> IRangeList_760903_5 { get; set; }
        public static ObservableCollection<StringValuePair> IRangeList_760903_10 { get; set; }

        /// <summary>
        /// Every bandwidth list starts with FULL and then runs from the highest bandwidth down to
        /// the lowest, keyed by the BWidth integer.
        /// </summary>
        public static ObservableCollection<StringValuePair> BWidth_DL { get; set; }
        public static ObservableCollection<StringValuePair> BWidth_701250 { get; set; }
        public static ObservableCollection<StringValuePair> BWidth_WT { get; set; }
        //ResistanceViewItems
        public static ObservableCollection<StringValuePair> ResistanceViewItems { get; set; }
		//IConTypeViewItems_1,IConTypeViewItems_2
        public static ObservableCollection<StringValuePair> IConTypeViewItems_1 { get; set; }
        /// <summary>
        /// Both connection-type lists hold two entries and share the Probe entry; the first list
        /// pairs it with Direct and the second with Sensor.
        /// </summary>
        public static ObservableCollection<StringValuePair> IConTypeViewItems_2 { get; set; }

        /// <summary>
        /// Each call assigns new collection instances to every property. A control or variable
        /// still holding a previous instance keeps the old collection and does not see the rebuilt
        /// one.
        /// </summary>
        public static void Init()
        {
            InitCmbboxSourse();
        }

        /// <summary>
        /// Forwards to CommonFunc.ExtractDLURangeTypeString. It supplies every label in the 720268,
        /// 720254 and 701250 voltage lists, including their auto entries.
        /// </summary>
        public static string ExtractURangeTypeString(RangeType type)
        {
            return CommonFunc.ExtractDLURangeTypeString(type);
        }

        /// <summary>
        /// Supplies every label in the RangeType-keyed current lists. It also supplies the auto
        /// label of URangeList_WT and of each integer-keyed current list.
        /// </summary>
        public static string ExtractIRangeTypeString(RangeType type)
        {
            return CommonFunc.ExtractIRangeTypeString(type);
        }

        /// <summary>
        /// This wrapper, like the two that follow, adds nothing to the CommonFunc method of the
        /// same name, so changes to its text belong in CommonFunc.
        /// </summary>
        public static string ExtractWTURangeTypeString(RangeType type)
        {
            return CommonFunc.ExtractWTURangeTypeString(type);
        }

        public static string ExtractWTIRangeTypeString(int type,int range)
        {
            return CommonFunc.ExtractWTIRangeTypeString(type,range);
        }

        public static string ExtractSynchronization(int i)
        {
            return CommonFunc.ExtractSynchronization(i);
        }

        /// <summary>
        /// This overload forwards to CommonFunc, while the index overload below builds its text
        /// locally and ignores CommonFunc.
        /// </summary>
        public static string ExtractWiringTypeString(WiringType type, bool padright)
        {
            return CommonFunc.ExtractWiringTypeString(type, padright);
        }
        /// <summary>
        /// Keeps the text after the first underscore of the enum name and, for any wiring other
        /// than WRT_1, appends a Sigma suffix. The suffix letter is 'A' shifted by index minus 1.
        /// For example, WRT_3P4W with index 2 gives 65+1=66, which is 'B', and returns
        /// "3P4W(SigmaB)"; WRT_1 returns "1" whatever the index. A name with no underscore makes
        /// the [1] lookup throw IndexOutOfRangeException, and a name with two underscores keeps
        /// only its middle segment.
        /// </summary>
        public static string ExtractWiringTypeString(WiringType type, int index)
        {
            var temp =  type.ToString().Split('_')[1];
            var str = "";

            if (type!= WiringType.WRT_1) {
                
				// The letter is decoded from a one-byte ASCII buffer. Index 1 maps to 'A' and
				// index 0 gives '@'. The (byte) cast wraps values outside 0–255, and ASCIIEncoding
				// turns bytes above 127 into '?'.
				var bytes = new byte[1];
				
                var encoding = new ASCIIEncoding();
				bytes[0] = (byte)((int)('A') + (index - 1));
                str = "(Sigma" + encoding.GetString(bytes) + ")"; 
            }
            return temp + str;
        }

        /// <summary>
        /// RT_AUTO skips the division and returns 100. Any other range returns its underlying
        /// integer divided by 1000; an underlying value of 200000 would give 200.0, and 1500 would
        /// give 1.5.
        /// </summary>
        public static double ExtractRangeTypeDouble(RangeType type)
        {
            double temp = 100;

            if (type != RangeType.RT_AUTO)
            {
                // Dividing by 1000.0 keeps the fraction; integer division would turn 1500 into 1.
                temp = (int)type/1000.0;
            }
            return temp;
        }

        /// <summary>
        /// Forwards to CommonFunc; the lists in this class do not use it.
        /// </summary>
        public static string ExtractSFunctionTypeString(SFunctionType type)
        {
            return CommonFunc.ExtractSFunctionTypeString(type);
        }

        #region 私有静态方法
        /// <summary>
        /// Connection types and resistance come first, then range lists, then bandwidth lists. No
        /// builder reads another's list, so the order only decides which properties are already set
        /// if a CommonFunc call throws partway through.
        /// </summary>
        private static void InitCmbboxSourse()
        {
            InitConTypeList();

            InitRangeLists();

            InitBWidthList();
        }

        /// <summary>
        /// Each call assigns its own properties. InitUrange760901 fills URangeList_WT, and
        /// InitIrange760903 fills all four 760903 lists in one pass.
        /// </summary>
        private static void InitRangeLists()
        {
            InitUrange720268();

            InitIrange720268();

            InitUrange720254();

            InitIrange720254();

            InitUrange701250();

            InitIrange701250();

            InitUrange760901();

            InitIrangeExt();

            InitIrange760901();

            InitIrange760902();

            InitIrange760903();
        }

        /// <summary>
        /// Fourteen entries: auto, then RT_200V through RT_2000000V in ascending order. All labels
        /// come from ExtractURangeTypeString, so the text shown depends entirely on CommonFunc.
        /// </summary>
        private static void InitUrange720268()
        {
            URangeList_720268 = new ObservableCollection<StringValuePair>();
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_AUTO, ExtractURangeTypeString(RangeType.RT_AUTO)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_200V, ExtractURangeTypeString(RangeType.RT_200V)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_500V, ExtractURangeTypeString(RangeType.RT_500V)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_1000V, ExtractURangeTypeString(RangeType.RT_1000V)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_2000V, ExtractURangeTypeString(RangeType.RT_2000V)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_5000V, ExtractURangeTypeString(RangeType.RT_5000V)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_10000V, ExtractURangeTypeString(RangeType.RT_10000V)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_20000V, ExtractURangeTypeString(RangeType.RT_20000V)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_50000V, ExtractURangeTypeString(RangeType.RT_50000V)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_100000V, ExtractURangeTypeString(RangeType.RT_100000V)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_200000V, ExtractURangeTypeString(RangeType.RT_200000V)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_500000V, ExtractURangeTypeString(RangeType.RT_500000V)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_1000000V, ExtractURangeTypeString(RangeType.RT_1000000V)));
            URangeList_720268.Add(new StringValuePair((int)RangeType.RT_2000000V, ExtractURangeTypeString(RangeType.RT_2000000V)));
        }
        
        /// <summary>
        /// Eleven entries: auto, then RT_200V through RT_200000V, with labels from
        /// ExtractIRangeTypeString.
        /// </summary>
        private static void InitIrange720268()
        {
            IRangeList_720268 = new ObservableCollection<StringValuePair>();
            IRangeList_720268.Add(new StringValuePair((int)RangeType.RT_AUTO, ExtractIRangeTypeString(RangeType.RT_AUTO)));
            IRangeList_720268.Add(new StringValuePair((int)RangeType.RT_200V, ExtractIRangeTypeString(RangeType.RT_200V)));
            IRangeList_720268.Add(new StringValuePair((int)RangeType.RT_500V, ExtractIRangeTypeString(RangeType.RT_500V)));
            IRangeList_720268.Add(new StringValuePair((int)RangeType.RT_1000V, ExtractIRangeTypeString(RangeType.RT_1000V)));
            IRangeList_720268.Add(new StringValuePair((int)RangeType.RT_2000V, ExtractIRangeTypeString(RangeType.RT_2000V)));
            IRangeList_720268.Add(new StringValuePair((int)RangeType.RT_5000V, ExtractIRangeTypeString(RangeType.RT_5000V)));
            IRangeList_720268.Add(new StringValuePair((int)RangeType.RT_10000V, ExtractIRangeTypeString(RangeType.RT_10000V)));
            IRangeList_720268.Add(new StringValuePair((int)RangeType.RT_20000V, ExtractIRangeTypeString(RangeType.RT_20000V)));
            IRangeList_720268.Add(new StringValuePair((int)RangeType.RT_50000V, ExtractIRangeTypeString(RangeType.RT_50000V)));
            IRangeList_720268.Add(new StringValuePair((int)RangeType.RT_100000V, ExtractIRangeTypeString(RangeType.RT_100000V)));
            IRangeList_720268.Add(new StringValuePair((int)RangeType.RT_200000V, ExtractIRangeTypeString(RangeType.RT_200000V)));
        }
        
        /// <summary>
        /// Thirteen entries: auto, then RT_100V through RT_500000V.
        /// </summary>
        private static void InitUrange720254()
        { 
            URangeList_720254 = new ObservableCollection<StringValuePair>();
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_AUTO, ExtractURangeTypeString(RangeType.RT_AUTO)));
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_100V, ExtractURangeTypeString(RangeType.RT_100V)));
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_200V, ExtractURangeTypeString(RangeType.RT_200V)));
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_500V, ExtractURangeTypeString(RangeType.RT_500V)));
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_1000V, ExtractURangeTypeString(RangeType.RT_1000V)));
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_2000V, ExtractURangeTypeString(RangeType.RT_2000V)));
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_5000V, ExtractURangeTypeString(RangeType.RT_5000V)));
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_10000V, ExtractURangeTypeString(RangeType.RT_10000V)));
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_20000V, ExtractURangeTypeString(RangeType.RT_20000V)));
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_50000V, ExtractURangeTypeString(RangeType.RT_50000V)));
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_100000V, ExtractURangeTypeString(RangeType.RT_100000V)));
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_200000V, ExtractURangeTypeString(RangeType.RT_200000V)));
            URangeList_720254.Add(new StringValuePair((int)RangeType.RT_500000V, ExtractURangeTypeString(RangeType.RT_500000V)));
        }
        
        /// <summary>
        /// Twelve entries: auto, then RT_100V through RT_200000V; this is one range short of the
        /// 720254 voltage list.
        /// </summary>
        private static void InitIrange720254()
        {
            IRangeList_720254 = new ObservableCollection<StringValuePair>();
            IRangeList_720254.Add(new StringValuePair((int)RangeType.RT_AUTO, ExtractIRangeTypeString(RangeType.RT_AUTO)));
            IRangeList_720254.Add(new StringValuePair((int)RangeType.RT_100V, ExtractIRangeTypeString(RangeType.RT_100V)));
            IRangeList_720254.Add(new StringValuePair((int)RangeType.RT_200V, ExtractIRangeTypeString(RangeType.RT_200V)));
            IRangeList_720254.Add(new StringValuePair((int)RangeType.RT_500V, ExtractIRangeTypeString(RangeType.RT_500V)));
            IRangeList_720254.Add(new StringValuePair((int)RangeType.RT_1000V, ExtractIRangeTypeString(RangeType.RT_1000V)));
            IRangeList_720254.Add(new StringValuePair((int)RangeType.RT_2000V, ExtractIRangeTypeString(RangeType.RT_2000V)));
            IRangeList_720254.Add(new StringValuePair((int)RangeType.RT_5000V, ExtractIRangeTypeString(RangeType.RT_5000V)));
            IRangeList_720254.Add(new StringValuePair((int)RangeType.RT_10000V, ExtractIRangeTypeString(RangeType.RT_10000V)));
            IRangeList_720254.Add(new StringValuePair((int)RangeType.RT_20000V, ExtractIRangeTypeString(RangeType.RT_20000V)));
            IRangeList_720254.Add(new StringValuePair((int)RangeType.RT_50000V, ExtractIRangeTypeString(RangeType.RT_50000V)));
            IRangeList_720254.Add(new StringValuePair((int)RangeType.RT_100000V, ExtractIRangeTypeString(RangeType.RT_100000V)));
            IRangeList_720254.Add(new StringValuePair((int)RangeType.RT_200000V, ExtractIRangeTypeString(RangeType.RT_200000V)));
        }
        
        /// <summary>
        /// Twelve entries: auto, then RT_100V through RT_200000V, the same keys as
        /// InitIrange701250.
        /// </summary>
        private static void InitUrange701250()
        {
            URangeList_701250 = new ObservableCollection<StringValuePair>();
            URangeList_701250.Add(new StringValuePair((int)RangeType.RT_AUTO, ExtractURangeTypeString(RangeType.RT_AUTO)));
            URangeList_701250.Add(new StringValuePair((int)RangeType.RT_100V, ExtractURangeTypeString(RangeType.RT_100V)));
            URangeList_701250.Add(new StringValuePair((int)RangeType.RT_200V, ExtractURangeTypeString(RangeType.RT_200V)));
            URangeList_701250.Add(new StringValuePair((int)RangeType.RT_500V, ExtractURangeTypeString(RangeType.RT_500V)));
            URangeList_701250.Add(new StringValuePair((int)RangeType.RT_1000V, ExtractURangeTypeString(RangeType.RT_1000V)));
            URangeList_701250.Add(new StringValuePair((int)RangeType.RT_2000V, ExtractURangeTypeString(RangeType.RT_2000V)));
            URangeList_701250.Add(new StringValuePair((int)RangeType.RT_5000V, ExtractURangeTypeString(RangeType.RT_5000V)));
            URangeList_701250.Add(new StringValuePair((int)RangeType.RT_10000V, ExtractURangeTypeString(RangeType.RT_10000V)));
            URangeList_701250.Add(new StringValuePair((int)RangeType.RT_20000V, ExtractURangeTypeString(RangeType.RT_20000V)));
            URangeList_701250.Add(new StringValuePair((int)RangeType.RT_50000V, ExtractURangeTypeString(RangeType.RT_50000V)));
            URangeList_701250.Add(new StringValuePair((int)RangeType.RT_100000V, ExtractURangeTypeString(RangeType.RT_100000V)));
            URangeList_701250.Add(new StringValuePair((int)RangeType.RT_200000V, ExtractURangeTypeString(RangeType.RT_200000V)));
        }
        
        /// <summary>
        /// This list is kept key-for-key in step with URangeList_701250, so an index chosen in one
        /// points to the same range in the other.
        /// </summary>
        private static void InitIrange701250()
        {
            IRangeList_701250 = new ObservableCollection<StringValuePair>();
            
            IRangeList_701250.Add(new StringValuePair((int)RangeType.RT_AUTO, ExtractIRangeTypeString(RangeType.RT_AUTO)));
            IRangeList_701250.Add(new StringValuePair((int)RangeType.RT_100V, ExtractIRangeTypeString(RangeType.RT_100V)));
            IRangeList_701250.Add(new StringValuePair((int)RangeType.RT_200V, ExtractIRangeTypeString(RangeType.RT_200V)));
            IRangeList_701250.Add(new StringValuePair((int)RangeType.RT_500V, ExtractIRangeTypeString(RangeType.RT_500V)));
            IRangeList_701250.Add(new StringValuePair((int)RangeType.RT_1000V, ExtractIRangeTypeString(RangeType.RT_1000V)));
            IRangeList_701250.Add(new StringValuePair((int)RangeType.RT_2000V, ExtractIRangeTypeString(RangeType.RT_2000V)));
            IRangeList_701250.Add(new StringValuePair((int)RangeType.RT_5000V, ExtractIRangeTypeString(RangeType.RT_5000V)));
            IRangeList_701250.Add(new StringValuePair((int)RangeType.RT_10000V, ExtractIRangeTypeString(RangeType.RT_10000V)));
            IRangeList_701250.Add(new StringValuePair((int)RangeType.RT_20000V, ExtractIRangeTypeString(RangeType.RT_20000V)));
            IRangeList_701250.Add(new StringValuePair((int)RangeType.RT_50000V, ExtractIRangeTypeString(RangeType.RT_50000V)));
            IRangeList_701250.Add(new StringValuePair((int)RangeType.RT_100000V, ExtractIRangeTypeString(RangeType.RT_100000V)));
            IRangeList_701250.Add(new StringValuePair((int)RangeType.RT_200000V, ExtractIRangeTypeString(RangeType.RT_200000V)));
        }

        /// <summary>
        /// Only the auto label comes from a helper; every other label is a literal. The RT_1000000V
        /// entry is labelled "1000V(1500VDC)" instead of following the plain pattern of the other
        /// entries.
        /// </summary>
        private static void InitUrange760901()
        {
            URangeList_WT = new ObservableCollection<StringValuePair>();

            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_AUTO, ExtractIRangeTypeString(RangeType.RT_AUTO)));
            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_1500V, "1.5V"));
            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_3000V, "3V"));
            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_6000V, "6V"));
            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_10000V, "10V"));
            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_15000V, "15V"));
            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_30000V, "30V"));
            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_60000V, "60V"));
            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_100000V, "100V"));
            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_150000V, "150V"));
            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_300000V, "300V"));
            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_600000V, "600V"));
            URangeList_WT.Add(new StringValuePair((int)RangeType.RT_1000000V, "1000V(1500VDC)"));
        }

        /// <summary>
        /// Each key equals the millivolt figure of its label, for example 50 for "S50mV" and 1000
        /// for "S1V"; 0 is the auto entry.
        /// </summary>
        private static void InitIrangeExt()
        {
            IRangeList_Ext = new ObservableCollection<StringValuePair>();

            IRangeList_Ext.Add(new StringValuePair(0,ExtractIRangeTypeString(RangeType.RT_AUTO)));
            IRangeList_Ext.Add(new StringValuePair(50,"S50mV"));
            IRangeList_Ext.Add(new StringValuePair(100,"S100mV"));
            IRangeList_Ext.Add(new StringValuePair(200,"S200mV"));
            IRangeList_Ext.Add(new StringValuePair(500,"S500mV"));
            IRangeList_Ext.Add(new StringValuePair(1000,"S1V"));
            IRangeList_Ext.Add(new StringValuePair(2000,"S2V"));
            IRangeList_Ext.Add(new StringValuePair(5000,"S5V"));
            IRangeList_Ext.Add(new StringValuePair(10000, "S10V"));
        }

        /// <summary>
        /// Each key equals the label in milliamps, for example 500 for "500mA" and 30000 for "30A".
        /// </summary>
        private static void InitIrange760901()
        {
            IRangeList_760901 = new ObservableCollection<StringValuePair>();

            IRangeList_760901.Add(new StringValuePair(0,ExtractIRangeTypeString(RangeType.RT_AUTO)));
            IRangeList_760901.Add(new StringValuePair(500,"500mA"));
            IRangeList_760901.Add(new StringValuePair(1000, "1A"));
            IRangeList_760901.Add(new StringValuePair(2000, "2A"));
            IRangeList_760901.Add(new StringValuePair(5000, "5A"));
            IRangeList_760901.Add(new StringValuePair(10000, "10A"));
            IRangeList_760901.Add(new StringValuePair(20000, "20A"));
            IRangeList_760901.Add(new StringValuePair(30000, "30A"));
        }

        /// <summary>
        /// Uses the same milliamp keying, running from 5 ("5mA") up to 5000 ("5A"), ten steps after
        /// auto.
        /// </summary>
        private static void InitIrange760902()
        {
            IRangeList_760902 = new ObservableCollection<StringValuePair>();
            
            IRangeList_760902.Add(new StringValuePair(0, ExtractIRangeTypeString(RangeType.RT_AUTO)));
            IRangeList_760902.Add(new StringValuePair(5, "5mA"));
            IRangeList_760902.Add(new StringValuePair(10, "10mA"));
            IRangeList_760902.Add(new StringValuePair(20, "20mA"));
            IRangeList_760902.Add(new StringValuePair(50, "50mA"));
            IRangeList_760902.Add(new StringValuePair(100, "100mA"));
            IRangeList_760902.Add(new StringValuePair(200, "200mA"));
            IRangeList_760902.Add(new StringValuePair(500, "500mA"));
            IRangeList_760902.Add(new StringValuePair(1000, "1A"));
            IRangeList_760902.Add(new StringValuePair(2000, "2A"));
            IRangeList_760902.Add(new StringValuePair(5000, "5A"));
        }

        /// <summary>
        /// Builds all four 760903 lists in one pass. Each has its own set of steps after the 0 auto
        /// entry, so a key valid in one list need not exist in another.
        /// </summary>
        private static void InitIrange760903()
        {
            IRangeList_760903_1 = new ObservableCollection<StringValuePair>();
            IRangeList_760903_1.Add(new StringValuePair(0, ExtractIRangeTypeString(RangeType.RT_AUTO)));
            IRangeList_760903_1.Add(new StringValuePair(10, "10mA"));
            IRangeList_760903_1.Add(new StringValuePair(25, "25mA"));
            IRangeList_760903_1.Add(new StringValuePair(50, "50mA"));
            IRangeList_760903_1.Add(new StringValuePair(100, "100mA"));
            IRangeList_760903_1.Add(new StringValuePair(250, "250mA"));
            IRangeList_760903_1.Add(new StringValuePair(500, "500mA"));
            IRangeList_760903_1.Add(new StringValuePair(1000, "1A"));

            // These keys drop the fraction of the labelled value: 6 for "6.67mA", 16 for "16.7mA",
            // 33 for "33.3mA" and 66 for "66.7mA", while 167, 333 and 667 match their labels.
            // Lookups must use these exact integers.
            IRangeList_760903_1_5 = new ObservableCollection<StringValuePair>();
            IRangeList_760903_1_5.Add(new StringValuePair(0, ExtractIRangeTypeString(RangeType.RT_AUTO)));
            IRangeList_760903_1_5.Add(new StringValuePair(6, "6.67mA"));
            IRangeList_760903_1_5.Add(new StringValuePair(16, "16.7mA"));
            IRangeList_760903_1_5.Add(new StringValuePair(33, "33.3mA"));
            IRangeList_760903_1_5.Add(new StringValuePair(66, "66.7mA"));
            IRangeList_760903_1_5.Add(new StringValuePair(167, "167mA"));
            IRangeList_760903_1_5.Add(new StringValuePair(333, "333mA"));
            IRangeList_760903_1_5.Add(new StringValuePair(667, "667mA"));

            // Ends at 200mA and has no 25mA step.
            IRangeList_760903_5 = new ObservableCollection<StringValuePair>();
            IRangeList_760903_5.Add(new StringValuePair(0, ExtractIRangeTypeString(RangeType.RT_AUTO)));
            IRangeList_760903_5.Add(new StringValuePair(5, "5mA"));
            IRangeList_760903_5.Add(new StringValuePair(10, "10mA"));
            IRangeList_760903_5.Add(new StringValuePair(20, "20mA"));
            IRangeList_760903_5.Add(new StringValuePair(50, "50mA"));
            IRangeList_760903_5.Add(new StringValuePair(100, "100mA"));
            IRangeList_760903_5.Add(new StringValuePair(200, "200mA"));
            

            // Ends at 100mA and adds a 25mA step that the _5 list lacks.
            IRangeList_760903_10 = new ObservableCollection<StringValuePair>();
            IRangeList_760903_10.Add(new StringValuePair(0, ExtractIRangeTypeString(RangeType.RT_AUTO)));
            IRangeList_760903_10.Add(new StringValuePair(5, "5mA"));
            IRangeList_760903_10.Add(new StringValuePair(10, "10mA"));
            IRangeList_760903_10.Add(new StringValuePair(25, "25mA"));
            IRangeList_760903_10.Add(new StringValuePair(50, "50mA"));
            IRangeList_760903_10.Add(new StringValuePair(100, "100mA"));
            
            
        }

        /// <summary>
        /// BWidth_DL and BWidth_701250 share every key from 12.8kHz down to 50Hz, and only
        /// BWidth_DL has 40kHz. BWidth_WT uses a separate set from 1MHz down to 100Hz and shares
        /// only FULL, 200Hz and 100Hz with the other two. All labels are literals.
        /// </summary>
        private static void InitBWidthList()
        {
            BWidth_DL = new ObservableCollection<StringValuePair>
                                        {
                                            new StringValuePair((int)BWidth.FULL,"FULL"),
                                            new StringValuePair((int)BWidth.BW_40kHz,"40kHz"),
                                            new StringValuePair((int)BWidth.BW_12_8kHz,"12.8kHz"),
                                            new StringValuePair((int)BWidth.BW_6_4kHz,"6.4kHz"),
                                            new StringValuePair((int)BWidth.BW_3_2kHz,"3.2kHz"),
                                            new StringValuePair((int)BWidth.BW_1_6kHz,"1.6kHz"),
                                            new StringValuePair((int)BWidth.BW_800Hz,"800Hz"),
                                            new StringValuePair((int)BWidth.BW_400Hz,"400Hz"),
                                            new StringValuePair((int)BWidth.BW_200Hz,"200Hz"),
                                            new StringValuePair((int)BWidth.BW_100Hz,"100Hz"),
                                            new StringValuePair((int)BWidth.BW_50Hz,"50Hz"),

                                        };

            BWidth_701250 = new ObservableCollection<StringValuePair>
                                        {
                                            new StringValuePair((int)BWidth.FULL,"FULL"),
                                            new StringValuePair((int)BWidth.BW_12_8kHz,"12.8kHz"),
                                            new StringValuePair((int)BWidth.BW_6_4kHz,"6.4kHz"),
                                            new StringValuePair((int)BWidth.BW_3_2kHz,"3.2kHz"),
                                            new StringValuePair((int)BWidth.BW_1_6kHz,"1.6kHz"),
                                            new StringValuePair((int)BWidth.BW_800Hz,"800Hz"),
                                            new StringValuePair((int)BWidth.BW_400Hz,"400Hz"),
                                            new StringValuePair((int)BWidth.BW_200Hz,"200Hz"),
                                            new StringValuePair((int)BWidth.BW_100Hz,"100Hz"),
                                            new StringValuePair((int)BWidth.BW_50Hz,"50Hz"),

                                        };
            BWidth_WT = new ObservableCollection<StringValuePair>
                                        {
                                            new StringValuePair((int)BWidth.FULL,"FULL"),
                                            new StringValuePair((int)BWidth.BW_1MHz,"1MHz"),
                                            new StringValuePair((int)BWidth.BW_100kHz,"100kHz"),
                                            new StringValuePair((int)BWidth.BW_50kHz,"50kHz"),
                                            new StringValuePair((int)BWidth.BW_20kHz,"20kHz"),
                                            new StringValuePair((int)BWidth.BW_10kHz,"10kHz"),
                                            new StringValuePair((int)BWidth.BW_5kHz,"5kHz"),
                                            new StringValuePair((int)BWidth.BW_2kHz,"2kHz"),
                                            new StringValuePair((int)BWidth.BW_1kHz,"1kHz"),
                                            new StringValuePair((int)BWidth.BW_500Hz,"500Hz"),
                                            new StringValuePair((int)BWidth.BW_200Hz,"200Hz"),
                                            new StringValuePair((int)BWidth.BW_100Hz,"100Hz"),

                                        };
        }

        /// <summary>
        /// Besides the two connection-type lists, this method also fills ResistanceViewItems, whose
        /// four labels come from CommonFunc.ExtractIResistanceString. The connection-type labels
        /// are literals.
        /// </summary>
        private static void InitConTypeList()
        {
            //IConTypeViewItems_1,IConTypeViewItems_2
            IConTypeViewItems_1 = new ObservableCollection<StringValuePair>
                                        {
                                            new StringValuePair((int)IConType.Direct,"Direct"),
                                            new StringValuePair((int)IConType.Probe,"Probe")
                                        };
            // This list offers Sensor in place of Direct, so a stored Probe value stays valid
            // whichever of the two lists a selector is bound to.
            IConTypeViewItems_2 = new ObservableCollection<StringValuePair>
                                        {
                                            new StringValuePair((int)IConType.Sensor,"Sensor"),
                                            new StringValuePair((int)IConType.Probe,"Probe")
                                        };
            //ResistanceViewItems
            ResistanceViewItems = new ObservableCollection<StringValuePair>
                                        {
                                            new StringValuePair((int)IResistance.R10,CommonFunc.ExtractIResistanceString(IResistance.R10)),
                                            new StringValuePair((int)IResistance.R15,CommonFunc.ExtractIResistanceString(IResistance.R15)),
                                            new StringValuePair((int)IResistance.R50,CommonFunc.ExtractIResistanceString(IResistance.R50)),
                                            new StringValuePair((int)IResistance.R100,CommonFunc.ExtractIResistanceString(IResistance.R100))
                                        };
        }
        #endregion
    }

}
