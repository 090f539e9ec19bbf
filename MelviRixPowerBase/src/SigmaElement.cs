using System.Runtime.Serialization;
using MelviRix.Data.Core;

namespace MelviRix.Power.Base
{
    /// <summary>
    /// sigma通道对象
    /// </summary>
    public class SigmaElement
    {
        /// <summary>
        /// SigmaE通道中当前A相功率通道对应的当前系统装置中标准功率通道索引值
        /// </summary>
        [DataMember]
        public int EAIndex { get; set; }
        /// <summary>
        /// SigmaE通道中当前B相功率通道对应的当前系统装置中标准功率通道索引值
        /// </summary>
        [DataMember]
        public int EBIndex { get; set; }
        /// <summary>
        /// SigmaE通道中当前C相功率通道对应的当前系统装置中标准功率通道索引值
        /// </summary>
        [DataMember]
        public int ECIndex { get; set; }
        /// <summary>
        /// SigmaE通道中相应总路电压量程
        /// </summary>
        [DataMember]
        public double URange { get; set; }
        [DataMember]
        /// <summary>
        /// SigmaE通道中相应总路电流量程
        /// </summary>
        public double IRange { get; set; }
        /// <summary>
        /// SigmaE通道中相应总路功率量程
        /// </summary>
        [DataMember]
        public double PRange { get; set; }
        /// <summary>
        /// 功率通道的接线方式，不接线：-1，1P1：0，1P2：1，1P3：2，3P3：3
        /// </summary>
        [DataMember]
        public int Wiring { get; set; }
        public SigmaElement()
        {
            EAIndex = -1;
            EBIndex = -1;
            ECIndex = -1;
            URange = 0;
            IRange = 0;
            PRange = 0;
            Wiring = -1;
        }

        /// <summary>
        /// True when at least one phase is connected; a freshly constructed instance, with all
        /// indices at -1, returns false.
        /// </summary>
        public bool IsElementValid()
        {
            return this.EAIndex >= 0 || this.EBIndex >= 0 || this.ECIndex >= 0;
        }

        /// <summary>
        /// Starts false for an unconnected sigma, then checks phases A, B and C in that order,
        /// skipping any phase at -1 and stopping at the first failure. Any exception thrown while
        /// looking up or checking an element is caught and gives false.
        /// </summary>
        public bool CheckElement(SystemElement system, IDataProvider provider)
        {
            bool flag = IsElementValid();
            try
            {
                //检查单相A
                if (flag && EAIndex >= 0)
                {
                    flag = system.GetElement(EAIndex).CheckElement(provider);
                }
                //检查单相B
                if (flag && EBIndex >= 0)
                {
                    flag = system.GetElement(EBIndex).CheckElement(provider);
                }
                //检查单相C
                if (flag && ECIndex >= 0)
                {
                    flag = system.GetElement(ECIndex).CheckElement(provider);
                }
            }
            catch
            {
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Ranges are compared with exact double equality, so values that differ only by rounding
        /// count as different; e must not be null.
        /// </summary>
        public bool CompareTo(SigmaElement e)
        {
            return this.EAIndex == e.EAIndex && this.EBIndex == e.EBIndex && this.ECIndex == e.ECIndex &&
                   this.URange == e.URange && this.IRange == e.IRange && this.PRange == e.PRange &&
                   this.Wiring == e.Wiring;
        }
    }
}
