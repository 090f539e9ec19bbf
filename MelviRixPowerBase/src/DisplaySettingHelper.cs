/*
 * Builds DisplaySetting objects that arrange recorded channels into display groups of waves. Each
 * wave is bound to a provider tag by channel number and scaled to that channel's min and max. The
 * public builders pick tags for each group in one of four ways: by parsing tag comments into a
 * module type and number (TryParseModuleNo, IsHarmonicTag), by a two-group default template
 * (CreateElementGroup, CreateSigmaGroup), by copying an existing setting minus channels the
 * provider lacks, or by taking every tag. No state is kept between calls: each builder fills a
 * fresh DisplaySetting and returns it.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using MelviRix.Log;
using MelviRix.Data.Core;

namespace MelviRix.Power.Base
{
    /// <summary>
    /// 用于生成DisplaySetting
    /// </summary>
    public class DisplaySettingHelper
    {
        /// <summary>
        /// 制作DisplaySetting
        /// </summary>
        /// <param name="system"></param>
        /// <param name="provider"></param>
        /// <returns></returns>
        public static DisplaySetting MakeDisplaySetting(SystemElement system,IDataProvider provider, List<DeviceMathSettingItem> uDefFunList = null)
        {
            // Fills groups in four passes with one shared counter, position: element groups, then
            // sigma groups, then element harmonic groups, then sigma harmonic groups. Slots are
            // filled front to back with no gaps. With elements 0 and 1 and one sigma element
            // valid, slots 0 to 5 become Element1, Element2, the sigma name, H_Element1,
            // H_Element2 and the H_ sigma name.
            DisplaySetting display = new DisplaySetting(20, 200);
            display.Initialize();
            // labelMode, timeMode and dimensionAutoConvert get the same values in every builder
            // here except MakeRecDisplaySetting, which copies them. This overload never sets
            // showAlarm, so it keeps whatever the constructor and Initialize left.
            display.labelMode = LabelMode.RECORD_NAME;
            display.timeMode = 1;
            display.dimensionAutoConvert = true;
            int position = 0;
            // type is the out target reused by every TryParseModuleNo call below; it is only
            // meaningful right after the call that set it.
            string type = "";

            for (int i = 0; i < system.ElementData.Count; i++)
            {
                // An invalid element gets no group and does not advance position, but names and
                // tag matching still use its own index i. So when element 0 is invalid, element 1
                // becomes group Element2 in slot 0.
                if (false == system.ElementData[i].IsElementValid()) { continue; }

                // position++ claims the next free group slot and is not bounded here. The valid
                // elements and sigma elements, counted over all four passes, must fit in
                // display.groups.
                GroupSetting group = display.groups[position++];
                group.use = true;
                group.groupName = string.Format("Element{0}",i+1);
                group.zoneMode = 1;
                group.dataPerLine = 1;
                group.cursorA = -1;
                group.cursorB = -1;
                group.viewStartDataNo = 0;
                // position2 counts waves placed in this group and serves as wave slot, colour
                // index and y-axis number. The first matching tag gets slot 0, colour 0 and axis
                // 0.
                int position2 = 0;

                // Tags are scanned in provider order, so waves appear in the order the provider
                // lists them, not sorted by name.
                for (int j = 0; j < provider.TagNum; j++)
                {
                    // Matching in this method uses the tag comment text; only the Math group in
                    // the function-set overload matches on tagNo.
                    string tagno = provider.Tags[j].tagComment;
                    int moduleNo = -1;
                    int temp;

                    // A comment that TryParseModuleNo cannot parse is skipped entirely.
                    if (TryParseModuleNo(tagno,out type, out moduleNo))
                    {
                        // Keeps plain element tags of element i+1. For a comment E2:U the parse
                        // gives type E and number 2, which matches i = 1. IsHarmonicTag returns
                        // false for any comment starting with E, so every E tag passes the second
                        // test.
                        if (type == "E" && moduleNo == i + 1 && false == IsHarmonicTag(tagno, out temp))
                        {
                            // channelInfo supplies the channel number the wave is bound to and the
                            // min and max used for both the scale and the trip lines.
                            ChannelInfo preset = provider.Tags[j].channelInfo;
                            WaveSetting wave = group.waves[position2];
                            wave.logicalChNo = preset.no;
                            wave.use = true;
                            // The scale is taken straight from the preset: a channel with min -10
                            // and max 10 is scaled from -10 to 10.
                            wave.scaleMin = preset.min;
                            wave.scaleMax = preset.max;
                            wave.zoneMin = 0;
                            wave.zoneMax = 100;
                            wave.format = DigitFormat.EngineeringNotation;
                            wave.meterType = MeterType.NORMAL;
                            // Colour and axis number follow the slot, not the channel: the third
                            // wave in a group always gets colour index 2 and axis 2.
                            wave.color = GroupSetting.GetColor(position2);
                            wave.yAxis.no = (short)position2;
                            wave.yAxis.type = AxisType.Linear;
                            wave.yAxis.titleMode = TitleMode.Auto;
                            wave.yAxis.title = "";
                            wave.yAxis.tripUse[0] = true;
                            wave.yAxis.tripValue[0] = preset.max;
                            wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                            wave.yAxis.tripUse[1] = true;
                            wave.yAxis.tripValue[1] = preset.min;
                            wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                            wave.yAxis.tripUse[2] = false;
                            wave.yAxis.tripValue[2] = preset.max;
                            wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                            wave.yAxis.tripUse[3] = false;
                            wave.yAxis.tripValue[3] = preset.min;
                            wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                            wave.yAxis.frontChNo = -1;
                            wave.yAxis.gridUse = false;
                            wave.yAxis.gridValue = 1;
                            // The counter advances only on a match, so the group's waves stay
                            // packed from slot 0.
                            position2++;
                        }
                    }
                }
            }

            // Second pass: one group per valid sigma element in SigmaElementData order, continuing
            // from the slot the element pass reached.
            for (int i = 0; i < system.SigmaElementData.Count; i++)
            {
                if (false == system.SigmaElementData[i].IsElementValid()) { continue; }

                GroupSetting group = display.groups[position++];
                group.use = true;
                // The name comes from GetSigmaElementName, but matching uses i+1, which
                // TryParseModuleNo derives from the letter after Sigma: SigmaA gives 1, SigmaB
                // gives 2.
                group.groupName = SystemElement.GetSigmaElementName(i);
                group.zoneMode = 1;
                group.dataPerLine = 1;
                group.cursorA = -1;
                group.cursorB = -1;
                group.viewStartDataNo = 0;
                int position2 = 0;

                for (int j = 0; j < provider.TagNum; j++)
                {
                    string tagno = provider.Tags[j].tagComment;
                    int moduleNo = -1;

                    if (TryParseModuleNo(tagno, out type, out moduleNo))
                    {
                        // Sigma tags skip the IsHarmonicTag test, so every tag whose prefix is
                        // Sigma plus the matching letter joins; with i = 1 only prefix SigmaB
                        // qualifies.
                        if (type == "Sigma" && moduleNo == i + 1)                        
                        {
                            ChannelInfo preset = provider.Tags[j].channelInfo;
                            WaveSetting wave = group.waves[position2];
                            wave.logicalChNo = preset.no;
                            wave.use = true;
                            wave.scaleMin = preset.min;
                            wave.scaleMax = preset.max;
                            wave.zoneMin = 0;
                            wave.zoneMax = 100;
                            wave.format = DigitFormat.EngineeringNotation;
                            wave.meterType = MeterType.NORMAL;
                            wave.color = GroupSetting.GetColor(position2);
                            wave.yAxis.no = (short)position2;
                            wave.yAxis.type = AxisType.Linear;
                            wave.yAxis.titleMode = TitleMode.Auto;
                            wave.yAxis.title = "";
                            wave.yAxis.tripUse[0] = true;
                            wave.yAxis.tripValue[0] = preset.max;
                            wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                            wave.yAxis.tripUse[1] = true;
                            wave.yAxis.tripValue[1] = preset.min;
                            wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                            wave.yAxis.tripUse[2] = false;
                            wave.yAxis.tripValue[2] = preset.max;
                            wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                            wave.yAxis.tripUse[3] = false;
                            wave.yAxis.tripValue[3] = preset.min;
                            wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                            wave.yAxis.frontChNo = -1;
                            wave.yAxis.gridUse = false;
                            wave.yAxis.gridValue = 1;
                            position2++;
                        }
                    }
                }
            }

            // Third pass: harmonic groups for the same valid elements, named H_Element plus the
            // element number, placed after all sigma groups.
            for (int i = 0; i < system.ElementData.Count; i++)
            {
                if (false == system.ElementData[i].IsElementValid()) { continue; }

                GroupSetting group = display.groups[position++];
                group.use = true;
                group.groupName = string.Format("H_Element{0}",i+1);
                group.zoneMode = 1;
                group.dataPerLine = 1;
                group.cursorA = -1;
                group.cursorB = -1;
                group.viewStartDataNo = 0;
                int position2 = 0;

                for (int j = 0; j < provider.TagNum; j++)
                {
                    string tagno = provider.Tags[j].tagComment;
                    int moduleNo = -1;

                    if (TryParseModuleNo(tagno, out type, out moduleNo))
                    {
                        // Both H and IH tags can land in an element's harmonic group; the element
                        // number and order checks follow in the inner condition.
                        if (type == "H" || type == "IH")
                        {
                            int temp;

                            // Drops per-order tags. For H_E1:E_5 the text after the last
                            // underscore is 5, which parses, so the tag is excluded. For H_E1:U
                            // the last underscore is the one after H, E1:U does not parse, and the
                            // tag is kept.
                            if (moduleNo == i + 1 && false == IsHarmonicTag(tagno, out temp))
                            {
                                ChannelInfo preset = provider.Tags[j].channelInfo;
                                WaveSetting wave = group.waves[position2];
                                wave.logicalChNo = preset.no;
                                wave.use = true;
                                wave.scaleMin = preset.min;
                                wave.scaleMax = preset.max;
                                wave.zoneMin = 0;
                                wave.zoneMax = 100;
                                wave.format = DigitFormat.EngineeringNotation;
                                wave.meterType = MeterType.NORMAL;
                                wave.color = GroupSetting.GetColor(position2);
                                wave.yAxis.no = (short)position2;
                                wave.yAxis.type = AxisType.Linear;
                                wave.yAxis.titleMode = TitleMode.Auto;
                                wave.yAxis.title = "";
                                wave.yAxis.tripUse[0] = true;
                                wave.yAxis.tripValue[0] = preset.max;
                                wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                                wave.yAxis.tripUse[1] = true;
                                wave.yAxis.tripValue[1] = preset.min;
                                wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                                wave.yAxis.tripUse[2] = false;
                                wave.yAxis.tripValue[2] = preset.max;
                                wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                                wave.yAxis.tripUse[3] = false;
                                wave.yAxis.tripValue[3] = preset.min;
                                wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                                wave.yAxis.frontChNo = -1;
                                wave.yAxis.gridUse = false;
                                wave.yAxis.gridValue = 1;
                                position2++;
                            }
                        }
                    }
                }
            }


            // Fourth pass: harmonic groups for valid sigma elements, named H_ followed by the
            // sigma element name.
            for (int i = 0; i < system.SigmaElementData.Count; i++)
            {
                if (!system.SigmaElementData[i].IsElementValid()){ continue; }

                GroupSetting group = display.groups[position++];
                group.use = true;
                group.groupName = "H_" + SystemElement.GetSigmaElementName(i);
                group.zoneMode = 1;
                group.dataPerLine = 1;
                group.cursorA = -1;
                group.cursorB = -1;
                group.viewStartDataNo = 0;
                int position2 = 0;

                for (int j = 0; j < provider.TagNum; j++)
                {
                    string tagno = provider.Tags[j].tagComment;
                    int moduleNo = -1;

                    if (TryParseModuleNo(tagno, out type, out moduleNo))
                    {
                        // Type H_Sigma comes only from eight-character prefixes, H_Sigma plus one
                        // letter, so H_SigmaC tags fill the group with i = 2. These tags are not
                        // filtered by IsHarmonicTag.
                        if (type == "H_Sigma" && moduleNo == i + 1)                        
                        {
                            ChannelInfo preset = provider.Tags[j].channelInfo;
                            WaveSetting wave = group.waves[position2];
                            wave.logicalChNo = preset.no;
                            wave.use = true;
                            wave.scaleMin = preset.min;
                            wave.scaleMax = preset.max;
                            wave.zoneMin = 0;
                            wave.zoneMax = 100;
                            wave.format = DigitFormat.EngineeringNotation;
                            wave.meterType = MeterType.NORMAL;
                            wave.color = GroupSetting.GetColor(position2);
                            wave.yAxis.no = (short)position2;
                            wave.yAxis.type = AxisType.Linear;
                            wave.yAxis.titleMode = TitleMode.Auto;
                            wave.yAxis.title = "";
                            wave.yAxis.tripUse[0] = true;
                            wave.yAxis.tripValue[0] = preset.max;
                            wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                            wave.yAxis.tripUse[1] = true;
                            wave.yAxis.tripValue[1] = preset.min;
                            wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                            wave.yAxis.tripUse[2] = false;
                            wave.yAxis.tripValue[2] = preset.max;
                            wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                            wave.yAxis.tripUse[3] = false;
                            wave.yAxis.tripValue[3] = preset.min;
                            wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                            wave.yAxis.frontChNo = -1;
                            wave.yAxis.gridUse = false;
                            wave.yAxis.gridValue = 1;
                            position2++;
                        }
                    }
                }
            }

            // Slots this method did not fill keep whatever the constructor and Initialize gave
            // them.
            return display;
        }


        /// <summary>
        /// 读取XML制作Group，若读取失败则采用MakeDisplaySetting
        /// </summary>
        /// <param name="isIec"></param>
        /// <param name="elements"></param>
        /// <param name="system"></param>
        /// <param name="provider"></param>
        /// <returns></returns>
        public static DisplaySetting MakeDefaultDisplaySetting(bool isIec, List<ProjectElementSetting> elements, SystemElement system, IDataProvider provider, ObservableCollection<DeviceMathSettingItem> uDefFunList = null)
        {
            // display stays null unless the template path builds it; the null check below turns a
            // missing or wrongly sized template into the tag-comment fallback.
            DisplaySetting display = null;
            try
            {
                // Entry 0 of the shared default list serves as the element template and entry 1 as
                // the sigma template, which is why exactly two entries are required.
                List<DisplaySettingGroup> defGroupList = Base.DefaultDisplaySetting.Instance.GroupList;

                if (defGroupList != null && defGroupList.Count == 2)
                {
                    display = new DisplaySetting(20, 200);
                    display.Initialize();
                    display.labelMode = LabelMode.RECORD_NAME;
                    display.timeMode = 1;
                    // Unlike the system-based overload, this path takes the alarm flag from
                    // CommonParams.
                    display.showAlarm = Base.CommonParams.ShowAlarm;
                    display.dimensionAutoConvert = true;
                    int position = 0;
                    // PreviousSigmaNo holds the wiring number of the last sigma group made, so a
                    // consecutive run of elements with the same WiringNo yields one group. With
                    // WiringNo 1, 1, 1, 0 the loop makes SigmaA in slot 0 and element group 4 in
                    // slot 1; elements two and three add nothing.
                    int PreviousSigmaNo = -1;
                    for (int i = 0; i < elements.Count; i++)
                    {
                        // A positive WiringNo ties the element to that sigma wiring, and only the
                        // first element of a consecutive run creates the group. A number that
                        // returns after a different one creates a second group.
                        if (elements[i].WiringNo > 0 && elements[i].WiringNo != PreviousSigmaNo)
                        {
                            // WiringNo is one-based: it selects SigmaElementData[WiringNo - 1] and
                            // becomes the group's letter inside CreateSigmaGroup. Wiring is cast
                            // to the osci wiring type so template items can be filtered by it.
                            CreateSigmaGroup(display.groups[position++], isIec, (MelviRix.Osci.WiringType)elements[i].Wiring, defGroupList[1], provider, elements[i].WiringNo, system.SigmaElementData[elements[i].WiringNo - 1]);
                            PreviousSigmaNo = elements[i].WiringNo;
                        }
                        else if (elements[i].WiringNo <= 0)
                        {
                            // An element without sigma wiring gets its own group, numbered by its
                            // position i in elements, not by how many groups exist so far.
                            CreateElementGroup(display.groups[position++], isIec, defGroupList[0], provider, i);
                        }
                    }
                }

                // Still null when the template list is null or does not hold exactly two groups.
                if (display == null)
                {
                    // ToList converts the optional collection to the List type the other overload
                    // takes; null is passed on as null.
                    display = MakeDisplaySetting(system, provider, uDefFunList == null ? null : uDefFunList.ToList());
                }
            }
            catch (Exception err)
            {
                // Any exception in the template path, including one from a malformed template item
                // in the group builders, throws away the partial result and rebuilds from tag
                // comments. The rebuild runs before the error text is logged.
                display = MakeDisplaySetting(system, provider, uDefFunList == null ? null : uDefFunList.ToList());

                //出错时记录日志
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, err.ToString());
            }

            return display;
        }

        /// <summary>
        /// Despite its name, this method changes no scale field. It unbinds every wave whose
        /// channel number matches no provider tag and recomputes each group's use flag.
        /// </summary>
        public static void ResetDisplaySettingScale(IDataProvider provider, DisplaySetting setting)
        {
            for (int i = 0; i < setting.groups.Length; i++)
            {
                bool groupUse = false;

                for (int j = 0; j < setting.groups[i].waves.Length; j++)
                {
                    WaveSetting wave = setting.groups[i].waves[j];
                    // GetTagInfo searches by channel number, so a wave survives only if some tag
                    // still has the same channelInfo.no.
                    var tag = GetTagInfo(provider, wave.logicalChNo);

                    if (tag == null)
                    {
                        // An unmatched wave is unbound by setting channel -1 and turning use off;
                        // its other settings stay as they were.
                        wave.logicalChNo = -1;
                        wave.use = false;
                    }
                        
                    if (tag != null)
                    {
                        // One matching wave is enough to keep the group in use, even if that
                        // wave's own use flag is already false.
                        groupUse = true;              
                    }
                }
                    
                // The flag is overwritten either way: an unused group turns on when any wave
                // matches, and a group with no match turns off.
                setting.groups[i].use = groupUse;
            }
        }

        /// <summary>
        /// 设置ElementGroup
        /// </summary>
        /// <param name="group"></param>
        /// <param name="isIec"></param>
        /// <param name="src"></param>
        /// <param name="provider"></param>
        /// <param name="eleIndex">第几个元件，例如：0,1,2</param>
        private static void CreateElementGroup(GroupSetting group, bool isIec, DisplaySettingGroup src, IDataProvider provider, int eleIndex)
        {
            // eleIndex is zero-based while names are one-based: a template group named N with
            // eleIndex 2 produces group N3.
            group.use = true;
            group.groupName = src.Name + (eleIndex + 1).ToString();
            group.zoneMode = 1;
            group.dataPerLine = 1;
            group.cursorA = -1;
            group.cursorB = -1;
            group.viewStartDataNo = 0;
            int position2 = 0;

            foreach (var item in src.ItemsList)
            {
                // In IEC mode only items flagged IsIEC are taken, otherwise only items flagged
                // IsNormal; an item with both flags appears in either mode.
                if ((isIec && item.IsIEC) || (!isIec && item.IsNormal))
                {
                    // item.Name is a format string whose {0} receives the one-based element
                    // number, so E{0}:U with eleIndex 1 looks up E2:U. Malformed braces make
                    // string.Format throw, which MakeDefaultDisplaySetting catches before falling
                    // back.
                    TagInfo tag = GetTag(provider, string.Format(item.Name, (eleIndex + 1).ToString()));

                    // Items with no matching tag comment are skipped without leaving an empty wave
                    // slot.
                    if (tag != null)
                    {
                        ChannelInfo preset = tag.channelInfo;
                        // item.IsUse becomes the wave's use flag, so a template can bind a channel
                        // to a wave that starts hidden.
                        CreateWave(group.waves[position2], preset, position2, item.IsUse);
                        position2++;
                    }
                }
            }
        }


        /// <summary>
        /// Fills one sigma group from the sigma template. Template item names describe a generic
        /// sigma built from element slots E1, E2, E3 and sigma A, and each name is rewritten to the
        /// modules of this sigma element before the tag lookup.
        /// </summary>
        private static void CreateSigmaGroup(GroupSetting group, bool isIec, MelviRix.Osci.WiringType type, DisplaySettingGroup src, IDataProvider provider, int sigmaNo, SigmaElement sigmaE)
        {
            // Turns the one-based sigma number into a letter: 1 gives A, 2 gives B, 3 gives C. The
            // letter names the group and replaces A in template names that start SigmaA or
            // H_SigmaA.
            string SigmaNoIndex = string.Format("{0}", (char)((int)'A' + sigmaNo - 1));
            group.use = true;
            group.groupName = "Sigma" + SigmaNoIndex;
            group.zoneMode = 1;
            group.dataPerLine = 1;
            group.cursorA = -1;
            group.cursorB = -1;
            group.viewStartDataNo = 0;
            int position2 = 0;

            foreach (var item in src.ItemsList)
            {
                if ((isIec && item.IsIEC) || (!isIec && item.IsNormal))
                {
                    // An item with a Type applies only to that wiring type; an item without one
                    // applies to every wiring.
                    if (item.Type.HasValue && item.Type != type)
                        continue;
                    // The prefix chain maps slots to real elements: E2 becomes E plus EBIndex+1,
                    // so with EBIndex 4 it becomes E5, and H_E1 becomes H_E plus EAIndex+1. If no
                    // prefix matches, ModuleName stays empty and the lookup key starts with the
                    // colon.
                    string ModuleName = "";
                    // The tests use ever longer Substring calls. A name that fails the earlier
                    // tests must be long enough for each later one, up to eight characters, or
                    // Substring throws and MakeDefaultDisplaySetting falls back.
                    if (item.Name.Substring(0, 2) == "E1")
                    { ModuleName = "E" + (sigmaE.EAIndex + 1); }
                    else if (item.Name.Substring(0, 2) == "E2")
                    {ModuleName = "E" + (sigmaE.EBIndex + 1);}
                    else if (item.Name.Substring(0, 2) == "E3")
                    { ModuleName = "E" + (sigmaE.ECIndex + 1); }                    
                    else if (item.Name.Substring(0, 4) == "H_E1")
                    { ModuleName = "H_E" + (sigmaE.EAIndex + 1); }
                    else if (item.Name.Substring(0, 4) == "H_E2")
                    { ModuleName = "H_E"+(sigmaE.EBIndex + 1); }
                    else if (item.Name.Substring(0, 4) == "H_E3")
                    { ModuleName = "H_E" + (sigmaE.ECIndex + 1); }
                    else if (item.Name.Substring(0, 6) == "SigmaA")
                    { ModuleName = "Sigma" + SigmaNoIndex; }
                    else if (item.Name.Substring(0, 8) == "H_SigmaA")
                    { ModuleName = "H_Sigma" + SigmaNoIndex; }
                    // The key is the rewritten module plus the text between the first and second
                    // colons of item.Name: E1:U with EAIndex 3 looks up E4:U. A name without a
                    // colon makes Split(':')[1] throw.
                    TagInfo tag = GetTag(provider, ModuleName +":"+ item.Name.Split(':')[1]);

                    if (tag != null)
                    {
                        ChannelInfo preset = tag.channelInfo;
                        CreateWave(group.waves[position2], preset, position2, item.IsUse);
                        position2++;
                    }
                }
            }
        }

        /// <summary>
        /// 设置wave
        /// </summary>
        /// <param name="wave"></param>
        /// <param name="channelSetting"></param>
        /// <param name="waveNo"></param>
        /// <param name="isUse"></param>
        private static void CreateWave(WaveSetting wave, ChannelInfo channelSetting, int waveNo , bool isUse)
        {
            // Gives the wave the same settings the builders write inline, except that use comes
            // from the caller instead of always being true.
            wave.logicalChNo = channelSetting.no;
            wave.use = isUse;
            wave.scaleMin = channelSetting.min;
            wave.scaleMax = channelSetting.max;
            wave.zoneMin = 0;
            wave.zoneMax = 100;
            wave.format = DigitFormat.EngineeringNotation;
            wave.meterType = MeterType.NORMAL;
            // waveNo sets both colour and y-axis number, so callers pass their slot counter, not a
            // channel number.
            wave.color = GroupSetting.GetColor(waveNo);
            wave.yAxis.no = (short)waveNo;
            wave.yAxis.type = AxisType.Linear;
            wave.yAxis.titleMode = TitleMode.Auto;
            wave.yAxis.title = "";
            wave.yAxis.tripUse[0] = true;
            wave.yAxis.tripValue[0] = channelSetting.max;
            wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
            wave.yAxis.tripUse[1] = true;
            wave.yAxis.tripValue[1] = channelSetting.min;
            wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
            wave.yAxis.tripUse[2] = false;
            wave.yAxis.tripValue[2] = channelSetting.max;
            wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
            wave.yAxis.tripUse[3] = false;
            wave.yAxis.tripValue[3] = channelSetting.min;
            wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
            wave.yAxis.frontChNo = -1;
            wave.yAxis.gridUse = false;
            wave.yAxis.gridValue = 1;
        }
        
        /// <summary>
        /// 相同信道名称的tag
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private static TagInfo GetTag(IDataProvider provider, string name)
        {
            // Returns the first tag whose comment equals name exactly, using the ordinal,
            // case-sensitive string comparison. Returns null when provider is null, name is empty,
            // or nothing matches.
            TagInfo tag = null;

            if (provider != null)
            {
                if (name.Length > 0)
                {
                    tag = provider.Tags.Find(new Predicate<TagInfo>(t => t.tagComment == name));
                }
                else
                {
                    tag = null;
                }
            }
            
            return tag;
        }

        /// <summary>
        /// 根据最新的设置，制作DisplaySetting
        /// </summary>
        /// <param name="functionSet"></param>
        /// <param name="provider"></param>
        /// <returns></returns>
        public static DisplaySetting MakeDisplaySetting(FunctionSettingDataModel functionSet, IDataProvider provider)
        {
            // Builds from the current function settings instead of the system model: normal
            // groups, then harmonic groups, then at most one Math group, all sharing one position
            // counter.
            DisplaySetting display = new DisplaySetting(20, 200);
            display.Initialize();
            display.labelMode = LabelMode.RECORD_NAME;
            display.timeMode = 1;
            display.showAlarm = Base.CommonParams.ShowAlarm;
            display.dimensionAutoConvert = true;

            // Both group lists must be non-null because their Count is read directly; the
            // user-defined list may be null, in which case no Math group is made.
            ObservableCollection<NormalGroupDataModel> listNG = functionSet.ListNormalGroup;
            ObservableCollection<HarmonicGroupDataModel> listHG = functionSet.ListHarmonicGroup;
            ObservableCollection<DeviceMathSettingItem> listDefFun = functionSet.ListUserDefFun;

            int position = 0;
            string type = "";
            // nSigmaGroup holds the index of the first sigma group in the list being built, used
            // to turn list positions into sigma letters. -1 means "not yet seen".
            int nSigmaGroup = -1;

            for (int i = 0; i < listNG.Count; i++)
            {
                // Check for Sigma group for the 1st encounter
                if (listNG[i].GroupName.Length == 6 && listNG[i].GroupName.Substring(0, 5) == "Sigma" && nSigmaGroup < 0)
                {
                    // The first sigma index is recorded before the recording check below, so a
                    // sigma group that records nothing still counts toward the offset used by
                    // later sigma groups.
                    nSigmaGroup = i;
                }

                // A group becomes a display group only if at least one of its functions is
                // recorded; otherwise position does not move.
                bool isNormal = false;

                foreach (NormalFunctionDataModel func in listNG[i].FunctionList)
                {
                    if (func.IsRecord)
                    {
                        isNormal = true;
                        break;
                    }
                }

                if (isNormal)
                {
                    GroupSetting group = display.groups[position++];
                    group.use = true;
                    group.groupName = listNG[i].GroupName;
                    group.zoneMode = 1;
                    group.dataPerLine = 1;
                    group.cursorA = -1;
                    group.cursorB = -1;
                    group.viewStartDataNo = 0;
                    int position2 = 0;

                    for (int j = 0; j < provider.TagNum; j++)
                    {
                        string tagno = provider.Tags[j].tagComment;
                        int moduleNo = -1;

                        if (TryParseModuleNo(tagno, out type, out moduleNo))
                        {
                            // && binds tighter than ||, giving two alternatives. A two-character
                            // name takes E tags numbered by list position i+1. A six-character
                            // name takes Sigma tags numbered i - nSigmaGroup + 1. With E1, E2, E3,
                            // SigmaA, SigmaB, nSigmaGroup is 3 and SigmaB at i = 4 takes number 2,
                            // letter B.
                            if (listNG[i].GroupName.Length == 2 && type == "E" && moduleNo == i + 1 ||
                                listNG[i].GroupName.Length == 6 && type == "Sigma" && moduleNo == i - nSigmaGroup + 1)
                            {
                                isNormal = true;

                                ChannelInfo preset = provider.Tags[j].channelInfo;
                                WaveSetting wave = group.waves[position2];
                                wave.logicalChNo = preset.no;
                                wave.use = true;
                                wave.scaleMin = preset.min;
                                wave.scaleMax = preset.max;
                                wave.zoneMin = 0;
                                wave.zoneMax = 100;
                                wave.format = DigitFormat.EngineeringNotation;
                                wave.meterType = MeterType.NORMAL;
                                wave.color = GroupSetting.GetColor(position2);
                                wave.yAxis.no = (short)position2;
                                wave.yAxis.type = AxisType.Linear;
                                wave.yAxis.titleMode = TitleMode.Auto;
                                wave.yAxis.title = "";
                                wave.yAxis.tripUse[0] = true;
                                wave.yAxis.tripValue[0] = preset.max;
                                wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                                wave.yAxis.tripUse[1] = true;
                                wave.yAxis.tripValue[1] = preset.min;
                                wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                                wave.yAxis.tripUse[2] = false;
                                wave.yAxis.tripValue[2] = preset.max;
                                wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                                wave.yAxis.tripUse[3] = false;
                                wave.yAxis.tripValue[3] = preset.min;
                                wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                                wave.yAxis.frontChNo = -1;
                                wave.yAxis.gridUse = false;
                                wave.yAxis.gridValue = 1;
                                position2++;
                            }
                        }
                    }
                }
            }

            // The harmonic list computes its own sigma offset, so the marker is cleared before
            // that list is scanned.
            nSigmaGroup = -1;

            for (int i = 0; i < listHG.Count; i++)
            {
                // Check for Sigma group for the 1st encounter
                if (listHG[i].GroupName.Length == 6 && listHG[i].GroupName.Substring(0, 5) == "Sigma" && nSigmaGroup < 0)
                {
                    nSigmaGroup = i;
                }

                bool isHarmonic = false;

                foreach (HarmonicFunctionDataModel func in listHG[i].FunctionList)
                {
                    // Only recorded functions that are not multiple count; a group whose recorded
                    // functions are all multiple gets no harmonic display group.
                    if (!func.IsMultiple && func.IsRecord)
                    {
                        isHarmonic = true;
                        break;
                    }
                }

                if (isHarmonic)
                {
                    GroupSetting group = display.groups[position++];
                    group.use = true;
                    // The function-set group name is prefixed with H_, so a group named E1 is
                    // shown as H_E1.
                    group.groupName = "H_" + listHG[i].GroupName;
                    group.zoneMode = 1;
                    group.dataPerLine = 1;
                    group.cursorA = -1;
                    group.cursorB = -1;
                    group.viewStartDataNo = 0;
                    int position2 = 0;

                    for (int j = 0; j < provider.TagNum; j++)
                    {
                        string tagno = provider.Tags[j].tagComment;
                        int moduleNo = -1;

                        if (TryParseModuleNo(tagno, out type, out moduleNo))
                        {
                            // Element groups match only H tags here, not IH tags as the
                            // system-based overload does; sigma groups use H_Sigma tags with the
                            // same list offset as the normal pass.
                            if (listHG[i].GroupName.Length == 2 && type == "H" && moduleNo == i + 1 ||
                                listHG[i].GroupName.Length == 6 && type == "H_Sigma" && moduleNo == i - nSigmaGroup + 1)
                            {
                                int temp;

                                // Per-order tags are left out: with H_E1:E_5 the trailing 5 parses
                                // and the tag is dropped, while H_E1:U stays.
                                if (false == IsHarmonicTag(tagno, out temp))
                                {
                                    isHarmonic = true;

                                    ChannelInfo preset = provider.Tags[j].channelInfo;
                                    WaveSetting wave = group.waves[position2];
                                    wave.logicalChNo = preset.no;
                                    wave.use = true;
                                    wave.scaleMin = preset.min;
                                    wave.scaleMax = preset.max;
                                    wave.zoneMin = 0;
                                    wave.zoneMax = 100;
                                    wave.format = DigitFormat.EngineeringNotation;
                                    wave.meterType = MeterType.NORMAL;
                                    wave.color = GroupSetting.GetColor(position2);
                                    wave.yAxis.no = (short)position2;
                                    wave.yAxis.type = AxisType.Linear;
                                    wave.yAxis.titleMode = TitleMode.Auto;
                                    wave.yAxis.title = "";
                                    wave.yAxis.tripUse[0] = true;
                                    wave.yAxis.tripValue[0] = preset.max;
                                    wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                                    wave.yAxis.tripUse[1] = true;
                                    wave.yAxis.tripValue[1] = preset.min;
                                    wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                                    wave.yAxis.tripUse[2] = false;
                                    wave.yAxis.tripValue[2] = preset.max;
                                    wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                                    wave.yAxis.tripUse[3] = false;
                                    wave.yAxis.tripValue[3] = preset.min;
                                    wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                                    wave.yAxis.frontChNo = -1;
                                    wave.yAxis.gridUse = false;
                                    wave.yAxis.gridValue = 1;
                                    position2++;
                                }
                            }
                        }
                    }
                }
            }

            if (listDefFun != null)
            {
                // Only user functions that are used, recorded and have a non-empty expression get
                // waves; if none qualify, no Math group is created and position is unchanged.
                List<DeviceMathSettingItem> listUserDef = listDefFun.Where(c => c.IsUsed == true && c.Record == true && !string.IsNullOrEmpty(c.Expression)).ToList();

                if (listUserDef.Count > 0)
                {
                    GroupSetting group = display.groups[position++];
                    group.use = true;
                    group.groupName = "Math";
                    group.zoneMode = 1;
                    group.dataPerLine = 1;
                    group.cursorA = -1;
                    group.cursorB = -1;
                    group.viewStartDataNo = 0;
                    int position2 = 0;

                    // Waves follow the order of listUserDef, not provider order, and each function
                    // adds at most one wave.
                    for (int i = 0; i < listUserDef.Count; i++)
                    {
                        for (int j = 0; j < provider.TagNum; j++)
                        {
                            // Math tags are matched on tagNo, not tagComment. Every tagNo scanned
                            // must contain a colon: without one, IndexOf returns -1 and
                            // Substring(0, -1) throws.
                            string tagno = provider.Tags[j].tagNo;
                            string tagChannelNo = tagno.Substring(tagno.IndexOf(":") + 1);
                            type = tagno.Substring(0, tagno.IndexOf(":"));

                            // For tagNo M:3 the type is M and the channel part is 3, which must
                            // equal the function's TagNo string exactly.
                            if (type == "M" && tagChannelNo == listUserDef[i].TagNo)
                            {
                                ChannelInfo preset = provider.Tags[j].channelInfo;
                                WaveSetting wave = group.waves[position2];
                                wave.logicalChNo = preset.no;
                                wave.use = true;
                                wave.scaleMin = preset.min;
                                wave.scaleMax = preset.max;
                                wave.zoneMin = 0;
                                wave.zoneMax = 100;
                                wave.format = DigitFormat.EngineeringNotation;
                                wave.meterType = MeterType.NORMAL;
                                wave.color = GroupSetting.GetColor(position2);
                                wave.yAxis.no = (short)position2;
                                wave.yAxis.type = AxisType.Linear;
                                wave.yAxis.titleMode = TitleMode.Auto;
                                wave.yAxis.title = "";
                                wave.yAxis.tripUse[0] = true;
                                wave.yAxis.tripValue[0] = preset.max;
                                wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                                wave.yAxis.tripUse[1] = true;
                                wave.yAxis.tripValue[1] = preset.min;
                                wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                                wave.yAxis.tripUse[2] = false;
                                wave.yAxis.tripValue[2] = preset.max;
                                wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                                wave.yAxis.tripUse[3] = false;
                                wave.yAxis.tripValue[3] = preset.min;
                                wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                                wave.yAxis.frontChNo = -1;
                                wave.yAxis.gridUse = false;
                                wave.yAxis.gridValue = 1;
                                position2++;
                                // Stops the scan at the first matching tag so the next user
                                // function starts a fresh scan.
                                break;
                            }
                        }
                    }
                }
            }

            return display;
        }

        /// <summary>
        /// 根据实时记录数据生成DisplaySetting
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="disp"></param>
        /// <returns></returns>
        public static DisplaySetting MakeRecDisplaySetting(IDataProvider provider, DisplaySetting disp)
        {
            // Rebuilds an existing setting against the current provider. Header fields come from
            // disp, each group keeps only waves whose channel the provider still has, and groups
            // left with none are dropped.
            DisplaySetting display = new DisplaySetting(20, 200);
            display.Initialize();
            display.labelMode = disp.labelMode;
            display.timeMode = disp.timeMode;
            display.showAlarm = disp.showAlarm;
            display.dimensionAutoConvert = disp.dimensionAutoConvert;//设置与实时记录波形监控中的同步;

            int iGroup = 0;
            for (int i = 0; i < disp.groups.Count(); i++)
            {
                bool bHas = false;
                int wPos = 0;
                GroupSetting grp = disp.groups[i];
                // A new GroupSetting is made for every source group and nothing in disp is
                // written, so the source setting stays unchanged.
                GroupSetting grpNew = new GroupSetting(200);
                // Header fields, including use, are copied as they are, so a disabled group stays
                // disabled even when its waves survive.
                grpNew.use = grp.use;
                grpNew.groupName = grp.groupName;
                grpNew.zoneMode = grp.zoneMode;
                grpNew.dataPerLine = grp.dataPerLine;
                grpNew.cursorA = grp.cursorA;
                grpNew.cursorB = grp.cursorB;
                grpNew.viewStartDataNo = grp.viewStartDataNo;

                for (int j = 0; j < grp.waves.Count(); j++)
                {
                    WaveSetting wav = grp.waves[j];
                    // A wave is kept only if some provider tag has its logicalChNo; unmatched
                    // waves are dropped and the kept ones move up.
                    var tag = DisplaySettingHelper.GetTagInfo(provider, wav.logicalChNo);
                    if (tag != null)
                    {
                        bHas = true;
                        // Kept waves are packed from slot 0: with source channels 5, 9 and 7 and
                        // no tag for 9, channel 5 lands in slot 0 and channel 7 in slot 1.
                        WaveSetting wavNew = grpNew.waves[wPos];
                        // index and y-axis number are reset to the new slot, while colour and
                        // every other field are copied, so a moved wave keeps its old colour.
                        wavNew.index = (short)wPos;
                        wavNew.logicalChNo = wav.logicalChNo;
                        wavNew.use = wav.use;
                        wavNew.scaleMin = wav.scaleMin;
                        wavNew.scaleMax = wav.scaleMax;
                        wavNew.zoneMin = wav.zoneMin;
                        wavNew.zoneMax = wav.zoneMax;
                        wavNew.format = wav.format;
                        wavNew.meterType = wav.meterType;
                        wavNew.color = wav.color;
                        //y-axis
                        wavNew.yAxis.no = (Int16)wPos;
                        wavNew.yAxis.type = wav.yAxis.type;
                        wavNew.yAxis.titleMode = wav.yAxis.titleMode;
                        wavNew.yAxis.title = wav.yAxis.title;
                        wavNew.yAxis.tripUse[0] = wav.yAxis.tripUse[0];
                        wavNew.yAxis.tripValue[0] = wav.yAxis.tripValue[0];
                        wavNew.yAxis.tripColor[0] = wav.yAxis.tripColor[0];
                        wavNew.yAxis.tripUse[1] = wav.yAxis.tripUse[1];
                        wavNew.yAxis.tripValue[1] = wav.yAxis.tripValue[1];
                        wavNew.yAxis.tripColor[1] = wav.yAxis.tripColor[1];
                        wavNew.yAxis.tripUse[2] = wav.yAxis.tripUse[2];
                        wavNew.yAxis.tripValue[2] = wav.yAxis.tripValue[2];
                        wavNew.yAxis.tripColor[2] = wav.yAxis.tripColor[2];
                        wavNew.yAxis.tripUse[3] = wav.yAxis.tripUse[3];
                        wavNew.yAxis.tripValue[3] = wav.yAxis.tripValue[3];
                        wavNew.yAxis.tripColor[3] = wav.yAxis.tripColor[3];
                        wavNew.yAxis.frontChNo = wav.yAxis.frontChNo;
                        wavNew.yAxis.gridUse = wav.yAxis.gridUse;
                        wavNew.yAxis.gridValue = wav.yAxis.gridValue;

                        wPos++;
                    }
                }
                // Slots after the last kept wave, up to the source group's wave count, only get
                // their index set to their slot number.
                for (; wPos < grp.waves.Count(); wPos++)
                    grpNew.waves[wPos].index = (short)wPos;
                // Only groups with a kept wave are stored, at the next free slot iGroup, so
                // dropped groups leave no gap and later groups shift forward.
                if (bHas)
                {
                    display.groups[iGroup] = grpNew;
                    iGroup++;
                }
            }
            return display;
        }

        /// <summary>
        /// 根据最新的设置，制作谐波-间谐波 DisplaySetting
        /// </summary>
        /// <param name="functionSet"></param>
        /// <param name="provider"></param>
        /// <returns></returns>
        public static DisplaySetting MakeHFDisplaySetting(FunctionSettingDataModel functionSet, IDataProvider provider)
        {
            // maxGroupCount equals the first constructor argument below and is checked before each
            // group slot is taken.
            int maxGroupCount = 20;
            string type = null;

            DisplaySetting display = new DisplaySetting(20, 200);
            display.Initialize();
            display.labelMode = LabelMode.RECORD_NAME;
            display.timeMode = 1;
            display.showAlarm = Base.CommonParams.ShowAlarm;
            display.dimensionAutoConvert = true;

            // Only harmonic groups are read. Each recorded HF function makes its own display
            // group, so one harmonic group can yield several.
            ObservableCollection<HarmonicGroupDataModel> listHG = functionSet.ListHarmonicGroup;

            int position = 0;

            for (int i = 0; i < listHG.Count; i++)
            {
                foreach (HarmonicFunctionDataModel func in listHG[i].FunctionList)
                {
                    if (func.IsHFItem && func.IsRecord)
                    {
                        // HF1 ~ 5
                        string strHFGrp = "HF" + func.FunName.Substring(3, 1);

                        if (func.FunName.Substring(6, 1) == "t")
                        {
                            strHFGrp += "t";

                            // 3sec Flicker
                            if (func.FunName.Substring(3, 1) == "U")
                            {
                                strHFGrp += "3s";
                            }
                            else
                            {
                                strHFGrp += "1.5s";
                            }
                        }

                        // Once every slot is taken the method returns at once, so later functions
                        // and groups are not shown.
                        if (position >= maxGroupCount) return display;

                        GroupSetting group = display.groups[position++];
                        group.use = true;
                        // The group name is the harmonic group name followed by the HF suffix.
                        group.groupName = listHG[i].GroupName + strHFGrp;
                        group.zoneMode = 1;
                        group.dataPerLine = 1;
                        group.cursorA = -1;
                        group.cursorB = -1;
                        group.viewStartDataNo = 0;

                        int position2 = 0;

                        for (int j = 0; j < provider.TagNum; j++)
                        {
                            string tagno = provider.Tags[j].tagComment;
                            int moduleNo = -1;

                            if (TryParseModuleNo(tagno, out type, out moduleNo))
                            {
                                // Only two-character group names get waves, matched by list
                                // position i+1; groups with other name lengths are still created
                                // but stay without waves.
                                if (listHG[i].GroupName.Length == 2 && type == strHFGrp && moduleNo == i + 1)
                                {
                                    ChannelInfo preset = provider.Tags[j].channelInfo;
                                    WaveSetting wave = group.waves[position2];
                                    wave.logicalChNo = preset.no;
                                    wave.use = true;
                                    wave.scaleMin = preset.min;
                                    wave.scaleMax = preset.max;
                                    wave.zoneMin = 0;
                                    wave.zoneMax = 100;
                                    wave.format = DigitFormat.EngineeringNotation;
                                    wave.meterType = MeterType.NORMAL;
                                    wave.color = GroupSetting.GetColor(position2);
                                    wave.yAxis.no = (short)position2;
                                    wave.yAxis.type = AxisType.Linear;
                                    wave.yAxis.titleMode = TitleMode.Auto;
                                    wave.yAxis.title = "";
                                    wave.yAxis.tripUse[0] = true;
                                    wave.yAxis.tripValue[0] = preset.max;
                                    wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                                    wave.yAxis.tripUse[1] = true;
                                    wave.yAxis.tripValue[1] = preset.min;
                                    wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                                    wave.yAxis.tripUse[2] = false;
                                    wave.yAxis.tripValue[2] = preset.max;
                                    wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                                    wave.yAxis.tripUse[3] = false;
                                    wave.yAxis.tripValue[3] = preset.min;
                                    wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                                    wave.yAxis.frontChNo = -1;
                                    wave.yAxis.gridUse = false;
                                    wave.yAxis.gridValue = 1;
                                    position2++;
                                    // At most DataHelper.NUM_WavePerGroup waves per group; further
                                    // matching tags are ignored.
                                    if (position2 >= DataHelper.NUM_WavePerGroup)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return display;
        }


        /// <summary>
        /// 所有瞬时闪变值合并为一个Group
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public static DisplaySetting MakePinstDisplaySetting(IDataProvider provider)
        {
            // One group that takes the provider's tags in order, with no filtering by type; alarms
            // are turned off.
            DisplaySetting display = new DisplaySetting(1, 50);
            display.Initialize();
            display.labelMode = LabelMode.RECORD_NAME;
            display.timeMode = 1;
            display.showAlarm = false;
            display.dimensionAutoConvert = true;

            GroupSetting group = display.groups[0];
            group.use = true;
            group.groupName = "瞬时闪变";
            group.zoneMode = 1;
            group.dataPerLine = 1;
            group.cursorA = -1;
            group.cursorB = -1;
            group.viewStartDataNo = 0;

            int position2 = 0;

            // Every tag becomes a wave until DataHelper.NUM_WavePerGroup waves are placed; later
            // tags are left out.
            for (int j = 0; j < provider.TagNum; j++)
            {
                ChannelInfo preset = provider.Tags[j].channelInfo;
                WaveSetting wave = group.waves[position2];
                wave.logicalChNo = preset.no;
                wave.use = true;
                wave.scaleMin = preset.min;
                wave.scaleMax = preset.max;
                wave.zoneMin = 0;
                wave.zoneMax = 100;
                wave.format = DigitFormat.EngineeringNotation;
                wave.meterType = MeterType.NORMAL;
                wave.color = GroupSetting.GetColor(position2);
                wave.yAxis.no = (short)position2;
                wave.yAxis.type = AxisType.Linear;
                wave.yAxis.titleMode = TitleMode.Auto;
                wave.yAxis.title = "";
                wave.yAxis.tripUse[0] = true;
                wave.yAxis.tripValue[0] = preset.max;
                wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                wave.yAxis.tripUse[1] = true;
                wave.yAxis.tripValue[1] = preset.min;
                wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                wave.yAxis.tripUse[2] = false;
                wave.yAxis.tripValue[2] = preset.max;
                wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                wave.yAxis.tripUse[3] = false;
                wave.yAxis.tripValue[3] = preset.min;
                wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                wave.yAxis.frontChNo = -1;
                wave.yAxis.gridUse = false;
                wave.yAxis.gridValue = 1;
                position2++;
                if (position2 >= DataHelper.NUM_WavePerGroup)
                {
                    break;
                }
            }

            return display;
        }

        /// <summary>
        /// Splits the part of a tag comment before its first colon into a module type and number.
        /// Branch order matters: the H_Sigma test must run before the general H_ test, which would
        /// also accept an H_ prefix. On failure the outputs can still be partly set, so callers act
        /// only on a true result.
        /// </summary>
        private static bool TryParseModuleNo(string tagNo, out string moduleType, out int moduleNo)
        {
            bool isSuccess = false;

            moduleNo = -1;
            moduleType = "";

            // Comments of three characters or fewer are rejected, as are those whose colon is
            // missing or in first place.
            if (tagNo.Length > 3)
            {
                int pos = tagNo.IndexOf(':');
                if (pos > 0)
                {
                    string prefix = tagNo.Substring(0, pos);

                    // Sigma Ex: H_SigmaA1:
                    if (prefix.Length == 8 && prefix[0] == 'H' && prefix[1] == '_' && prefix.Substring(2, 5) == "Sigma")
                    {
                        // The number is the letter after H_Sigma counted from A: H_SigmaA gives 1,
                        // H_SigmaC gives 3.
                        moduleType = "H_Sigma";
                        moduleNo = (int)prefix[7] - (int)'A' + 1;
                        isSuccess = true;
                    }

                    // Sigma Ex: SigmaA1:
                    else if (prefix.Length == 6 && prefix.Substring(0, 5) == "Sigma")
                    {
                        moduleType = "Sigma";
                        // The sixth character gives the number: SigmaB gives 2.
                        moduleNo = (int)prefix[5] - (int)'A' + 1;
                        isSuccess = true;
                    }

                    // 间谐波 Ex: IH_E1_5:
                    else if (prefix.Length >= 5 && prefix[0] == 'I' && prefix[1]=='H' && prefix[2]=='_' && prefix[3]=='E')
                    {
                        // The text from index 4 to the colon must parse as an integer: prefix
                        // IH_E12 gives 12. A failed parse leaves moduleNo at 0.
                        moduleType = "IH";
                        isSuccess = int.TryParse(prefix.Substring(4, prefix.Length - 4), out moduleNo);
                    }
                    //谐波-间谐波100-199次
                    else if (prefix.Length == 5 && prefix[0] == 'H' && prefix[1] == 'F' && prefix[2] == '_' && prefix[3] == 'E')
                    {
                        // The type comes from characters of the whole comment: index 6, the first
                        // after the colon, picks U or I, and a t at index 9 adds the suffix. The
                        // comment needs at least ten characters or Substring throws.
                        if (tagNo.Substring(6, 1) == "U")
                        {
                            moduleType = "HFU";

                            if (tagNo.Substring(9, 1) == "t")
                            {
                                moduleType = "HFUt3s";
                            }
                        }
                        else
                        {
                            moduleType = "HFI";

                            if (tagNo.Substring(9, 1) == "t")
                            {
                                moduleType = "HFIt1.5s";
                            }
                        }

                        // Exactly one digit follows HF_E, because the prefix is five characters
                        // long: HF_E3 gives 3.
                        isSuccess = int.TryParse(prefix.Substring(4, 1), out moduleNo);
                    }

                    // 谐波 Ex: H_E1:
                    else if (prefix.Length >= 4 && prefix[0] == 'H' && prefix[1] == '_')
                    {
                        // The character at index 2 is not checked; the digits after it must parse,
                        // so H_E4 gives 4.
                        moduleType = "H";
                        isSuccess = int.TryParse(prefix.Substring(3, prefix.Length - 3), out moduleNo);
                    }
                    
                    // Ex: E1:
                    else if (prefix.Length >= 2 && prefix[0] == 'E')
                    {
                        // Everything after the leading E must parse: E12 gives 12, while E1a
                        // fails.
                        moduleType = "E";
                        isSuccess = int.TryParse(prefix.Substring(1, prefix.Length - 1), out moduleNo);
                    }
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Reports whether a comment starting with H or IH ends, after its last underscore, in an
        /// integer, which marks a per-order tag. harmonicTimes receives that order, or 0 when it
        /// does not parse.
        /// </summary>
        private static bool IsHarmonicTag(string tagNo, out int harmonicTimes)
        {
            bool isSuccess = false;
            harmonicTimes = 0;

            if (tagNo.Length > 2 && tagNo[0] == 'H')
            {
                // 谐波简易模式 Ex: H_E1:E_5
                int pos = tagNo.LastIndexOf('_');
                // For H_E1:E_5 the last underscore precedes 5, so harmonicTimes is 5 and the
                // result is true. For H_E1:U the last underscore is at index 1 and E1:U does not
                // parse, so the result is false.
                isSuccess = int.TryParse(tagNo.Substring(pos + 1), out harmonicTimes);
            }

            // The two tests cannot both apply because the first character differs; a comment
            // starting with anything else returns false.
            if (tagNo.Length > 3 && tagNo[0] == 'I' && tagNo[1] == 'H')
            {
                // 间谐波简易模式 Ex: IH_E1_5
                int pos = tagNo.LastIndexOf('_');
                isSuccess = int.TryParse(tagNo.Substring(pos + 1), out harmonicTimes);
            }

            return isSuccess;
        }

        /// <summary>
        /// 相同逻辑通道号的tag
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="logicNo"></param>
        /// <returns></returns>
        private static TagInfo GetTagInfo(IDataProvider provider, long logicNo)
        {
            // Returns the first tag whose channel number equals logicNo, or null when none does;
            // MakeRecDisplaySetting and ResetDisplaySettingScale use this to decide which waves
            // survive.
            return provider.Tags.Find(new Predicate<TagInfo>(t => t.channelInfo.no == logicNo));
        }        
    }
}
