/*
 * Holds the data model for a temperature-rise test panel. Setting exposes the base class's Node as
 * a TestSetting. The constructor stores an owner name that only this class can change afterwards.
 */
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using MelviRix.Message;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Math;
using MelviRix.Monitor;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace MelviRix.Test.Panel
{
    class WorkPanelTempUpTestDataModel : WorkPanelDataModel
    {
        public TestSetting Setting
        {
            // The as cast yields null whenever Node is not a TestSetting, so callers must handle a
            // null Setting.
            get { return Node as TestSetting; }
        }

        public string OwnerName
        {
            get;
            private set;
        }
        public WorkPanelTempUpTestDataModel(IServerDataModel serverDataModel, Node node, List<MelviRix.Test.Base.Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            OwnerName = ownerName;
        }
    }
}
