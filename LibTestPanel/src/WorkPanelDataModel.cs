/*
 * Holds the node, server data model and panel mode shared by the work panels, and turns the mode
 * into button visibility, editability and a localized title. Create and Edit show OK/Cancel and
 * allow editing, while View shows Close; any other mode shows neither button and is read-only.
 * WorkPanelDeviceDataModel adds device-specific flags and an owner name on top. The constructors
 * set every value and the setters are private, so the flags stay fixed for the life of one
 * instance.
 */
using MelviRix.Test.Base;
using System.ComponentModel;
using System.Windows;

namespace MelviRix.Test.Panel
{
    /*
     * WorkPanel 공통 데이터 모델
     */
    public class WorkPanelDataModel
    {
        public Node Node { get; private set; }
        public IServerDataModel ServerDataModel { get; private set; }
        public WorkPanelMode PanelMode { get; private set; }
        public Visibility IsOkCancelButtonVisible
        {
            get
            {
                if (PanelMode == WorkPanelMode.Create || PanelMode == WorkPanelMode.Edit)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        public Visibility IsCloseButtonVisible
        {
            get
            {
                if (PanelMode == WorkPanelMode.View)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public bool IsEditable
        {
            get
            {
                return PanelMode == WorkPanelMode.Create || PanelMode == WorkPanelMode.Edit;
            }
        }
        public bool ReadOnly
        {
            get { return !IsEditable; }
        }

        public string PanelTitle
        {
            get
            {
                // A new ResourceManager is created on each read, and any mode other than Create or
                // Edit uses the View title.
                System.Resources.ResourceManager Res = new System.Resources.ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
                string strTitle = "";

                if (PanelMode == WorkPanelMode.Create)
                    strTitle = Res.GetString("IDS_New");
                else if (PanelMode == WorkPanelMode.Edit)
                    strTitle = Res.GetString("IDS_Edit");
                else if (PanelMode == WorkPanelMode.View)
                    strTitle = Res.GetString("IDS_View");
                else
                    strTitle = Res.GetString("IDS_View");

                // The node type's localized name is appended only when both a server data model
                // and a node exist, so an instance built by the second constructor gets the mode
                // word alone. For English the name is joined without a space; other languages put
                // a space between them.
                if ((ServerDataModel != null) && (Node != null))
                {
                    if (SystemSetting.Setting.GetSystemLanguage() == SystemLanguage.English)
                        strTitle += ServerDataModel.GetStringRes((int)Node.Type, SystemSetting.Setting.GetSystemLCID());
                    else
                        strTitle += " " + ServerDataModel.GetStringRes((int)Node.Type, SystemSetting.Setting.GetSystemLCID());
                }

                return strTitle;
            }
        }

        public WorkPanelDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
        {
            ServerDataModel = serverDataModel;
            Node = node;
            PanelMode = mode;
        }

        public WorkPanelDataModel(Node node, WorkPanelMode mode)
        {
            // With no server data model, PanelTitle cannot look up the node type name.
            ServerDataModel = null;
            Node = node;
            PanelMode = mode;
        }

    }


    /*
     * Device 데이터 모델
     */
    class WorkPanelDeviceDataModel : WorkPanelDataModel
    {
        public string OwnerName { get; private set; }
        public Visibility IsUpdateSaveButtonVisible
        {
            get
            {
                // Update/Save appears only when editing an existing device, not when creating one.
                if (PanelMode == WorkPanelMode.Edit)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public bool IsDeviceTypeEnable
        {
            get
            {
                // The device type can be chosen only while creating; in Edit it stays fixed.
                return PanelMode == WorkPanelMode.Create;
            }
        }
        
        public WorkPanelDeviceDataModel(IServerDataModel serverDataModel, Node node, System.Collections.Generic.List<Node> subNodes, WorkPanelMode mode, string ownerName) : 
            base(serverDataModel, node, mode)
        {
            OwnerName = ownerName;           
        }
    }
}
