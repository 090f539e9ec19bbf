/*
 * Handles the main window's commands for the test tree. These cover creating a project by copying
 * another project and its tests, adding or copying a single test, and viewing, editing, deleting
 * or sorting nodes. They also drive the active test panel's start, stop, pause, resume, cancel and
 * export operations and save project reports. Most handlers act on the shared activeNode and
 * activeSubNodes selection and on workPanelSelector.ActivePanel, which they type-check against
 * ITestRunner, ITestRecoverable or IExportTrendImage before calling it. Copy flows load a source
 * setting, reset its identity, owner and run fields, save it to get a new ID, reload it to attach
 * display settings, then refresh the navigator and call OnEdit. Multi-test auto start chains runs
 * through the runner's AutoStartNext callback, a waiting dialog and autoTestTimer, whose tick
 * calls OnAutoStartMultiTest again.
 */
using CustomWindow;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Editor;
using MelviRix.Test.Navigation;
using MelviRix.Test.Panel;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace IxvoTro
{
    public partial class MainWindow : CustomWindow.EssentialWindow, IBusyIndicator
    {
        /*******************************************************
         * Private methods
         *******************************************************/

        /// <summary>
        /// Project 생성 From 처리
        /// </summary>
        private void OnCreateProjectFrom(object sender, RoutedEventArgs e)
        {
            // The panel is built around activeNode, and the dialog starts with OK disabled. Only
            // the SelectedNodeChanged handler below can enable it, so the user cannot confirm
            // before choosing a project.
            CreateProjectFromPanel panel = new CreateProjectFromPanel(activeNode);
            CustomDialog dlg = new CustomDialog(this, Resource.IDS_NewProject, true, panel, null);
            bool? result;
            bool executed = false;
            long projectID = -1;
            string projectName = null;

            dlg.Width = 450;
            dlg.Height = 530;
            dlg.SetEnable(false);

            panel.SelectedNodeChanged = (object s, EventArgs arg) => 
            {
                // OK is enabled only while the selected project ID is above zero. Selecting a
                // non-project entry that reports zero or -1 disables it again.
                dlg.SetEnable(panel.GetSelectedProjectID() > 0);
            };

            result = dlg.ShowDialog();
            // A null dialog result counts as not confirmed, the same as false.
            executed = result != null && (bool)result;
            // The selection is read even when the dialog was cancelled, but it is only used when
            // executed is true.
            projectID = panel.GetSelectedProjectID();
            projectName = panel.GetSelectedProjectName();
            if (executed && projectID > 0)
            {
                TestSetting setting;

                // The source project's setting object is reused as the new project's setting.
                // Setting ID to -1 and reparenting it under activeNode makes SaveTestSetting store
                // it as a new record, whose ID comes back in newProjectID.
                if (LoadTestSetting(projectID, out setting) && setting != null)
                {
                    string testName = projectName;
                    // When activeSubNodes is null, no unique name is generated and the order
                    // number stays 0.
                    long testOrderNo = 0;
                    if(activeSubNodes != null)
                        GenerateUniqueName(projectName, activeSubNodes, out testName, out testOrderNo);

                    setting.ID = -1;
                    setting.ParentID = activeNode.RefID;
                    setting.ParentType = activeNode.Type;
                    setting.CreateTime = DateTime.Now;
                    setting.UpdateTime = DateTime.Now;
                    setting.OwnerID = TestServerDataModel.DataModel.CurrentUser.ID;
                    setting.OrderNo = testOrderNo;
                    long newProjectID = -1;
                    if (SaveTestSetting(setting, out newProjectID) && newProjectID > 0)
                    {
                        List<Node> srcProjectList = null;
                        // The child nodes are requested with setting.RefID before the setting
                        // variable is reassigned by the reload below.
                        ErrorCode errCode = TestServiceExecutor.Execute((client) =>
                            {
                                client.GetSubNodes(setting.RefID, out srcProjectList);
                            }
                        );

                        // Reloading the saved project supplies the RefID that becomes the parent
                        // of each copied test. If either the reload or the service call fails, no
                        // tests are copied and the navigator is not refreshed, although the new
                        // project record is already saved.
                        if (LoadTestSetting(newProjectID, out setting) && errCode == ErrorCode.Success)
                        {
                            // Copying stops at the first test that fails, and tests copied before
                            // it stay saved. A null child list copies nothing.
                            for(int i=0; srcProjectList != null && i < srcProjectList.Count; i++)
                            {
                                if(CreateTestFromCopiedTest(setting.RefID, srcProjectList[i].ID, srcProjectList[i].Name) == false)
                                    break;
                            }
    
                            // The parent is reloaded first so the new project appears in the tree;
                            // it is then selected and opened for editing through OnEdit.
                            navigator.ReloadDataModel(activeNode.Type, activeNode.ID);
                            navigator.UpdateDataModel(setting.Type, newProjectID, false, "Home");
                            OnEdit(this, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies one test under projectID and returns false if loading the source or saving the
        /// copy fails. The testID parameter is reused as the out target for the new test's ID.
        /// Display settings are attached only when the source had them and the saved copy reloads.
        /// </summary>
        private bool CreateTestFromCopiedTest(long projectID, long testID, string testName)
        {
            bool result = false;
            TestSetting newSetting = null;
            DisplaySetting newDispSetting = null;
            if (CopyTestInfoToTestSetting(testID, out newSetting, out newDispSetting))
            {
                // Clears identity, owner, timing and run status so the copy is stored as a fresh,
                // unrun test; StartTime and EndTime use DateTime.MinValue as their reset value.
                newSetting.ID = -1;
                newSetting.ParentID = projectID;
                newSetting.CreateTime = DateTime.Now;
                newSetting.UpdateTime = DateTime.Now;
                newSetting.OwnerID = TestServerDataModel.DataModel.CurrentUser.ID;
                newSetting.StartTime = DateTime.MinValue;
                newSetting.EndTime = DateTime.MinValue;
                newSetting.Status = TestRunStatus.None;
                result = true;
            }

            if (result)
                result = SaveTestSetting(newSetting, out testID);

            // The copy is reloaded after saving so the display settings attach to the stored
            // record with its new ID rather than to the unsaved object.
            if (result && newDispSetting != null && LoadTestSetting(testID, out newSetting))
                CloneObject.SaveDisplaySetting(newSetting, newDispSetting);

            return result;
        }

        /// <summary>
        /// 시험추가 버튼 처리
        /// </summary>
        private void OnCreateTest(object sender, RoutedEventArgs e)
        {
            // Add mode: the panel offers test types and no source test is required.
            CreateTest(false);
        }

        /// <summary>
        /// 시험복사 버튼 처리
        /// </summary>
        private void OnCreateTestFrom(object sender, RoutedEventArgs e)
        {
            // Copy mode: the panel also requires a source test, and the dialog is always shown.
            CreateTest(true);
        }
        
        /// <summary>
        /// 시험 추가/시험복사
        /// </summary>
        /// <param name="createFrom"></param>
        private void CreateTest(bool createFrom)
        {
            // The cast requires activeNode to be a TestNode; its InnerName is passed to the panel
            // and later joined into the new test's parameters.
            string innerName = ((TestNode)activeNode).InnerName;
            CreateTestPanel panel = new CreateTestPanel(innerName, activeNode, createFrom, workPanelSelector);
            bool openDlg = true;
            // The dialog is skipped only in add mode when the panel has a single test type. In
            // that case openDlg stays true and the test is created from whatever the panel reports
            // without user input.
            if (panel.TestTypeNum > 1 || createFrom)
            {
                CustomDialog dlg = new CustomDialog(this, Resource.IDS_NewTest, true, panel, null);

                dlg.Width = 450;
                // The dialog is 638 high in copy mode and 108 in add mode.
                dlg.Height = (createFrom ? 638 : 108);
                dlg.SetEnable(true);

                panel.SelectedNodeChanged = (object s, EventArgs arg) =>
                {
                    // In add mode OK is always enabled; in copy mode it needs a selected source
                    // test with an ID above zero.
                    dlg.SetEnable(!createFrom || panel.GetSelectedTestID() > 0);
                };

                bool? result = dlg.ShowDialog();
                openDlg = (result != null && (bool)result);
            }

            if (openDlg)
            {
                string testName;
                bool isTestSelectorUse;
                JToken testInfo;
                TestSetting newSetting = null;
                long newID = -1;
                long sourceID = -1;
                // sourceID comes back above zero only when a source test was chosen to copy from.
                // Everything below runs only when this call returns true.
                isTestSelectorUse = panel.GetSelectedTestInfo(out testName, out testInfo, out sourceID);

                if (isTestSelectorUse)
                {
                    string orgTestName = testName;
                    // In the English UI the base name is always "NewTest" instead of the panel's
                    // test name. GenerateUniqueName then adjusts it against the siblings in
                    // activeSubNodes and supplies the order number.
                    if (SystemSetting.Setting.GetSystemLanguage() == SystemLanguage.English)
                        orgTestName = "NewTest";
                    string name = orgTestName;

                    long testOrderNo = 0;
                    if (activeSubNodes != null)
                        GenerateUniqueName(orgTestName, activeSubNodes, out name, out testOrderNo);
                    // The type string read from testInfo becomes the node's type argument and is
                    // compared with "TempUpTestSetting" below.
                    string type = testInfo["类名"].ToString();

                    TestSetting parentSetting = null;
                    // The parent's setting is needed for its Ext05 value. If it fails to load,
                    // result is false and the error at the end is shown.
                    bool result = LoadTestSetting(activeNode.ID, out parentSetting);
                    if (result)
                    {
                        // innerParam joins three parts (parent Ext05, innerName, testName),
                        // whereas the copy path's InnerName below joins only the last two.
                        string innerParam = TestSetting.JoinSettingParam(new string[] { parentSetting.Ext05, innerName, testName });
                        Node node = CreateTestNode((long)NodeType.Test, name, innerParam, type, "", "", testOrderNo);

                        bool isEditable = false;
                        // The editable flag is optional; when the key is absent the test is
                        // treated as not editable.
                        if (testInfo["创建编辑"] != null)
                        {
                            isEditable = Extensions.Value<bool>(testInfo["创建编辑"]);
                        }

                        // A new test with no source that is editable or of type TempUpTestSetting
                        // is not saved here. The work panel opens in Create mode with the unsaved
                        // node, and result stays true, so no error is shown.
                        if (sourceID <= 0 && (isEditable || type == "TempUpTestSetting"))
                            workPanelSelector.ShowPanel(TestServerDataModel.DataModel, node, null, WorkPanelMode.Create);
                        else
                        {
                            DisplaySetting displaySetting = null;
                            if (sourceID > 0)
                            {
                                if (CopyTestInfoToTestSetting(sourceID, out newSetting, out displaySetting))
                                {
                                    // The same reset as CreateTestFromCopiedTest, but type,
                                    // parent, owner, class name and order number are taken from
                                    // the freshly built node instead of the source.
                                    newSetting.ID = -1;
                                    newSetting.Type = node.Type;
                                    newSetting.ParentID = node.ParentID;
                                    newSetting.ParentType = node.ParentType;
                                    newSetting.CreateTime = DateTime.Now;
                                    newSetting.UpdateTime = DateTime.Now;
                                    newSetting.OwnerID = node.OwnerID;

                                    newSetting.ClassName = ((TestNode)node).ClassName;
                                    newSetting.InnerName = TestSetting.JoinSettingParam(new string[] { innerName, testName });
                                    newSetting.OrderNo = node.OrderNo;
                                    newSetting.StartTime = DateTime.MinValue;
                                    newSetting.EndTime = DateTime.MinValue;
                                    newSetting.Status = TestRunStatus.None;

                                    if (activeSubNodes != null)
                                    {
                                        // The copy's name is regenerated from the source test's
                                        // name, replacing the name chosen earlier from the panel.
                                        // Ext05 is built afterwards so its path ends with this
                                        // final name.
                                        GenerateUniqueName(newSetting.Name, activeSubNodes, out name, out testOrderNo);
                                        newSetting.Name = name;
                                    }
                                    newSetting.Ext05 = TestSetting.JoinSettingParam(new string[] { parentSetting.Ext05, newSetting.Name });
                                }
                                else
                                    result = false;
                            }
                            else
                            {
                                // Without a source test, the setting is built from testInfo and
                                // the parent setting instead of being cloned.
                                result = CreateTestSetting(node, testInfo, parentSetting, out newSetting);
                            }

                            if (result)
                                result = SaveTestSetting(newSetting, out newID);

                            if (result)
                            {
                                // displaySetting is non-null only on the copy path. It is attached
                                // after reloading so it binds to the saved record with newID.
                                if (displaySetting != null && LoadTestSetting(newID, out newSetting))
                                {
                                    CloneObject.SaveDisplaySetting(newSetting, displaySetting);
                                }    
                                
                                // Same refresh order as project creation: reload the parent,
                                // select the new test, open it in Edit mode.
                                navigator.ReloadDataModel(activeNode.Type, activeNode.ID);
                                navigator.UpdateDataModel(node.Type, newID, false, "Home");
                                OnEdit(this, null);
                            }
                        }
                    }
                    // Any failure (parent load, source copy, setting build or save) ends here with
                    // a DBSaveFailed error; nothing is rolled back.
                    if(result == false)
                    {
                        MessageDialog.ShowError(this, ErrorCode.DBSaveFailed, "");
                    }
                }
            }
        }

        /// <summary>
        /// Both out values are null when the source cannot be loaded. Otherwise dst is the
        /// CloneTest result and dispSetting is whatever CloneObject.LoadDisplaySetting yields,
        /// which the callers still check for null.
        /// </summary>
        private bool CopyTestInfoToTestSetting(long srcTestID, out TestSetting dst, out DisplaySetting dispSetting)
        {
            bool result = false;
            TestSetting src;
            dst = null;
            dispSetting = null;
            if (LoadTestSetting(srcTestID, out src) && src != null)
            {
                dst = src.CloneTest();
                CloneObject.LoadDisplaySetting(src, out dispSetting);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Unlike CopyTestInfoToTestSetting, this fills an existing dst instead of creating one and
        /// replaces only its Groups and ExtSetting. Groups go through GetBytes and ToObject, so dst
        /// gets an object rebuilt from the byte form rather than src's reference.
        /// </summary>
        private bool CopyGroupInfoToTestSetting(long srcTestID, TestSetting dst, out DisplaySetting dispSetting)
        {
            bool result = false;
            TestSetting src;
            dispSetting = null;
            if (LoadTestSetting(srcTestID, out src) && src != null)
            {
                byte[] groupBytes = TestGroupSetting.GetBytes(src.Groups);
                dst.Groups = TestGroupSetting.ToObject(groupBytes);
                // A new array of the same length is allocated and filled, so dst and src do not
                // share one ExtSetting array.
                dst.ExtSetting = new byte[src.ExtSetting.Length];
                System.Array.Copy(src.ExtSetting, dst.ExtSetting, src.ExtSetting.Length);
                CloneObject.LoadDisplaySetting(src, out dispSetting);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// 시험 보기
        /// </summary>
        private void OnView(object sender, RoutedEventArgs e)
        {
            bool result = true;
            // A panel that refuses CanClose blocks switching. The user gets ConfirmTestWorking and
            // the current panel stays open.
            if(workPanelSelector.ActivePanel != null)
            {
                result = workPanelSelector.ActivePanel.CanClose();
            }
            if(result == false)
            {
                MessageDialog.ShowMessage(this, MessageCode.ConfirmTestWorking);
                return;
            }

            workPanelSelector.ShowPanel(TestServerDataModel.DataModel, activeNode, activeSubNodes, WorkPanelMode.View);
            // When a test node is shown in View mode, the test tab is hidden and the cancel and
            // stop buttons are disabled.
            if(activeNode.Type == (long)NodeType.Test)
            {
                TabTest.Visibility = Visibility.Collapsed;
                ButtonCancelTest.IsEnabled  = false;
                ButtonStopTest.IsEnabled = false;
             }
		}

        /// <summary>
        /// 시험 편집 버튼 처리
        /// </summary>
        private void OnEdit(object sender, RoutedEventArgs e)
        {
            // The same close guard as OnView. The create flows also end by calling this, so a
            // newly created node opens in Edit mode only if the current panel agrees to close.
            bool result = true;
            if (workPanelSelector.ActivePanel != null)
            {
                result = workPanelSelector.ActivePanel.CanClose();
            }
            if (result == false)
            {
                MessageDialog.ShowMessage(this, MessageCode.ConfirmTestWorking);
                return;
            }

            workPanelSelector.ShowPanel(TestServerDataModel.DataModel, activeNode, activeSubNodes, WorkPanelMode.Edit);
        }

        /// <summary>
        /// 시험 삭제 버튼 처리
        /// </summary>
        private void OnDelete(object sender, RoutedEventArgs e)
        {
            // Node types with a handler from GetNodeHandler take precedence over the built-in
            // cases below. Handler, device, bench, user and role deletions refresh their lists
            // through LoadNewestData; test, folder and project deletions do not call it here.
            if (GetNodeHandler(activeNode.Type) != null)
            {
                if (MessageDialog.ShowWarning(this, WarningCode.ConfirmDeleteNodeItem, activeNode.Name))
                {
                    DeleteCustomItem();
                    LoadNewestData((NodeType)activeNode.Type);
                }
            }
            else if(activeNode.Type == (long)NodeType.Test)
            {
                if (MessageDialog.ShowWarning(this, WarningCode.ConfirmDeleteTest, activeNode.Name))
                    DeleteTest();
            }
			else
            {
                // Node types not listed here are ignored, and no confirmation is shown for them.
                switch (activeNode.Type)
                {
                    case (long)NodeType.ProjectSubFolder:
                    if (MessageDialog.ShowWarning(this, WarningCode.ConfirmDeleteDirectory, activeNode.Name))
                            DeleteDir();
                        break;
                    case (long)NodeType.Project:
                        if (MessageDialog.ShowWarning(this, WarningCode.ConfirmDeleteProject, activeNode.Name))
                            DeleteProject();
                        break;
                    case (long)NodeType.Device:
                        if (MessageDialog.ShowWarning(this, WarningCode.ConfirmDeleteDevice, activeNode.Name))
                        {
                            DeleteDevice();
                            LoadNewestData((NodeType)activeNode.Type);
                        }
                        break;
                    case (long)NodeType.Bench:
                        if (MessageDialog.ShowWarning(this, WarningCode.ConfirmDeleteBench, activeNode.Name))
                        {
                            DeleteBench();
                            LoadNewestData((NodeType)activeNode.Type);
                        }
                        break;
                    case (long)NodeType.User:
                        if (MessageDialog.ShowWarning(this, WarningCode.ConfirmDeleteUser, activeNode.Name))
                        {
                            DeleteUser();
                            LoadNewestData((NodeType)activeNode.Type);
                        }
                        break;
                    case (long)NodeType.Role:
                        if (MessageDialog.ShowWarning(this, WarningCode.ConfirmDeleteRole, activeNode.Name))
                        {
                            DeleteRole();
                            LoadNewestData((NodeType)activeNode.Type);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Project/Directory 정렬
        /// </summary>
        private void OnSort(object sender, RoutedEventArgs e)
        {
            ErrorCode errorCode;
            List<Node> childNodeList = null;

            // errorCode is set inside the callback but then overwritten by the value Execute
            // returns, which is what the check below uses.
            errorCode = TestServiceExecutor.Execute((client) =>
            {
                errorCode = client.GetSubNodes(activeNode.RefID, out childNodeList);
                if (errorCode == ErrorCode.Success && childNodeList.Count > 0)
                {
                    // Children are ordered by Name with string.CompareTo, which is
                    // culture-sensitive, and then numbered from zero. For example, names B, A, C
                    // become A=0, B=1, C=2. Updating stops at the first failed UpdateNode, leaving
                    // earlier nodes already renumbered.
                    childNodeList.Sort((a, b) => a.Name.CompareTo(b.Name));
                    for (int i = 0; i < childNodeList.Count && errorCode == ErrorCode.Success; i++)
                    {
                        childNodeList[i].OrderNo = i;
                        errorCode = client.UpdateNode(childNodeList[i]);
                    }
                }
            });

            if (errorCode == ErrorCode.Success)
                navigator.UpdateDataModel(activeNode.Type, activeNode.ID, true, "Home");
        }

        /// <summary>
        /// 시험 시작 버튼 처리
        /// </summary>
        private void OnStartTest(object sender, RoutedEventArgs e)
        {
            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
            {
                ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
                // A plain start clears AutoStartNext so that no follow-up callback is registered
                // with the runner.
                runner.AutoStartNext = null;
                ErrorCode errorCode = runner.Start();
                if (errorCode != ErrorCode.Success)
                    MessageDialog.ShowError(this, errorCode);
            }
        }

        private void OnAutoStartSingleTest(object sender, RoutedEventArgs e)
        {
            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
            {
                ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
                // Unlike OnStartTest, a non-null callback is installed, but it does nothing when
                // invoked, so no next test is chained.
                runner.AutoStartNext = (s, arg) => { };
                ErrorCode errorCode = runner.Start();
                if (errorCode != ErrorCode.Success)
                    MessageDialog.ShowError(this, errorCode);
            }
		}

        /// <summary>
        /// 자동 시험 시작
        /// </summary>
        private void OnAutoStartMultiTest(object sender, RoutedEventArgs e)
        {
            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
            {
                ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
                // The callback first clears itself so it fires once per start.
                // OnAutoStartMultiTest, called again from the timer, installs a fresh one for the
                // next test.
                runner.AutoStartNext = (s, arg) =>
                {
                    runner.AutoStartNext = null;

                    NavigationItemDataModel currentItem = navigator.SelectedItem;
                    NavigationItemDataModel parentItem = currentItem.Parent;
                    NavigationItemDataModel nextTest = null;

                    // 현재 시험의 위치 찾기
                    int currentIndex = 0;
                    // Finds the current node among the parent's children. If it is not found,
                    // currentIndex stays 0 and the search below starts at index 1.
                    for (int i = 0; i < parentItem.ChildNodeList.Count; i++)
                    {
                        if (parentItem.ChildNodeList[i] == currentItem.Node)
                        {
                            currentIndex = i;
                            break;
                        }
                    }

                    // 다음 생성 상태의 시험 찾기
                    for (int i = currentIndex + 1; i < parentItem.ChildNodeList.Count; i++)
                    {
                        // The first later sibling whose status counts as created is chosen, and
                        // earlier or already-run siblings are skipped. For example, with children
                        // [current, finished, created], the third is chosen.
                        NavigationItemDataModel item = parentItem.Children[i];
                        if (TestRunnerStatusHelper.IsTestCreated(((TestNode)item.Node).Status))
                        {
                            nextTest = item;
                            break;
                        }
                    }

                    // When no later created test exists, the chain ends here with no dialog and no
                    // timer.
                    if (nextTest != null)
                    {
                        // The work is queued on the window's dispatcher at ContextIdle priority,
                        // so it runs on the UI thread after higher-priority pending work.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Closes any open CustomDialog windows from index 2 onward, except
                            // this window and the two loading windows.
                            for (int i = 2; i < Application.Current.Windows.Count; i++)
                            {
                                Window wnd = Application.Current.Windows[i];
                                if (wnd != this && wnd != loadingWaitWnd && wnd != loadingProgressWnd && wnd is CustomDialog)
                                    wnd.Close();
                            }

                            // Selecting the next test in the navigator makes it the active node
                            // and panel that the next OnAutoStartMultiTest call will start.
                            navigator.UpdateDataModel(nextTest.Node.Type, nextTest.Node.ID, false, "Home");

                            ScriptMessageDialog msgDlg = new ScriptMessageDialog();
                            // Resets the wait state that autoTestTimer_Tick reads: the display
                            // time, all three button flags and the elapsed counter. The window is
                            // disabled until the tick handler re-enables it, and the timer starts
                            // after msgDlg.ShowDialog returns.
                            autoTestWaitingMsg.showTime = autoTestWaitTimeSec;
                            autoTestWaitingMsg.okButtonClicked = false;
                            autoTestWaitingMsg.cancelButtonClicked = false;
                            autoTestWaitingMsg.closeButtonClicked = false;
                            autoTestWaitingSec = 0;
                            IsEnabled = false;
                            msgDlg.ShowDialog(this, autoTestWaitingMsg);
                            autoTestTimer.Start();
                        }), DispatcherPriority.ContextIdle);
                    }
                };

                ErrorCode errorCode = runner.Start();
                if (errorCode != ErrorCode.Success)
                    MessageDialog.ShowError(this, errorCode);
            }
		}

        /// <summary>
        /// Each tick adds one to autoTestWaitingSec. For example, with autoTestWaitTimeSec at 5,
        /// the fifth tick stops the timer, re-enables the window and starts the selected test,
        /// unless OK ends the wait sooner. Cancel ends the chain instead, and closeButtonClicked is
        /// not checked here.
        /// </summary>
        private void autoTestTimer_Tick(object sender, EventArgs e)
        {
            autoTestWaitingSec++;
            if (autoTestWaitingSec >= autoTestWaitTimeSec || autoTestWaitingMsg.okButtonClicked)
            {
                autoTestTimer.Stop();
                IsEnabled = true;
                OnAutoStartMultiTest(sender, null);
            }
            else if (autoTestWaitingMsg.cancelButtonClicked)
            {
                IsEnabled = true;
                autoTestTimer.Stop();
            }
        }

        /// <summary>
        /// 시험 중지 버튼 처리
        /// </summary>
        private void OnStopTest(object sender, RoutedEventArgs e)
        {
            // Stop asks for confirmation first. AutoStartNext is cleared only when Stop succeeds.
            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
            {
                if (MessageDialog.ShowMessageWithConfirm(this, MessageCode.ConfirmTestIsRunning))
                {
                    ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
                    ErrorCode errorCode = runner.Stop();
                    if (errorCode == ErrorCode.Success)
                    {
                        runner.AutoStartNext = null;
                    }
                    else
                        MessageDialog.ShowError(this, errorCode);
                }
            }
        }

        private void OnPauseTest(object sender, RoutedEventArgs e)
        {
            // Pausing requires an ITestRecoverable panel, confirmation and CanPause. If CanPause
            // is false, nothing happens and no message is shown.
            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRecoverable)
            {
                if (MessageDialog.ShowMessageWithConfirm(this, MessageCode.ConfirmTestIsPausing))
                {
                    ITestRecoverable runner = workPanelSelector.ActivePanel as ITestRecoverable;
                    if(runner.CanPause())
                    {
                        ErrorCode errorCode = runner.Pause();
                        if (errorCode != ErrorCode.Success)
                            MessageDialog.ShowError(this, errorCode);
                    }
                }
            }
        }

        private void OnResumeTest(object sender, RoutedEventArgs e)
        {
            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRecoverable)
            {
                ITestRecoverable runner = workPanelSelector.ActivePanel as ITestRecoverable;
                // Resume is gated by the same CanPause check as pause, with no confirmation.
                if (runner.CanPause())
                {
                    ErrorCode errorCode = runner.Resume();
                    if (errorCode != ErrorCode.Success)
                        MessageDialog.ShowError(this, errorCode);
                }
            }
        }

        /// <summary>
        /// 시험 취소 버튼 처리
        /// </summary>
        private void OnCancelTest(object sender, RoutedEventArgs e)
        {
            // Cancel mirrors stop: it asks for confirmation, and AutoStartNext is cleared only
            // when Cancel succeeds.
            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
            {
                if (MessageDialog.ShowMessageWithConfirm(this, MessageCode.ConfirmTestIsCanceling))
                {
                    ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
                    ErrorCode errorCode = runner.Cancel();
                    if (errorCode == ErrorCode.Success)
                    {
                        runner.AutoStartNext = null;
                    }
                    else
                        MessageDialog.ShowError(this, errorCode);
                }
            }
        }

        /// <summary>
        /// Binary 파일로 내보내기
        /// </summary>
        private void OnExportBinary(object sender, RoutedEventArgs e)
        {
            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
            {
                ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
                // Binary export is offered only after the runner's status counts as finished;
                // otherwise the command does nothing.
                if (TestRunnerStatusHelper.IsTestFinished(runner.GetStatus()))
                {
                    System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();

                    dlg.Filter = Resource.IDS_DAQTestFileFilter;
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        runner.ExportBinary(dlg.FileName);
                    }
                }
            }
        }

        /// <summary>
        /// CSV 파일로 내보내기
        /// </summary>
        private void OnExportCSV(object sender, RoutedEventArgs e)
        {
            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
            {
                CSVOutputPanel panel = new CSVOutputPanel();
                CustomDialog dlg;
                bool? result;

                // The CSV panel opens with these defaults: the full range, a skip count of 0 and a
                // step of 1.
                panel.AllDataRange = true;
                panel.SkipDataNum = 0;
                panel.StepDataNum = 1;

                // The dialog is owned by Application.Current.MainWindow rather than by this
                // window.
                dlg = new CustomDialog(Application.Current.MainWindow, Resource.IDS_CSVExportSetting, true, panel, null);
                dlg.Width = 400;
                dlg.Height = 200;

                result = dlg.ShowDialog();
                if (result != null && (bool)result)
                {
                    ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
                    System.Windows.Forms.SaveFileDialog sdlg = new System.Windows.Forms.SaveFileDialog();

                    sdlg.Filter = Resource.IDS_CSVFileFilter;
                    if (sdlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        CSVExportSetting setting = new CSVExportSetting();
                        setting.exportPath = sdlg.FileName;
                        setting.exportFileHeader = true;
                        // Only CursorDataRange sets the range option in the export settings;
                        // AllDataRange is not copied into them.
                        setting.isCursorData = panel.CursorDataRange;
                        setting.skipDataNum = panel.SkipDataNum;
                        setting.stepDataNum = panel.StepDataNum;

                        int alarmMode = 0;
                        // Alarm export is on only when the ExportCSVAlarm app setting parses as 1.
                        // A missing or non-numeric value leaves alarmMode at 0.
                        int.TryParse(ConfigurationManager.AppSettings["ExportCSVAlarm"], out alarmMode);
                        setting.exportAlarm = (alarmMode == 1);

                        runner.ExportCSV(setting);
                    }
                }
            }
        }

        /// <summary>
        /// Trend를 Bitmap으로 내보내기
        /// </summary>
        private void OnExportBmp(object sender, RoutedEventArgs e)
        {
            // The as-cast yields null when ActivePanel is null or not a runner, so the null check
            // guards both cases.
            ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
            if (runner != null && runner is IExportTrendImage)
            {
                System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();


                dlg.Filter = Resource.IDS_BmpFileFilter;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ((IExportTrendImage)runner).ExportTrendImage(dlg.FileName, false);
                }
            }
        }

        /// <summary>
        /// 확대 Trend 이미지 파일로 결과 Export
        /// </summary>
        private void OnExportRangeBmp(object sender, RoutedEventArgs e)
        {
            ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
            if (runner != null && runner is IExportTrendImage)
            {
                System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();


                // Identical to OnExportBmp except that ExportTrendImage receives true instead of
                // false.
                dlg.Filter = Resource.IDS_BmpFileFilter;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ((IExportTrendImage)runner).ExportTrendImage(dlg.FileName, true);
                }
            }
        }

        /// <summary>
        /// 통계 처리 명령 처리
        /// </summary>
        private void OnExecStatistic(object sender, RoutedEventArgs e)
        {
            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
            {
                ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
                // No status check is made here; any ITestRunner panel is asked to build
                // statistics.
                runner.MakeStatistic();
            }
        }

        /// <summary>
        /// 확대 구간 수식 처리 명령 처리
        /// </summary>
        private void OnExecRangeMath(object sender, RoutedEventArgs e)
        {
            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
            {
                ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
                // As with statistics, the range math request goes to any ITestRunner panel without
                // a status check.
                runner.MakeRangeMath();
            }
        }

        /// <summary>
        /// Project 실시간 모니터 기록지 처리
        /// </summary>
        private void OnMakeProjectReport(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();

            dlg.Filter = Resource.IDS_ReportFileFilter;
            dlg.FileName = "ProjectReport";
            bool result = dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK;
            string fileName = dlg.FileName;
            // The format follows the chosen extension: ".pdf" in any case gives PDF, and any other
            // extension, or none, gives Word. The extension is computed even when the dialog was
            // cancelled, but it is used only when result is true.
            string extension = Path.GetExtension(fileName).ToUpper();

            DocKind kind = (extension == ".PDF" ? DocKind.PDF : DocKind.Word);
            if (result)
                MakeProjectReportAsync(TemplateKind.Report, fileName, kind);
        }

        /// <summary>
        /// Project 기록지 처리
        /// </summary>
        private void OnMakeProjectRecord(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();

            dlg.Filter = Resource.IDS_ReportFileFilter;
            dlg.FileName = "ProjectReport";
            bool result = dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK;
            string fileName = dlg.FileName;
            string extension = Path.GetExtension(fileName).ToUpper();

            DocKind kind = (extension == ".PDF" ? DocKind.PDF : DocKind.Word);
            // Same flow as OnMakeProjectReport, using the Record template instead of Report.
            if (result)
                MakeProjectReportAsync(TemplateKind.Record, fileName, kind);
        }
    }
}
