/*
 * Holds one set of system impedance test values (the angle psi, the reactance xfic, the resistance
 * rfic and the ratio rate) and keeps them consistent while a user edits them as text. Each str*
 * setter parses its text, applies rules for 0° and 90° angles and zero components, stores the
 * value, then calls the matching Edit* method. The BaseParam mode picks which quantity is held
 * fixed. Edit* derives the other values from that quantity plus whichever other value is valid,
 * through Calc* helpers built on Z = √(R²+X²), tan psi = X/R and rate = U²/Z/RatedP. Each Edit*
 * ends by raising PropertyChanged for all five display strings, and RatedChanged reruns the
 * calculation after the rated values change.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace MelviRix.Power.Base
{
    /// <summary>
    /// 时间序列试验数据 <para/>
    /// 试验数据及详细说明请参考：系统模型\模型补充文档.docx
    /// </summary>
    [DataContract]
    public class VirtualFlickTestDataModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Mode that decides which of the four quantities the Edit* and Calc* methods hold fixed;
        /// it is exposed and serialized as an int through BaseParam.
        /// </summary>
        private VirtualFlickBaseParams baseparam;
        /// <summary>
        /// Angle in degrees, since every use converts it with π/180. Null and NaN both count as
        /// "not entered" through IsValid: Clear writes NaN, while the Calc* helpers write null when
        /// their inputs are missing.
        /// </summary>
        private double? psi;
        private double? xfic;
        private double? rfic;
        private double? rate;

        /// <summary>
        /// A psi passed in is stored directly, without the cross-checks the strPsi setter applies.
        /// </summary>
        public VirtualFlickTestDataModel(double? psi = null)
        {
            if (psi != null)
                this.psi = psi;
            // These defaults feed every Calc* formula; with U = 400 and P = 100000, an impedance
            // of 0.5 gives a rate of 160000 / 0.5 / 100000 = 3.2.
            RatedP = 100000;
            RatedU = 400;
            InitBaseParamList();
        }

        /// <summary>
        /// 注入容量（kVA）
        /// </summary>
        [DataMember]
        public double RatedP { get; set; }

        /// <summary>
        /// 注入容量（MVA）
        /// </summary>
        public double RatedPk
        {
            get
            {
                // For example, 100000 gives 100.
                return RatedP / 1000;
            }
        }

        /// <summary>
        /// 额定侧电压（电网侧）
        /// </summary>
        [DataMember]
        public double RatedU { get; set; }

        /// <summary>
        /// 电抗线值换算
        /// </summary>
        public string strLfic
        {
            get
            {
                if (!this.Xfic.HasValue)
                {
                    return "";
                }
                else
                {
                    // Dividing by 100π (ω at 50 Hz) turns reactance into inductance, and 1e6
                    // scales it for display: xfic = 0.01 gives 0.01 / 314.159 × 1e6 = "31.831".
                    double xll = Xfic.Value / (100 * Math.PI);
                    return (1e6 * xll).ToString("F3");
                }
            }
        }

        /// <summary>
        /// 基础参数
        /// </summary>
        [DataMember]
        public int BaseParam
        {
            get
            {
               // Plain cast of the enum, so the serialized value is the enum's underlying number.
               return (int)baseparam;
            }
            set
            {
                // Changing the mode recomputes nothing; it only changes the rules that later edits
                // follow.
                baseparam = (VirtualFlickBaseParams)value;
                this.OnPropertyChanged("BaseParam");
            }
        }

        /// <summary>
        /// °   X、R的夹角
        /// </summary>
        [DataMember]
        public double? Psi
        {
            // Psi, Xfic, Rfic and SkSnRate write the fields directly, skipping the
            // cross-calculation and raising no change notification; only the str* setters keep the
            // four values consistent.
            get { return psi; }
            set { psi = value; }
        }

        /// <summary>
        /// Ω   系统阻抗X
        /// </summary>
        [DataMember]
        public double? Xfic
        {
            get { return xfic; }
            set { xfic = value; }
        }

        /// <summary>
        /// Ω   系统阻抗R   
        /// </summary>
        [DataMember]
        public double? Rfic
        {
            get { return rfic; }
            set { rfic = value; }
        }

        /// <summary>
        /// Sk/Sn
        /// </summary>
        [DataMember]
        public double? SkSnRate
        {
            get { return rate; }
            set { rate = value; }
        }

        public string strPsi
        { 
            get
            {
                // Null, NaN and infinite angles all show as empty text.
                if (!this.IsValid(this.psi))
                {
                    return "";
                }

                return psi.Value.ToString("0.##");

            }
            set 
            { 
                // Clearing the text sets psi to null and notifies only strPsi, unless psi is the
                // held quantity, in which case every value is cleared.
                if(string.IsNullOrWhiteSpace(value))
                {
                    psi = null;
                    this.OnPropertyChanged("strPsi");

                    if(this.baseparam== VirtualFlickBaseParams.阻抗角)
                    {
                        this.Clear();
                    }
                    return;
                }
                else
                {
                    // Text that fails to parse falls back to the current psi, so the change check
                    // below then finds nothing to do.
                    double? newvalue = ParseValue(value,this.psi);
                    if (IsValid(newvalue))
                    {
                        // Re-entering the same value skips the recalculation and its
                        // notifications.
                        if (newvalue != this.psi)
                        {
                            // When reactance is held, an angle of 0 means zero reactance: with a
                            // nonzero xfic a 0° entry is rejected as NaN, and with xfic = 0 any
                            // other angle is forced back to 0.
                            if(this.baseparam == VirtualFlickBaseParams.电抗值)
                            {
                                if(IsValid(xfic) && xfic != 0 && newvalue == 0)
                                {
                                    newvalue = double.NaN;
                                }
                                else if(xfic == 0 && newvalue != 0)
                                {
                                    newvalue = 0;
                                } 
                            }
                            else if(this.baseparam == VirtualFlickBaseParams.电阻值)
                            {
                                // Same rule for a held resistance, where a 90° angle goes with
                                // zero resistance.
                                if (IsValid(rfic) && rfic != 0 && newvalue == 90)
                                {
                                    newvalue = double.NaN;
                                }
                                else if (rfic == 0 && newvalue != 90)
                                {
                                    newvalue = 90;
                                } 
                            }
                            this.psi = newvalue;


                            // Unless xfic is held, the angle drives it: 0° zeroes xfic, and a
                            // nonzero angle against a stored zero marks xfic NaN so that it is
                            // derived again.
                            if (this.baseparam != VirtualFlickBaseParams.电抗值)
                            {
                                if (psi == 0)
                                    this.xfic = 0;
                                else if (IsValid(psi) && psi!=0 && xfic == 0)
                                        this.xfic = double.NaN;
                            }
                            // Likewise 90° zeroes rfic, and any other angle against a zero rfic
                            // marks it NaN.
                            if (this.baseparam != VirtualFlickBaseParams.电阻值)
                            {
                                if (psi == 90)
                                    this.rfic = 0;
                                else if (IsValid(psi) && psi !=90 && rfic ==0)
                                        this.rfic = double.NaN;
                            }

                            EditPsi();

                        }

                    }
                    // This check also runs when parsing failed or the value was unchanged, so a
                    // held psi that is still invalid always ends in a full clear.
                    if (this.baseparam == VirtualFlickBaseParams.阻抗角 && !IsValid(this.psi))
                    {
                        this.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// 电抗视在值换算
        /// </summary>
        public string strXfic
        { 
            get
            {

                if (!IsValid(this.xfic))
                {
                    return "";
                }
                const double baseFactor = 1000;
                // Shown at 1000 times the stored value: xfic = 0.4 shows as "400".
                return (baseFactor * xfic.Value).ToString("0.###"); 

            }
            set 
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    // Unlike strPsi, clearing writes NaN rather than null.
                    xfic = double.NaN;
                    this.OnPropertyChanged("strXfic");

                    if (this.baseparam == VirtualFlickBaseParams.电抗值)
                    {
                        this.Clear();
                    }
                    return;
                }
                else
                {
                    const double baseFactor = 1000;
                    // The text is parsed in display units, so the fallback for unparsable text is
                    // the stored value scaled the same way.
                    double? newvalue = ParseValue(value, xfic * baseFactor);
                    if (IsValid(newvalue))
                    {
                        // Compares in stored units: "400" against xfic = 0.4 counts as unchanged.
                        if (xfic != newvalue/baseFactor)
                        {
                            // With the angle held, 0° forces the reactance to 0 and a nonzero
                            // angle rejects a zero reactance as NaN.
                            if(this.baseparam== VirtualFlickBaseParams.阻抗角)
                            {
                                if(IsValid(psi) && psi != 0 && newvalue == 0)
                                {
                                    newvalue = double.NaN;
                                }
                                else if(psi == 0 && newvalue != 0)
                                {
                                    newvalue = 0;
                                }
                            }
                            // Stored back in base units: "400" becomes 0.4.
                            this.xfic = newvalue / baseFactor;

                            // Unless the angle is held, a zero reactance sets psi to 0, and a
                            // nonzero reactance against a 0° angle marks psi NaN to be derived
                            // again.
                            if (this.baseparam != VirtualFlickBaseParams.阻抗角)
                            {
                                if (xfic == 0)
                                    this.psi = 0;
                                else if (xfic!=0 && psi==0)
                                     this.psi = double.NaN;
                            }

                            EditXfic();
                        }

                    }
                    // If the entry left a held reactance invalid, every value is cleared.
                    if (this.baseparam == VirtualFlickBaseParams.电抗值 && !IsValid(this.xfic))
                    {
                        this.Clear();
                    }
                }


            }

        }

        /// <summary>
        /// 电阻视在值换算
        /// </summary>
        public string strRfic
        { 
            get
            {
                if (!this.IsValid(this.rfic))
                {
                    return "";
                }
                const double baseFactor = 1000;
                // Same ×1000 display scaling as strXfic: rfic = 0.3 shows as "300".
                return (baseFactor * rfic.Value).ToString("0.###");

            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    rfic = double.NaN;
                    this.OnPropertyChanged("strRfic");

                    if (this.baseparam == VirtualFlickBaseParams.电阻值)
                    {
                        this.Clear();
                    }
                    return;
                }
                else
                {
                    const double baseFactor = 1000;
                    // Parsed in display units with the scaled old value as fallback, then stored
                    // divided by 1000, as in strXfic.
                    double? newvalue = ParseValue(value, rfic * baseFactor);
                    if (IsValid(newvalue))
                    {
                        if (rfic != newvalue / baseFactor)
                        {

                            // With the angle held, 90° forces the resistance to 0 and any other
                            // angle rejects a zero resistance.
                            if(this.baseparam== VirtualFlickBaseParams.阻抗角)
                            {
                                if(IsValid(psi) && psi != 90 && newvalue == 0)
                                {
                                    newvalue = double.NaN;
                                }
                                else if(psi == 90 && newvalue != 0)
                                {
                                    newvalue = 0;
                                }
                            }

                            this.rfic = newvalue / baseFactor;


                            // Unless the angle is held, a zero resistance sets psi to 90, and a
                            // nonzero one against 90° marks psi NaN.
                            if (this.baseparam != VirtualFlickBaseParams.阻抗角)
                            {
                                if (rfic == 0)
                                    this.psi = 90;
                                else if (rfic!=0 && psi==90)
                                    this.psi = double.NaN;
                            }

                            EditRfic();
                        }

                    }
                    if (this.baseparam == VirtualFlickBaseParams.电阻值 && !IsValid(this.rfic))
                    {
                        this.Clear();
                    }
                }

            }
        }

        public string strSkSnRate
        { 
            get
            {
                // A zero ratio shows as empty text, the same as a missing one.
                if (!IsValid(this.rate) || this.rate == 0)
                {
                    return "";
                }
                return rate.Value.ToString("0.####");

            }

            set 
            { 

                if(string.IsNullOrWhiteSpace(value))
                {
                    // Clearing writes NaN and notifies only strSkSnRate, unless the ratio is the
                    // held quantity.
                    rate = double.NaN;
                    this.OnPropertyChanged("strSkSnRate");

                    if (this.baseparam == VirtualFlickBaseParams.短路比)
                    {
                        this.Clear();
                    }
                    return;
                }
                else
                {
                    // No scaling here: the text is the ratio itself, with the current value as the
                    // fallback.
                    double? newvalue = ParseValue(value, this.rate);
                    if (IsValid(newvalue))
                    {
                        if (rate != newvalue)
                        {

                            // A zero ratio is never stored, since every formula divides by RatedP
                            // × rate.
                            if(newvalue !=0 )
                            {
                                this.rate = newvalue;
                                EditRate();
                    }

                }

            }

                    // If the ratio is held and still invalid after the entry, every value is
                    // cleared.
                    if (this.baseparam == VirtualFlickBaseParams.短路比 && !IsValid(this.rate))
                    {
                        this.Clear();
                    }
                }

            }
        }

        /// <summary>
        /// 判断数据是否已经输入完成
        /// </summary>
        /// <returns></returns>
        public bool IsUsed()
        {
            // True only when all four quantities are finite; RatedP and RatedU are not checked.
            return IsValid(psi) && IsValid(rfic) && IsValid(xfic) && IsValid(rate);
        }

        public void InitBaseParamList()
        {

        }

        /// <summary>
        /// 深拷贝
        /// </summary>
        /// <returns></returns>
        public VirtualFlickTestDataModel Clone()
        {
            // RatedP is copied along with RatedU. BaseParam
            // goes through its setter, which raises PropertyChanged on the new instance that has
            // no subscribers.
            return new VirtualFlickTestDataModel()
            {
                psi = this.psi,
                xfic = this.xfic,
                rfic = this.rfic,
                rate = this.rate,
                RatedP = this.RatedP,
                RatedU = this.RatedU,
                BaseParam = this.BaseParam
            };
        }

        /// <summary>
        /// 额定值变换时使用
        /// </summary>
        public void RatedChanged()
        {
            // Recalculates only a complete set, so a partial entry keeps its values when the rated
            // values change.
            if (IsValid(psi) && IsValid(rate) && IsValid(rfic) && IsValid(xfic))
            {
                //当配置角和短路比已知
                if (this.baseparam == VirtualFlickBaseParams.阻抗角 || this.baseparam == VirtualFlickBaseParams.短路比)
                {
                    // The angle and ratio stay fixed, and R and X are recomputed from the new
                    // impedance base.
                    this.CalcRX();
                }
                else if (this.baseparam == VirtualFlickBaseParams.电阻值)
                {
                    // Resistance stays fixed, and reactance and ratio follow.
                    this.CalcXRate();
                }
                else if (this.baseparam == VirtualFlickBaseParams.电抗值)
                {
                    // Reactance stays fixed, and resistance and ratio follow.
                    this.CalcRRate();
                }

                // Raised after the recalculation so that bindings read the updated strings.
                this.OnPropertyChanged("strPsi");
                this.OnPropertyChanged("strXfic");
                this.OnPropertyChanged("strRfic");
                this.OnPropertyChanged("strLfic");
                this.OnPropertyChanged("strSkSnRate");
            }

        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            // Handlers run synchronously on the calling thread, before the setter that triggered
            // them returns.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// With the default bounds the clamping never changes a finite value; it only takes effect
        /// if a caller passes min or max.
        /// </summary>
        private double? ParseValue(string strValue, double? oldValue,double  min=double.MinValue, double max = double.MaxValue)
        {
            double newv = double.NaN;
            double? value;
            value = null;
            // double.TryParse uses the current culture, so the decimal separator follows the
            // thread's culture settings.
            if (!double.TryParse(strValue, out newv))
            {
                value = oldValue;
            }
            else
                value = newv;

            // Only finite values are clamped, so NaN and infinities pass through unchanged.
            if (IsValid(value))
            {
                if (value > max)
                    value = max;
                if (value < min)
                    value = min;
            }

            return value;
        }


        /// <summary>
        /// Null, NaN, +∞ and −∞ are invalid, and every other double, zero included, is valid.
        /// </summary>
        private bool IsValid(double? nv)
        {
            double v = double.NaN;
            if (nv == null)
            {
                return false;
            }
            else 
            {
                v = (double)nv;
                return !(double.IsNaN(v) || double.IsNegativeInfinity(v) || double.IsPositiveInfinity(v));
            }

        }


        /// <summary>
        /// Uses NaN rather than null, then raises notifications so that every display string
        /// becomes empty.
        /// </summary>
        private void Clear()
        {
            psi = double.NaN;
            xfic = double.NaN;
            rfic = double.NaN;
            rate = double.NaN;
            this.OnPropertyChanged("strPsi");
            this.OnPropertyChanged("strXfic");
            this.OnPropertyChanged("strRfic");
            this.OnPropertyChanged("strSkSnRate");
            this.OnPropertyChanged("strLfic");
        }

        /// <summary>
        /// The first two branches handle psi as the held quantity: invalid clears all, valid
        /// derives the rest from the ratio first, then from R, then from X. Otherwise the held
        /// value, if valid, is combined with the new psi.
        /// </summary>
        private void EditPsi()
        {
            if (this.baseparam== VirtualFlickBaseParams.阻抗角 && !IsValid(this.psi))
            {
                this.Clear();
            }
            else if(this.baseparam== VirtualFlickBaseParams.阻抗角&& IsValid(this.psi))
            {
                // Order of preference: with psi and rate both known, R and X follow directly
                // without a square root of a difference.
                if (IsValid(rate))
                {
                    CalcRficXfic();
                }
                else if (IsValid(rfic))
                {
                    CalcXficRate();
                }
                else if (IsValid(xfic))
                {
                    CalcRficRate();
                }
            }
            else if(this.baseparam== VirtualFlickBaseParams.电阻值 && IsValid(rfic))
            {
                CalcXficRate();
            }
            else if(this.baseparam== VirtualFlickBaseParams.电抗值 && IsValid(xfic))
            {
                CalcRficRate();
            }
            else if(this.baseparam==VirtualFlickBaseParams.短路比 && IsValid(rate))
            {
                CalcRficXfic();
            }

            // Notifications are raised even when no branch ran, so the display always matches the
            // fields.
            this.OnPropertyChanged("strPsi");
            this.OnPropertyChanged("strXfic");
            this.OnPropertyChanged("strRfic");
            this.OnPropertyChanged("strLfic");
            this.OnPropertyChanged("strSkSnRate");
        }

        /// <summary>
        /// Same dispatch as EditPsi with R as the edited value: a held R derives the rest from psi,
        /// then the ratio, then X, and any other held value is combined with the new R.
        /// </summary>
        private void EditRfic()
        {
            if (this.baseparam == VirtualFlickBaseParams.电阻值 && !IsValid(this.rfic))
            {
                this.Clear();
            }
            else if (this.baseparam== VirtualFlickBaseParams.电阻值 && IsValid(rfic))
            {
                if (IsValid(psi))
                {
                    CalcXficRate();
                }
                else if (IsValid(rate))
                {
                    CalcPsiXfic();
                }
                else if (IsValid(xfic))
                {
                    CalcPsiRate();
                }
            }
            else if(this.baseparam== VirtualFlickBaseParams.阻抗角 && IsValid(psi))
            {
                CalcXficRate();
            }
            else if(this.baseparam== VirtualFlickBaseParams.电抗值 && IsValid(xfic))
            {
                CalcPsiRate();
            }
            else if(this.baseparam==VirtualFlickBaseParams.短路比 && IsValid(rate))
            {
                CalcPsiXfic();
            }

            this.OnPropertyChanged("strPsi");
            this.OnPropertyChanged("strXfic");
            this.OnPropertyChanged("strRfic");
            this.OnPropertyChanged("strLfic");
            this.OnPropertyChanged("strSkSnRate");
        }

        /// <summary>
        /// The first chain covers only the 电抗值 and 阻抗角 modes, and the separate if below covers 电阻值
        /// and 短路比, so for any one mode at most one branch does work.
        /// </summary>
        private void EditXfic()
        {
            if (this.baseparam == VirtualFlickBaseParams.电抗值 && !IsValid(this.xfic))
            {
                this.Clear();
            }
            else if (this.baseparam== VirtualFlickBaseParams.电抗值 && IsValid(xfic))
            {
                // A held X derives the rest from psi first, then R, then the ratio.
                if (IsValid(psi))
                {
                    CalcRficRate();
                }
                else if (IsValid(rfic))
                {
                    CalcPsiRate();
                }
                else if (IsValid(rate))
                {
                    CalcPsiRfic();
                }
            }
            else if(this.baseparam== VirtualFlickBaseParams.阻抗角 && IsValid(psi))
            {
                CalcRficRate();
            }

            if(this.baseparam== VirtualFlickBaseParams.电阻值 && IsValid(rfic))
            {
                CalcPsiRate();
            }
            else if(this.baseparam==VirtualFlickBaseParams.短路比 && IsValid(rate))
            {
                CalcPsiRfic();
            }

            this.OnPropertyChanged("strPsi");
            this.OnPropertyChanged("strXfic");
            this.OnPropertyChanged("strRfic");
            this.OnPropertyChanged("strLfic");
            this.OnPropertyChanged("strSkSnRate");
        }

        private void EditRate()
        {
            // A held ratio that is now invalid clears everything; a valid one derives R and X from
            // psi, or the missing pair from R or from X.
            if (this.baseparam == VirtualFlickBaseParams.短路比 && !IsValid(this.rate))
            {
                this.Clear();
            }
            else if (this.baseparam== VirtualFlickBaseParams.短路比 && IsValid(rate))
            {
                if (IsValid(psi))
                {
                    CalcRficXfic();
                }
                else if (IsValid(rfic))
                {
                    CalcPsiXfic();
                }
                else if (IsValid(xfic))
                {
                    CalcPsiRfic();
                }
            }
            else if(this.baseparam== VirtualFlickBaseParams.阻抗角 && IsValid(psi))
            {
                CalcRficXfic();
            }
            else if(this.baseparam == VirtualFlickBaseParams.电阻值 && IsValid(rfic))
            {
                CalcPsiXfic();
            }
            else if(this.baseparam==VirtualFlickBaseParams.电抗值 && IsValid(xfic))
            {
                CalcPsiRfic();
            }

            this.OnPropertyChanged("strPsi");
            this.OnPropertyChanged("strXfic");
            this.OnPropertyChanged("strRfic");
            this.OnPropertyChanged("strLfic");
            this.OnPropertyChanged("strSkSnRate");
        }

        /// <summary>
        /// 已知Xfic和Sk/Sn
        /// </summary>
        private void CalcPsiRfic()
        {
            // Order matters: CalcRfic must fill rfic before CalcPsi can form the X/R ratio.
            if (IsValid(xfic) && IsValid(rate))
            {
                if (rate != 0)
                {
                    CalcRfic();
                    CalcPsi();
                }
            }
        }

        private void CalcPsiXfic()
        {
            if (IsValid(rfic) && IsValid(rate))
            {
                if (rate != 0)
                {
                    CalcXfic();

                    // Zero resistance sets 90° directly rather than through the X/R division.
                    if (rfic == 0)
                        psi = 90;
                    else
                        CalcPsi();
                }
            }
        }

        /// <summary>
        /// Example: R = 0.3 and X = 0.4 give psi = 53.13° and rate = 3.2 at the default rated
        /// values.
        /// </summary>
        private void CalcPsiRate()
        {
            if(IsValid(rfic)&&IsValid(xfic))
            {
                if (rfic !=0 )
                {
                    CalcPsi();
                    CalcRate();
                }
                else if ( rfic==0 && xfic!=0 )
                {
                    psi = 90;
                    CalcRate();
                }
                else if ( rfic == 0 && xfic == 0)
                {
                    psi = 0;

                    this.rate = double.NaN;
                }
            }
        }

        /// <summary>
        /// Needs a nonzero ratio, because CalcRX divides U² by RatedP × rate.
        /// </summary>
        private void CalcRficXfic()
        {
            if(IsValid(psi) && IsValid(rate))
            {
                if(rate!=0)
                {
                    CalcRX();
                }
            }
        }

        private void CalcRficRate()
        {
            if(IsValid(psi) && IsValid(xfic))
            {
                // With psi and X both nonzero, R = X / tan psi; for example X = 0.4 at 53.13°
                // gives R = 0.3, then rate = 3.2.
                if(psi!=0 && xfic!=0)
                {
                    CalcRficByPsi();
                    CalcRate();
                }
                else if(IsValid(rfic) && rfic!=0)
                {
                    CalcRate();
                }
                else if(IsValid(rate) && rate!=0)
                {
                    CalcRfic();
                }
                else if(rfic==0)
                {
                    rate = double.NaN;
                }
            }

        }

        private void CalcXficRate()
        {
            if(IsValid(psi)&&IsValid(rfic))
            {
                // X = R × tan psi; for example R = 0.3 at 53.13° gives X = 0.4.
                if(psi!=0 && rfic!=0)
                {
                    CalcXficByPsi();
                    CalcRate();
                }
                else if(psi==0 && rfic!=0)
                {
                    xfic = 0;
                    CalcRate();
                }
                else if(rfic==0 && psi==90)
                {
                    if (IsValid(xfic) && xfic != 0)
                    {
                        CalcRate();
                    }
                    else if(IsValid(rate) && rate!=0)
                    {
                        CalcXfic();
                    }
                }
                else if(rfic==0 && psi==0)
                {
                    // A 0° angle with zero R means a zero impedance, so the ratio is set to NaN.
                    xfic = 0;
                    rate = double.NaN;
                }
            }
        }

        private void CalcPsi()
        {
            if (IsValid(xfic) && IsValid(rfic))
            {
                // Example: 0.4 / 0.3 = 1.3333 gives 53.13°. A zero rfic with positive xfic divides
                // to +∞, for which Atan returns 90°. Math.Atan only returns values from −90° to
                // 90°.
                double ratio = xfic.Value / rfic.Value;
                psi = Math.Atan(ratio) * 180 / Math.PI;
            }
            else
                this.psi = null;
        }

        private void CalcRate()
        {
            if(IsValid(rfic) && IsValid(xfic))
            {
                // Example: R = 0.3 and X = 0.4 give Z = 0.5, so rate = 160000 / 0.5 / 100000 =
                // 3.2.
                double zfic = Math.Sqrt(rfic.Value * rfic.Value + xfic.Value * xfic.Value);
                double zm0 = RatedU * RatedU / zfic;
                rate = zm0 / RatedP;//有名值化
            }
            else
                this.rate = null;
        }

        private void CalcRfic()
        {
            if (IsValid(rate) && IsValid(xfic))
            {
                double sfic = RatedP * rate.Value;
                double zfic = RatedU * RatedU / sfic;
                // Example: rate 3.2 gives Sk = 320000 and Z = 0.5, so X = 0.4 gives R = √(0.25 −
                // 0.16) = 0.3; if X exceeds Z the square root returns NaN and rfic becomes
                // invalid.
                rfic = Math.Sqrt(zfic * zfic - xfic.Value * xfic.Value);
            }
            else
                this.rfic = null;
        }

        private void CalcXficByPsi()
        {
            if (IsValid(psi) && IsValid(rfic))
            {
                // Degrees are converted to radians before the tangent.
                xfic = rfic * Math.Tan(psi.Value * Math.PI / 180);
            }
            else
                this.xfic = null;
        }

        private void CalcXfic()
        {
            if(IsValid(rate) && IsValid(rfic))
            {
                double sfic = RatedP * rate.Value;
                double zfc = RatedU * RatedU / sfic;
                // Mirror of CalcRfic: X = √(Z² − R²), NaN when R exceeds Z.
                xfic = Math.Sqrt(zfc * zfc - rfic.Value * rfic.Value);
            }
            else
                this.xfic = null;
        }

        private void CalcRficByPsi()
        {
            if (IsValid(xfic) && IsValid(psi))
            {
                // At psi = 0 the tangent is 0, so callers route zero angles away from this
                // division.
                rfic = xfic.Value / Math.Tan(psi.Value * Math.PI / 180);
            }
            else
                this.rfic = null;
        }

        /// <summary>
        /// Used by RatedChanged when X is held. A zero angle or zero X forces both to 0, then the
        /// ratio comes from R or R comes from the ratio; otherwise R follows from X and psi, then
        /// the ratio from R and X.
        /// </summary>
        private void CalcRRate()
        {
            //当角度w为零时
            if(psi==0 || xfic==0)
            {
                xfic = 0;
                psi = 0;
                if(rfic!=0)
                {
                    // X is zero here, so Z equals R and rate = U² / R / P.
                    double zfic=RatedU * RatedU / Math.Sqrt(rfic.Value*rfic.Value+xfic.Value*xfic.Value); 
                    rate=zfic/RatedP;
                }
                else if(rate!=0)
                {
                    double sfic=RatedP*rate.Value;
                    double zfic=RatedU*RatedU/sfic;
                    rfic=Math.Sqrt(zfic*zfic - xfic.Value*xfic.Value);
                }
            }
            else 
            {
                //当角度有值时
                if(psi != 0 && xfic != 0)
                {
                    // R = X / tan psi, then the ratio from the new impedance; nothing is
                    // recomputed when X or psi is not a finite value.
                    rfic = xfic / Math.Tan(psi.Value * Math.PI / 180);

                    double zfic = RatedU * RatedU / Math.Sqrt(rfic.Value * rfic.Value + xfic.Value * xfic.Value);
                    rate = zfic / RatedP;
                }
            }

            // RatedChanged raises the same notifications again after this returns.
            this.OnPropertyChanged("strPsi");
            this.OnPropertyChanged("strXfic");
            this.OnPropertyChanged("strRfic");
            this.OnPropertyChanged("strLfic");
            this.OnPropertyChanged("strSkSnRate");
        }

        /// <summary>
        /// Used by RatedChanged when R is held: 0° zeroes X, zero R forces 90° and uses an existing
        /// X or ratio, and otherwise X = R × tan psi followed by the ratio.
        /// </summary>
        private void CalcXRate()
        {
            //当角度为零时
            if (psi == 0 && rfic != 0)
            {
                xfic = 0;

                double zfic = RatedU * RatedU / Math.Sqrt(rfic.Value * rfic.Value + xfic.Value * xfic.Value);
                rate = zfic / RatedP;
            }
            else if(rfic==0)
            {
                // Zero resistance means a purely reactive impedance, so the angle is fixed at 90°
                // whatever it was before.
                psi = 90;
                if(xfic!=0)
                {
                    double zfic=RatedU*RatedU/Math.Sqrt(rfic.Value*rfic.Value+xfic.Value*xfic.Value); 
                    rate=zfic/RatedP;
                }
                else if(rate!=0)
                {
                    double sfic=RatedP*rate.Value;
                    double zfic0=RatedU*RatedU/sfic;
                    xfic=Math.Sqrt(zfic0*zfic0-rfic.Value*rfic.Value);
                }
            }
            else
            {
                //当角度有值时
                if (psi != 0 && rfic != 0)
                {
                    // Example: R = 0.3 at 53.13° gives X = 0.4 and, at the default rated values,
                    // rate = 3.2.
                    xfic = rfic * Math.Tan(psi.Value * Math.PI / 180);

                    double zfic0=RatedU*RatedU/Math.Sqrt(rfic.Value*rfic.Value+xfic.Value*xfic.Value); 
                    rate=zfic0/RatedP;
                }
            }

            this.OnPropertyChanged("strPsi");
            this.OnPropertyChanged("strXfic");
            this.OnPropertyChanged("strRfic");
            this.OnPropertyChanged("strLfic");
            this.OnPropertyChanged("strSkSnRate");
        }

        /// <summary>
        /// Splits the impedance given by the ratio into R and X using the angle. Example: rate 3.2
        /// gives Z = 0.5; tan 53.13° = 1.3333, so R = √(0.25 / 2.7778) = 0.3 and X = 0.4.
        /// </summary>
        private void CalcRX()
        {
            if (IsValid(rate) && IsValid(psi))
            {
                double sfic = RatedP * rate.Value;
                double k = Math.Tan(psi.Value * Math.PI / 180);
                double zfic0 = RatedU * RatedU / sfic;
                // From Z² = R² + (kR)², R = Z / √(1 + k²); the root is non-negative, so R is never
                // negative.
                double rk0 = Math.Sqrt(zfic0 * zfic0 / (1.0 + k * k));
                rfic = rk0;
                // X takes the sign of tan psi, so a negative angle gives a negative reactance.
                xfic = k * rfic;
            }
            else
            {
                rfic = null;
                xfic = null;
            }
        }
    }


}
