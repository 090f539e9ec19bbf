/*
 * Declares the shared types for channel setting panels. A change callback passes the channel and,
 * optionally, the next one. A relation enum mirrors the one in MelviRix.Osci. IChannelSettingPanel
 * is the interface for panels that hold a group's channels: it adds and removes channels, looks
 * them up by terminal or channel ID, and converts between the panel frame and a TestGroupSetting.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using MelviRix.Message;
using MelviRix.Test.Condition;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    using ChannelList = List<TestChannelSetting>;

    /// <summary>
    /// nextChannel defaults to null, so handlers must accept a call that has no following channel.
    /// </summary>
    public delegate void ChannelItemChangedEventHandler(object sender, TestChannelSetting channel, TestChannelSetting nextChannel = null);

    /// <summary>
    /// Same names and values as MelviRix.Osci.ChannelRelationType but a separate type, so
    /// converting between them needs a cast through int.
    /// </summary>
    public enum ChannelRelationType
    {
        None = 0,
        I1 = 1,
        I2 = 2,
        I3 = 3,
        I4 = 4,
        I5 = 5,
        I6 = 6,
        I7 = 7,
        I8 = 8,
        I9 = 9,
        I10 = 10,
        I11 = 11,
        I12 = 12,
        U1 = 13,
        U2 = 14,
        U3 = 15,
        U4 = 16,
        U5 = 17,
        U6 = 18,
        U7 = 19,
        U8 = 20,
        U9 = 21,
        U10 = 22,
        U11 = 23,
        U12 = 24,
    }

    /// <summary>
    /// ChannelAdded and ChannelRemoved are settable delegates that the panel invokes; assigning one
    /// replaces any earlier handler.
    /// </summary>
    public interface IChannelSettingPanel
    {
        ChannelItemChangedEventHandler ChannelAdded { get; set; }

        ChannelItemChangedEventHandler ChannelRemoved { get; set; }

        int ChannelNum { get; }

        string GroupName { get; set; }

        void Initialize();

        void EnablePanel(bool enable);

        /// <summary>
        /// The server data model is passed with each channel so the panel can resolve names and
        /// resources for it.
        /// </summary>
        void AddChannel(TestChannelSetting testChannelSetting, IServerDataModel serverDataModel);

        void RemoveSelectedChannels();

        void RemoveAllChannels();

        string GetChannelName(int channelIndex);

        bool ContainTermial(long termialID);

        bool ContainChannel(long channelID);

        /// <summary>
        /// Both conversions report success as a bool instead of throwing.
        /// </summary>
        bool ConvertDataToFrame(TestGroupSetting setting);

        bool ConvertFrameToData(TestGroupSetting setting);
    }
}
