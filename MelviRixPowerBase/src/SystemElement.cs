/*
 * Holds a project's physical power elements, sigma channels and ETA channels as three lists, and
 * builds, looks up, names, compares and deep-copies them. The Set methods only replace an existing
 * slot, so each list must already hold an entry at the wanted position. SetSigmaElement reads
 * physical elements through GetElement to sum their power ranges, so the physical elements have to
 * be in place before the sigma channels that point at them. CompareTo walks the three lists in a
 * fixed order and stops at the first difference. Clone rebuilds every entry as a new object.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MelviRix.Data.Core;

namespace MelviRix.Power.Base
{
    /// <summary>
    /// 工程通道和运算通道集合
    /// </summary>
    public class SystemElement
    {
        /// <summary>
        /// 系统SigmaE通道名称前缀
        /// </summary>
        public const string SigmaElementPrefix = "Sigma";
        /// <summary>
        /// 系统虚拟基波通道名称前缀
        /// </summary>
        public const string ETAElementPrefix = "ETA";
        /// <summary>
        /// 工程物理通道
        /// </summary>
        [DataMember]
        public List<Element> ElementData {get; set;}
        /// <summary>
        /// 工程SIGMA通道，包含4组
        /// </summary>
        [DataMember]
        public List<SigmaElement> SigmaElementData { get; set; }
        /// <summary>
        /// 工程虚拟通道，此数据列表未使用
        /// </summary>
        [DataMember]
        public List<ETAElement> ETAData { get; set; }

        /// <summary>
        /// All three lists start empty, so SetElement, SetSigmaElement and SetETAElement change
        /// nothing until entries have been added.
        /// </summary>
        public SystemElement()
        {
            ElementData = new List<Element>();
            SigmaElementData = new List<SigmaElement>();
            ETAData = new List<ETAElement>();
        }

        /// <summary>
        ///  设置工程物理通道
        /// </summary>
        /// <param name="index">物理通道序号</param>
        /// <param name="U_ChIndex">电压通道索引</param>
        /// <param name="I_ChIndex">电流通道索引</param>
        /// <param name="U_Range">电压量程</param>
        /// <param name="I_Range">电流量程</param>
        public void SetElement(int index, int U_ChIndex, int I_ChIndex, double U_Range, double I_Range)
        {
            // P_Range is the product of the two ranges; for example, a 600 V range with a 20 A
            // range gives 12000.
            Element element = new Element()
            {
                U_ChIndex = U_ChIndex,
                I_ChIndex = I_ChIndex,
                U_Range = U_Range,
                I_Range = I_Range,
                P_Range = U_Range * I_Range
            };
            // An index outside 0..Count-1 builds the element and then drops it without an error.
            if (index >=0 && index < ElementData.Count)
            {
                ElementData[index] = element;
            }
        }
        /// <summary>
        /// 设置工程SIGMA通道
        /// </summary>
        /// <param name="index">sigma通道的索引0-4</param>
        /// <param name="wiring">功率接线方式</param>
        /// <param name="indexEA">A相功率通道在工程功率通道中的索引，-1则为不接</param>
        /// <param name="indexEB">B相功率通道在工程功率通道中的索引，-1则为不接</param>
        /// <param name="indexEC">C相功率通道在工程功率通道中的索引，-1则为不接</param>
        public void SetSigmaElement(int index, int wiring, int indexEA = -1, int indexEB = -1, int indexEC = -1)
        {
            // A negative wiring code means the channel is not wired, so any phase indices passed
            // in are cleared to -1 and the summed power range stays 0.
            if (wiring < 0)
            {
                indexEA = -1;
                indexEB = -1;
                indexEC = -1;
            }
            SigmaElement sigmaEle = new SigmaElement() 
            { 
                EAIndex = indexEA, 
                EBIndex = indexEB, 
                ECIndex = indexEC, 
                Wiring = wiring 
            };
            // PRange sums the connected phases' P_Range values: with A and C at 12000 each and B
            // at -1, the total is 24000. Every non-negative index must name an existing physical
            // element, because GetElement returns null for any other index. URange and IRange are
            // left at their default of 0.
            sigmaEle.PRange += indexEA >= 0 ? GetElement(indexEA).P_Range : 0;
            sigmaEle.PRange += indexEB >= 0 ? GetElement(indexEB).P_Range : 0;
            sigmaEle.PRange += indexEC >= 0 ? GetElement(indexEC).P_Range : 0;
            if (index >= 0 && index < SigmaElementData.Count)
            {
                SigmaElementData[index] = sigmaEle;
            }
        }

        /// <summary>
        /// Builds an ETA entry from three input and three output element indices. PRange is not
        /// set, and an index outside the list changes nothing.
        /// </summary>
        public void SetETAElement(int index, int indexInputA, int indexInputB, int indexInputC, int indexOutputA, int indexOutputB, int indexOutputC)
        {
            ETAElement etaEle = new ETAElement() 
            { 
                InputElementAIndex = indexInputA,
                InputElementBIndex = indexInputB,
                InputElementCIndex = indexInputC,
                OutputElementAIndex = indexOutputA,
                OutputElementBIndex = indexOutputB,
                OutputElementCIndex = indexOutputC
            };
            if (index >= 0 && index < ETAData.Count)
            {
                ETAData[index] = etaEle;
            }
        }

        /// <summary>
        /// 获取物理通道
        /// </summary>
        /// <param name="index">物理通道的索引</param>
        public Element GetElement(int index)
        {
            // Returns null for an index outside the list, so a caller that uses the result needs a
            // valid index.
            Element element = null;
            if (index >= 0 && index < ElementData.Count)
            {
                element = ElementData[index];
            }
            return element;
        }
        /// <summary>
        /// 同物理获取Sigma通道
        /// </summary>
        /// <param name="index">Sigma通道的索引</param>
        public SigmaElement GetSigmaElement(int index)
        {
            // Unlike GetElement, this never returns null.
            SigmaElement sigmaEle = null;
            if (index >= 0 && index < SigmaElementData.Count)
            {
                sigmaEle = SigmaElementData[index];
            }
            else
            {
                // An out-of-range index yields a fresh, unconnected SigmaElement with all indices
                // and wiring at -1; it is not added to the list.
                sigmaEle = new SigmaElement();
            }
            return sigmaEle;
        }
        /// <summary>
        /// 通过物理通道获取虚拟通道
        /// </summary>
        /// <param name="index">虚拟通道的索引</param>
        public ETAElement GetETAElement(int index)
        {
            // Returns null for an index outside the list.
            ETAElement etaEle = null;
            if (index >= 0 && index < ETAData.Count)
            {
                etaEle = ETAData[index];
            }
            return etaEle;
        }
        /// <summary>
        /// 获取物理通道名（E1,E2...）
        /// </summary>
        /// <param name="index">物理通道的序号</param>
        public static string GetElementName(int index)
        {
            // Indices are zero-based and names are one-based: index 0 gives "E1".
            return string.Format("E{0}", index + 1);
        }
        /// <summary>
        /// 获取Sigma通道名（SigmaA,SigmaB...）
        /// </summary>
        /// <param name="index">Sigma通道的序号</param>
        public static string GetSigmaElementName(int index)
        {
            // 65 is the character code of 'A', so index 0 gives "SigmaA" and index 3 gives
            // "SigmaD".
            return SigmaElementPrefix + string.Format("{0}", (char)(65 + index));
        }
        /// <summary>
        /// 获取Sigma通道名（A,B...）
        /// </summary>
        /// <param name="index">Sigma通道的序号</param>
        public static string GetSigmaElementNo(int index)
        {
            // Same letter as GetSigmaElementName without the prefix: index 1 gives "B".
            return string.Format("{0}", (char)(65 + index));
        }
        /// <summary>
        /// 获取虚拟通道名（ETA1,ETA2...）
        /// </summary>
        /// <param name="index">虚拟通道的序号</param>
        public static string GetETAElementName(int index)
        {
            // One-based like GetElementName: index 0 gives "ETA1".
            return ETAElementPrefix + string.Format("{0}", index + 1);
        }

        /// <summary>
        /// Lists of different lengths make the result false at once. Otherwise each pair at the
        /// same position is compared with that type's own CompareTo, and each loop stops as soon as
        /// flag turns false. s must not be null.
        /// </summary>
        public bool CompareTo(SystemElement s)
        {
            bool flag = true;
            if(ElementData.Count != s.ElementData.Count ||
                SigmaElementData.Count != s.SigmaElementData.Count ||
                ETAData.Count != s.ETAData.Count)
            {
                return false;
            }
            // Element
            for (int i = 0; i < ElementData.Count && flag; ++i)
            {
                var e1 = GetElement(i);
                var e2 = s.GetElement(i);
                flag = e1.CompareTo(e2);
            }
            // SigmaElement
            for (int i = 0; i < SigmaElementData.Count && flag; ++i)
            {
                var e1 = GetSigmaElement(i) ?? new SigmaElement();
                var e2 = s.GetSigmaElement(i) ?? new SigmaElement();
                flag = e1.CompareTo(e2);
            }
            // ETA
            for (int i = 0; i < ETAData.Count && flag; ++i)
            {
                var e1 = GetETAElement(i);
                var e2 = s.GetETAElement(i);
                flag = e1.CompareTo(e2);            
            }

            return flag;
        }

        /// <summary>
        /// Each entry is copied field by field into a new object, so editing the copy does not
        /// touch the original's entries. Only the fields named below are copied.
        /// </summary>
        public SystemElement Clone()
        {
            SystemElement s = new SystemElement();
            // Element
            foreach (var e in this.ElementData)
            {
                Element ee = new Element()
                {
                    U_ChIndex = e.U_ChIndex,
                    I_ChIndex = e.I_ChIndex,
                    U_Range = e.U_Range,
                    I_Range = e.I_Range,
                    P_Range = e.P_Range
                };
                s.ElementData.Add(ee);
            }
            // SigmaElement
            foreach (var e in this.SigmaElementData)
            {
                SigmaElement ee = new SigmaElement()
                {
                    EAIndex = e.EAIndex,
                    EBIndex = e.EBIndex,
                    ECIndex = e.ECIndex,
                    URange = e.URange,
                    IRange = e.IRange,
                    PRange = e.PRange,
                    Wiring = e.Wiring
                };
                s.SigmaElementData.Add(ee);
            }
            // ETA
            foreach (var e in this.ETAData)
            {
                // Unlike SetETAElement, the copy carries PRange across.
                ETAElement ee = new ETAElement()
                {
                    InputElementAIndex = e.InputElementAIndex,
                    InputElementBIndex = e.InputElementBIndex,
                    InputElementCIndex = e.InputElementCIndex,
                    OutputElementAIndex = e.OutputElementAIndex,
                    OutputElementBIndex = e.OutputElementBIndex,
                    OutputElementCIndex = e.OutputElementCIndex,
                    PRange = e.PRange
                };
                s.ETAData.Add(ee);
            }

            return s;
        }
    }
}
