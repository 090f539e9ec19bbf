using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Logic;
using System.Collections.Generic;
using System.Windows;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Test Work Panel for Performance Test
    /// </summary>
    public interface IWorkPanel
    {
        void Open();

        void Close();
        
        /// <summary>
        /// panelEvent is optional; a panel set up without it has no handler to report events to.
        /// </summary>
        void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null);

        bool IsSupportedNodeType(long nodeType);

        bool IsSupportedPanelMode(WorkPanelMode mode);

        bool IsSupportedSubType(string subType);

        bool CanClose();
    }

    /// <summary>
    /// What param holds depends on eventType.
    /// </summary>
    public delegate void PanelEventHandler(object sender, WorkPanelEventType eventType, object param);

    public enum WorkPanelEventType
    {
        None = 0,
        Close = 1,
        CreateSave = 2,
        EditSave = 3,
        OpenNode = 4,
        SelectNode = 5,
        TraversalNode = 6,
        UpdateData = 7,
        /// <summary>
        /// Values from 100 up are for user-defined events, apart from the built-in ones below.
        /// </summary>
        UserDefine = 100,
        /// <summary>A copy of the active node was made (param: the new Node). The client handles it; no panel raises it.</summary>
        CloneCreated = 101,
        /// <summary>A node was created under the active one (param: the new Node). The client handles it; no panel raises it.</summary>
        SubDataCreated = 102,
        /// <summary>A test result is ready for the report (param: a JToken with 测试类型 and 相对位置). The client handles it; no panel raises it.</summary>
        TestResultReady = 103,
    }

    /// <summary>
    /// Values are single bits so modes can be combined; All is 15, the OR of Create, View, Edit and
    /// Work.
    /// </summary>
    public enum WorkPanelMode
    {
        None = 0,
        Create = 1,
        View = 2,
        Edit = 4,
        Work = 8,
        All = 15,
    }

    public interface IBusyIndicator
    {
        void ShowBusyIndicator();

        void HideBusyIndicator();

        void ShowProgressIndicator(string tip);

        void HideProgressIndicator();

        void UpdateProgressIndicator(int progress, string tip = "");
    }
}
