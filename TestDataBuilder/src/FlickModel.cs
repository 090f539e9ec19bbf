using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TestDataBuilder
{
    /// <summary>波形类型：正弦波或方波</summary>
    public enum EnumPhaseType
    {
        正弦波,
        方波,
    }

    /// <summary>电压闪变考核项：DeltaU（8.8Hz正弦调制），Block4（调制频率表），Block5（每分钟变动次数 CPM 表）</summary>
    public enum BlockNum
    {
        DeltaU,
        Block4,
        Block5,
    }

    /// <summary>额定电压，数值即电压有效值（V）</summary>
    public enum VoltageMode
    {
        Vol120 = 120,
        Vol230 = 230,
    }

    /// <summary>额定频率，数值即频率（Hz）</summary>
    public enum FreqMode
    {
        Freq50 = 50,
        Freq60 = 60,
    }

    /// <summary>一个考核点：调制频率（Hz）与电压变动幅度（ΔV/V，%）</summary>
    public class FlickCheckModel
    {
        public double Freq { get; set; }
        public double FlickRate { get; set; }
        /// <summary>显示用文字</summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// 闪变考核数据：载波（VMode、FMode），调制方式（FluctType）与所选考核点（SelectedMode）。
    /// CreateCheckList 依考核项建立考核点清单。
    /// </summary>
    public class FlickModel : INotifyPropertyChanged
    {
        /// <summary>
        /// IEC 61000-4-15 的 Pinst = 1 考核点（230V/50Hz 灯模型）：正弦调制（Hz, ΔV/V %）。
        /// </summary>
        private static readonly double[,] SineTable =
        {
            { 0.5, 2.325 }, { 1.0, 1.397 }, { 1.5, 1.067 }, { 2.0, 0.879 }, { 2.5, 0.747 }, { 3.0, 0.645 },
            { 3.5, 0.564 }, { 4.0, 0.502 }, { 4.5, 0.452 }, { 5.0, 0.413 }, { 5.5, 0.381 }, { 6.0, 0.356 },
            { 6.5, 0.336 }, { 7.0, 0.319 }, { 7.5, 0.307 }, { 8.0, 0.297 }, { 8.8, 0.250 }, { 9.5, 0.290 },
            { 10.0, 0.300 },
        };

        /// <summary>
        /// IEC 61000-4-15 的 Pst = 1 矩形变动考核点（230V/50Hz）：每分钟变动次数（CPM）与 ΔV/V（%）；
        /// 一个周期含两次变动，调制频率为 CPM / 120。
        /// </summary>
        private static readonly double[,] CpmTable =
        {
            { 1, 2.715 }, { 2, 2.191 }, { 7, 1.450 }, { 39, 0.894 }, { 110, 0.722 }, { 1620, 0.407 },
        };

        public FlickModel()
        {
            Block = BlockNum.DeltaU;
            VMode = VoltageMode.Vol230;
            FMode = FreqMode.Freq50;
            FluctType = EnumPhaseType.正弦波;
            Sin88Hz = 0.5;
            // Building the list here means CheckList and SelectedMode are set after construction.
            CreateCheckList(FMode, VMode, FluctType, Block, Sin88Hz);
        }

        /// <summary>
        /// Only CheckList and SelectedMode raise PropertyChanged; changes to these properties are
        /// not announced.
        /// </summary>
        public BlockNum Block { get; set; }
        public VoltageMode VMode { get; set; }
        public FreqMode FMode { get; set; }
        /// <summary>调制波形</summary>
        public EnumPhaseType FluctType { get; set; }
        /// <summary>DeltaU 考核的 8.8Hz 正弦调制幅度（ΔV/V，%）</summary>
        public double Sin88Hz { get; set; }

        /// <summary>当前考核项的考核点</summary>
        public ObservableCollection<FlickCheckModel> CheckList { get; private set; }

        public FlickCheckModel SelectedMode
        {
            get { return selectedMode; }
            set
            {
                selectedMode = value;
                OnPropertyChanged("SelectedMode");
            }
        }

        private FlickCheckModel selectedMode;

        /// <summary>
        /// 依考核项建立考核点清单并选第一个：DeltaU 为 8.8Hz、幅度 sin88Hz；Block4 为正弦调制表
        /// （fluctType 为方波时同频率）；Block5 为 CPM 表。载波电压与频率不改变表值。
        /// </summary>
        public void CreateCheckList(FreqMode fMode, VoltageMode vMode, EnumPhaseType fluctType, BlockNum block, double sin88Hz)
        {
            var list = new ObservableCollection<FlickCheckModel>();
            if (block == BlockNum.DeltaU)
            {
                // sin88Hz is used as given, with no range check.
                list.Add(new FlickCheckModel { Freq = 8.8, FlickRate = sin88Hz, Name = "8.8Hz" });
            }
            else if (block == BlockNum.Block4)
            {
                for (int i = 0; i < SineTable.GetLength(0); i++)
                {
                    // The frequency text follows the current culture and drops a zero fraction:
                    // 1.0 gives "1Hz", and 0.5 gives "0.5Hz" or "0,5Hz".
                    list.Add(new FlickCheckModel { Freq = SineTable[i, 0], FlickRate = SineTable[i, 1], Name = SineTable[i, 0] + "Hz" });
                }
            }
            else
            {
                // Block5 and any other BlockNum value take this branch.
                for (int i = 0; i < CpmTable.GetLength(0); i++)
                {
                    // There are two changes per period, so 110 CPM gives 110/120 ≈ 0.917 Hz and
                    // 1620 CPM gives 13.5 Hz.
                    list.Add(new FlickCheckModel { Freq = CpmTable[i, 0] / 120.0, FlickRate = CpmTable[i, 1], Name = CpmTable[i, 0] + "CPM" });
                }
            }
            // A new collection replaces the old one, so views bound to CheckList need the notice
            // that follows.
            CheckList = list;
            OnPropertyChanged("CheckList");
            // Every branch adds at least one point, so list[0] always exists.
            SelectedMode = list[0];
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
