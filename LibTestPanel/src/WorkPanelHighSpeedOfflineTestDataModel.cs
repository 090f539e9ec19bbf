/*
 * Binding model for the panel: it passes the server model, node and mode to WorkPanelDataModel and
 * adds the owner name that the panel's Setup looked up. Setting views Node as a TestSetting and
 * yields null when Node is not one.
 */
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System.Collections.Generic;
using System.Configuration;

namespace MelviRix.Test.Panel
{
    class WorkPanelHighSpeedOfflineTestDataModel : WorkPanelDataModel
    {
        /// <summary>
        /// 获取试验测试设置
        /// </summary>
        public TestSetting Setting
        {
            get
            {
                return Node as TestSetting;
            }
        }
        /// <summary>
        /// 所有者名称
        /// </summary>
        public string OwnerName
        {
            get;
            private set;
        }
        
        public WorkPanelHighSpeedOfflineTestDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            OwnerName = ownerName;
        }
    }
}
