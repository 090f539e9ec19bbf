/*
 * Turns each incoming request block into calls on a test-service client or, for stored data, a
 * file-service client. It returns a reply block with the same function code and request number
 * plus an error code and a localized message. DispatchBlock switches on the block's function code
 * and passes the block, usually with its typed parameter, to one handler. Each handler runs its
 * calls through the shared executor, writes the results into that same parameter object and
 * attaches it to the reply. Login opens the executor and file-service connections and Logout
 * closes them, so the other requests depend on a prior login. Report and CSV export also write
 * setting files beside the data file and start a separate converter process.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

using MelviRix.Data.Provider;
using MelviRix.FileService;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Packet;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.TestServer;

using EventLogEntryType = MelviRix.Log.EventLogEntryType;


namespace MelviRix.Packet
{
    /// <summary>
    /// Holds the state of one client connection: the client ID, the logged-in user name, the test
    /// server address read from configuration, and the executor that every test-service call passes
    /// through. The handler methods are protected, so requests come in through DispatchBlock.
    /// </summary>
    public class FuncHandler
    {
        /// <summary>
        /// Set only by a successful Login, to the name the client sent; Logout does not clear it.
        /// </summary>
        public string UserName { get; private set; }
        /// <summary>
        /// Stays the Guid.Empty string until a Connect request arrives; DispatchBlock writes it
        /// into its log lines.
        /// </summary>
        public string ClientID { get; private set; }
        /// <summary>
        /// Raised through OnTestServerFatalError, with this handler as sender and null args, when
        /// the executor reports a fatal error after a successful login.
        /// </summary>
        public EventHandler TestServerFatalErrorEvent;
        /// <summary>
        /// Called once per Connect; its result becomes the reconnected flag in the reply, and when
        /// nothing is attached the flag is false.
        /// </summary>
        public Func<bool> HandlerConnectedEvent;
        /// <summary>
        /// Passed as the lcid argument to every directory, node and role lookup in this class.
        /// </summary>
        private const long lcid = 1033;

        /// <summary>
        /// These three initial values are replaced in the constructor, which writes all three
        /// through GetDAQTestConfig's out parameters; the host name then comes only from
        /// configuration.
        /// </summary>
        private string testServerHostName = "localhost";
        private ushort testServerPortNo = 6000;
        private ushort fileServerPortNo = 6001;
        /// <summary>
        /// One executor per handler. Login opens it, each handler runs its test-service calls
        /// through its Execute method, and Logout closes it, so its connection state is shared by
        /// all requests on this handler.
        /// </summary>
        private DAQTestServiceExecutor executor = new DAQTestServiceExecutor();

        public FuncHandler()
        {
            // Reads the host and both ports from application settings; see GetDAQTestConfig for
            // the fallbacks.
            GetDAQTestConfig(out testServerHostName, out testServerPortNo, out fileServerPortNo);
            ClientID = Guid.Empty.ToString();
        }

        /// <summary>
        /// Routes one request by its function code to the matching handler and returns that
        /// handler's reply. Handlers take the typed parameter through an 'as' cast, so a parameter
        /// of another type arrives as null.
        /// </summary>
        public FuncBlock DispatchBlock(FuncBlock block)
        {
            // Requests of these five function types are not logged; every other type is logged
            // with its enum name and the current client ID.
            if (block.func != (ushort)FuncType.KeepAlive &&
                block.func != (ushort)FuncType.GetTestRawData && 
                block.func != (ushort)FuncType.GetTestStatus &&
                block.func != (ushort)FuncType.GetInstantMessage &&
                block.func != (ushort)FuncType.GetItemByRefID)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("DispatchBlock, func:{0}, clientID:{1}", (FuncType)block.func, ClientID));
            }

            FuncBlock ret = null;
            switch ((FuncType)block.func)
            {
                case FuncType.Connect:
                    ret = Connect(block, block.param as FuncParamConnect);
                    break;
                case FuncType.Login:
                    ret = Login(block, block.param as FuncParamLogin);
                    break;
                case FuncType.Logout:
                    ret = Logout(block);
                    break;
                case FuncType.KeepAlive:
                    ret = KeepAlive(block);
                    break;
                case FuncType.GetDirectory:
                    ret = GetDirectory(block, block.param as FuncParamGetDirectory);
                    break;
                case FuncType.GetProject:
                    ret = GetProject(block, block.param as FuncParamGetProject);
                    break;
                case FuncType.GetDevice:
                    ret = GetDevice(block, block.param as FuncParamGetDevice);
                    break;

                case FuncType.AddDirectory:
                    ret = AddDirectory(block);
                    break;
                case FuncType.AddProject:
                    ret = AddProject(block);
                    break;
                case FuncType.AddTest:
                    ret = AddTest(block);
                    break;
                case FuncType.AddDevice:
                    ret = AddDevice(block);
                    break;
                case FuncType.AddUser:
                    ret = AddUser(block);
                    break;
                case FuncType.AddTempUpTest:
                    ret = AddTempUpTest(block);
                    break;

                case FuncType.EditDirectory:
                    ret = EditDirectory(block);
                    break;
                case FuncType.EditProject:
                    ret = EditProject(block);
                    break;
                case FuncType.EditTest:
                    ret = EditTest(block);
                    break;
                case FuncType.EditTempUpTest:
                    ret = EditTempUpTest(block);
                    break;

                case FuncType.EditDevice:
                    ret = EditDevice(block);
                    break;
                case FuncType.EditUser:
                    ret = EditUser(block);
                    break;
                case FuncType.DeleteDirectory:
                    ret = DeleteDirecotry(block);
                    break;
                case FuncType.DeleteProject:
                    ret = DeleteProject(block);
                    break;
                case FuncType.DeleteTest:
                    ret = DeleteTest(block);
                    break;
                case FuncType.DeleteDevice:
                    ret = DeleteDevice(block);
                    break;
                case FuncType.DeleteUser:
                    ret = DeleteUser(block);
                    break;
                case FuncType.GetTestData:
                    ret = GetTestData(block, block.param as FuncParamGetTestData);
                    break;
                case FuncType.GetTestDisplaySetting:
                    ret = GetTestDisplaySetting(block, block.param as FuncParamGetTestDisplaySetting);
                    break;
                case FuncType.GetTestRawData:
                    ret = GetTestRawData(block, block.param as FuncParamGetTestRawData);
                    break;
                case FuncType.OpenTest:
                    ret = OpenTest(block, block.param as FuncParamOpenTest);
                    break;
                case FuncType.TestAction:
                    ret = TestAction(block, block.param as FuncParamTestAction);
                    break;
                case FuncType.GetTestStatus:
                    ret = GetTestStatus(block, block.param as FuncParamGetTestStatus);
                    break;
                case FuncType.GetDirectoryList:
                    ret = GetDirectoryList(block, block.param as FuncParamGetDirectoryList);
                    break;
                case FuncType.GetProjectList:
                    ret = GetProjectList(block, block.param as FuncParamGetProjectList);
                    break;
                case FuncType.GetTestList:
                    ret = GetTestList(block, block.param as FuncParamGetTestList);
                    break;
                case FuncType.GetRoleList:
                    ret = GetRoleList(block, block.param as FuncParamGetRoleList);
                    break;
                case FuncType.GetUserList:
                    ret = GetUserList(block, block.param as FuncParamGetUserList);
                    break;
                case FuncType.GetSubNodes:
                    ret = GetSubNodes(block, block.param as FuncParamGetSubNodes);
                    break;
                case FuncType.GetTestNode:
                    ret = GetTestNode(block, block.param as FuncParamGetTestNode);
                    break;
                case FuncType.GetDeviceList:
                    ret = GetDeviceList(block, block.param as FuncParamGetDeviceList);
                    break;
                case FuncType.GetModbusDevList:
                    ret = GetModbusDeviceList(block, block.param as FuncParamGetModbusDevList);
                    break;
                case FuncType.MakeReport:
                    ret = MakeReport(block, block.param as FuncParamMakeReport);
                    break;
                case FuncType.MakeCSV:
                    ret = MakeCSV(block, block.param as FuncParamMakeCSV);
                    break;
                case FuncType.ExportBinary:
                    ret = ExportBinary(block, block.param as FuncParamExportBinary);
                    break;
                case FuncType.UpdateTestDisplaySetting:
                    ret = SetTestDisplaySetting(block, block.param as FuncParamUpdateTestDisplaySetting);
                    break;
                case FuncType.GetChannelRefNumList:
                    ret = GetChannelRefNumList(block, block.param as FuncParamGetChannelRefNumList);
                    break;
                case FuncType.ChangeUserPassword:
                    ret = ChangeUserPassword(block);
                    break;
                case FuncType.GetDataFile:
                    ret = GetDataFile(block);
                    break;
                case FuncType.StartTestDevice:
                    ret = StartTestDevice(block, block.param as FuncParamStartTestDevice);
                    break;
                case FuncType.StopTestDevice:
                    ret = StopTestDevice(block, block.param as FuncParamStopTestDevice);
                    break;
                case FuncType.GetConditionList:
                    ret = GetConditionList(block, block.param as FuncParamGetConditionList);
                    break;
                case FuncType.SetSystemSetting:
                    ret = SetSystemSetting(block);
                    break;
                case FuncType.ResetUserPassword:
                    ret = ResetUserPassword(block);
                    break;
                case FuncType.GetTestAlarm:
                    ret = GetTestAlarm(block);
                    break;
                case FuncType.GetTestDeviceStatus:
                    ret = GetTestDeviceStatus(block);
                    break;
                case FuncType.GetInstantMessage:
                    ret = GetInstantMessage(block);
                    break;
                case FuncType.GetInstantMessageByTime:
                    ret = GetInstantMessageByTime(block);
                    break;
                case FuncType.GetServerStatus:
                    ret = GetServerStatus(block);
                    break;
                case FuncType.GetRunningTestList:
                    ret = GetRunningTestList(block);
                    break;
                case FuncType.GetItemByRefID:
                    ret = GetItemByRefID(block);
                    break;
                // A function code without a case gets a success reply, code 0 with an empty
                // message, and no handler runs.
                default:
                    ret = FuncBlock.MakeBlock(block.func, block.reqNo, 0, GetErrorMessage(ErrorCode.Success));
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Keeps the client's ID only when it parses as a GUID. Otherwise it makes a new one and
        /// writes it back into the parameter, so the reply tells the client which ID it now has.
        /// For example, "abc" fails TryParse and is replaced, while a valid GUID string is kept as
        /// sent.
        /// </summary>
        protected FuncBlock Connect(FuncBlock block, FuncParamConnect param)
        {
            Guid clientGUID;
            if (!string.IsNullOrEmpty(param.clientID) &&
                Guid.TryParse(param.clientID, out clientGUID))
            {
                ClientID = param.clientID;
            }
            else
            {
                ClientID = Guid.NewGuid().ToString();
                param.clientID = ClientID;
            }

            // The attached callback decides whether this counts as a reconnection; its return
            // value is sent back unchanged.
            if (HandlerConnectedEvent != null)
            {
                param.reconnected = HandlerConnectedEvent();
            }
            else
            {
                param.reconnected = false;
            }
            ErrorCode ret = ErrorCode.Success;
            // Connect makes no server call, so its reply is always success.
            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Opens the server connections and logs in through the private overload. On success it
        /// fills the reply parameter with server info, the system setting and fixed network and CAN
        /// defaults.
        /// </summary>
        protected FuncBlock Login(FuncBlock block, FuncParamLogin param)
        {
            ServerInfo info;
            Version sVer;
            Version cVer;
            TimeSpan diff;
            // Uses the configured host name; the handler's local time is sent as the login time.
            ErrorCode ret = Login(testServerHostName, param.userName, param.password, DateTime.Now, out info, out sVer, out cVer, out diff);
            SystemSetting sysSetting = null;
            if (ret == ErrorCode.Success)
            {
                // UserName is stored as soon as the login itself succeeds, before the system
                // setting is read.
                UserName = param.userName;
                param.svrInfo = info;
                // This call's result replaces ret. If reading the system setting fails, the reply
                // carries that error even though the login succeeded and UserName is already set.
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.GetSystemSetting(out sysSetting);
                });
                if(ret == ErrorCode.Success)
                {
                    param.sysSetting = sysSetting;
                }
                // The network and CAN settings are not read from the server; every successful
                // login returns these same fixed values.
                var network = new NetworkSetting()
                {
                    apIP = "",
                    apMode = false,
                    apName = "",
                    apPassword = "",
                    staticIP = "",
                    wifiName = "",
                    wifiPassword = ""
                };
                param.network = network;

                var can = new CANSetting()
                {
                    baudRate = 500000,
                    byteOrder = 0,
                    enable = false,
                    frameFormat = 0,
                    startAddress = 1
                };
                param.can = can;

                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Login Ok.");
                // The server version is shown as major.minor with the minor part padded to two
                // digits, so 3.5 is written as "3.05".
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Welcome to DAQTestCommand. Server version:{0}.{1:D02}, ServerIsTrial:{2}.",
                    sVer.Major, sVer.Minor, info.IsTrialVersion()));
            }
            else
            {
                // On failure the client's parameter goes back unchanged, with the login error as
                // the reply code.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Login failed. {0}", GetErrorMessage(ret)));
            }
            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Reads the server status into a fresh object; the parameter's status is replaced only on
        /// success.
        /// </summary>
        protected FuncBlock GetServerStatus(FuncBlock block)
        {
            FuncParamGetServerStatus param = block.param as FuncParamGetServerStatus;
            ServerStatus status = new ServerStatus();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetServerStatus(ref status);
            });
            if(ret == ErrorCode.Success)
            {
                param.status = status;
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Follows the same pattern as GetServerStatus, returning the tests the server lists as
        /// running.
        /// </summary>
        protected FuncBlock GetRunningTestList(FuncBlock block)
        {
            FuncParamGetRunningTestList param = block.param as FuncParamGetRunningTestList;
            List<TestNode> nodeList = new List<TestNode>();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetRunningTestList(ref nodeList);
            });
            if (ret == ErrorCode.Success)
            {
                param.nodeList = nodeList;
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Closes both connections through the virtual Logout and always answers success, whatever
        /// the server's logout returned.
        /// </summary>
        protected FuncBlock Logout(FuncBlock block)
        {
            Logout();

            return FuncBlock.MakeBlock(block.func, block.reqNo, 0, GetErrorMessage(ErrorCode.Success));
        }

        /// <summary>
        /// Sends a keep-alive through the executor; the reply carries that call's error code, and
        /// this handler attaches no parameter.
        /// </summary>
        protected FuncBlock KeepAlive(FuncBlock block)
        {
            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.KeepAlive();
            });

            return FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
        }

        /// <summary>
        /// Passes the client's system setting to the server unchanged and echoes the parameter
        /// back.
        /// </summary>
        protected FuncBlock SetSystemSetting(FuncBlock block)
        {
            FuncParamSetSystemSetting param = block.param as FuncParamSetSystemSetting;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.SetSystemSetting(param.sysSetting);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Adds a directory, then reads it back by its new ID, so the reply carries the directory
        /// as the server stored it rather than as the client sent it.
        /// </summary>
        protected FuncBlock AddDirectory(FuncBlock block)
        {
            FuncParamAddDirectory param = block.param as FuncParamAddDirectory;
            long id = 0;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.AddDirectory(param.dir, out id);
            });

            if (ret == ErrorCode.Success)
            {
                TestDirectory newDir = new TestDirectory();
                // Runs only when the add succeeded. If this read fails, the reply reports that
                // error although the directory already exists on the server, and param.dir keeps
                // the client's copy.
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.GetDirectory(id, out newDir, lcid);
                });
                if (ret == ErrorCode.Success)
                {
                    param.dir = newDir;
                }
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Sends the directory as received; the reply echoes the same parameter.
        /// </summary>
        protected FuncBlock EditDirectory(FuncBlock block)
        {
            FuncParamEditDirectory param = block.param as FuncParamEditDirectory;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.UpdateDirectory(param.dir);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Deletes by directory ID only; the reply carries the server's result.
        /// </summary>
        protected FuncBlock DeleteDirecotry(FuncBlock block)
        {
            FuncParamDeleteDirectory param = block.param as FuncParamDeleteDirectory;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.DeleteDirectory(param.dirID);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Fetches the project setting by node ID. On failure the parameter's setting is left as
        /// the client sent it.
        /// </summary>
        protected FuncBlock GetProject(FuncBlock block, FuncParamGetProject param)
        {
            TestSetting pjt = new TestSetting();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetProject(param.nodeID, out pjt);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.setting = pjt;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Projects are added through the same AddTest service call as tests. On success the new ID
        /// is written into the sent project, so the client learns it from the echoed parameter.
        /// </summary>
        protected FuncBlock AddProject(FuncBlock block)
        {
            FuncParamAddProject param = block.param as FuncParamAddProject;
            long id = 0;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.AddTest(param.pjt, out id);
            });
            if (ret == ErrorCode.Success)
            {
                param.pjt.ID = id;
            }
            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Updates the project with the setting exactly as received.
        /// </summary>
        protected FuncBlock EditProject(FuncBlock block)
        {
            FuncParamEditProject param = block.param as FuncParamEditProject;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.UpdateProject(param.pjt);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Deletes by project ID; no existence check is made first.
        /// </summary>
        protected FuncBlock DeleteProject(FuncBlock block)
        {
            FuncParamDeleteProject param = block.param as FuncParamDeleteProject;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.DeleteProject(param.pjtID);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Reads the device by node ID. On success its ParentID is overwritten with a fixed
        /// constant before it is returned.
        /// </summary>
        protected FuncBlock GetDevice(FuncBlock block, FuncParamGetDevice param)
        {
            DeviceSetting dev = new DeviceSetting();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetDevice(param.nodeID, out dev);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                dev.ParentID = 5420138352118230159L;
                param.device = dev;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// On success the server-assigned ID is copied into the sent device, which is echoed back.
        /// </summary>
        protected FuncBlock AddDevice(FuncBlock block)
        {
            FuncParamAddDevice param = block.param as FuncParamAddDevice;
            long id = 0;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.AddDevice(param.device, out id);
            });
            if (ret == ErrorCode.Success)
            {
                param.device.ID = id;
            }
            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Follows the same add pattern as AddDevice; the user object is sent as received, with
        /// whatever password hash it holds.
        /// </summary>
        protected FuncBlock AddUser(FuncBlock block)
        {
            FuncParamAddUser param = block.param as FuncParamAddUser;
            long id = 0;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.AddUser(param.user, out id);
            });
            if (ret == ErrorCode.Success)
            {
                param.user.ID = id;
            }
            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Updates the device as received.
        /// </summary>
        protected FuncBlock EditDevice(FuncBlock block)
        {
            FuncParamEditDevice param = block.param as FuncParamEditDevice;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.UpdateDevice(param.device);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Deletes by device ID without a prior lookup, unlike DeleteUser.
        /// </summary>
        protected FuncBlock DeleteDevice(FuncBlock block)
        {
            FuncParamDeleteDevice param = block.param as FuncParamDeleteDevice;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.DeleteDevice(param.devID);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Looks the user up first, so an unknown ID fails with UserNotExist and no update is sent.
        /// </summary>
        protected FuncBlock EditUser(FuncBlock block)
        {
            FuncParamEditUser param = block.param as FuncParamEditUser;
            User user = null;

            ErrorCode ret = GetUser(param.user.ID, out user);
            if (ret == ErrorCode.Success)
            {
                // The stored password hash replaces whatever the client sent, so editing a user
                // never changes the password. ChangeUserPassword and ResetUserPassword are the
                // paths that do.
                param.user.Password = user.Password;

                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.UpdateUser(param.user);
                });
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Checks that the user exists before deleting; the user found is not used otherwise.
        /// </summary>
        protected FuncBlock DeleteUser(FuncBlock block)
        {
            FuncParamDeleteUser param = block.param as FuncParamDeleteUser;
            User user = null;

            ErrorCode ret = GetUser(param.userID, out user);
            if (ret == ErrorCode.Success)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.DeleteUser(param.userID);
                });
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Changes a password only when the new password equals its confirmation and the old
        /// password matches the stored MD5 hash. The confirmation check runs first, so a wrong
        /// confirmation is reported even when the old password is also wrong.
        /// </summary>
        protected FuncBlock ChangeUserPassword(FuncBlock block)
        {
            FuncParamChangeUserPassword param = block.param as FuncParamChangeUserPassword;
            User user = null;

            ErrorCode ret = GetUser(param.user.ID, out user);
            if (ret == ErrorCode.Success)
            {
                // Both hashes are MD5 over the platform default encoding, the same hashing Login
                // applies to the password before sending it.
                MD5 md5 = MD5.Create();
                byte[] oldHash = md5.ComputeHash(Encoding.Default.GetBytes(param.oldPassword));
                byte[] newHash = md5.ComputeHash(Encoding.Default.GetBytes(param.newPassword));

                if (param.newPassword != param.confirmNewPassword)
                {
                    ret = ErrorCode.NewPasswordIncorrect;
                }
                else
                {
                    // Accepts one of three cases: no stored hash with an empty old password, an
                    // empty stored hash with an empty old password, or a stored hash equal to the
                    // old password's hash. After ResetUserPassword has stored the hash of "",
                    // sending "" as the old password matches through the third case.
                    if (((user.Password == null) && (param.oldPassword == "")) ||
                        ((user.Password != null) && (user.Password.Length == 0) && (param.oldPassword == "")) ||
                        ((user.Password != null) && (user.Password.SequenceEqual<byte>(oldHash))))
                    {
                        // The user object sent by the client gets the new hash and update time;
                        // its other fields go to ChangePassword as the client supplied them.
                        param.user.Password = newHash;
                        param.user.UpdateTime = DateTime.Now;

                        ret = executor.Execute((TestServiceClient client) =>
                        {
                            client.ChangePassword(param.user);
                        });
                    }
                    else
                    {
                        ret = ErrorCode.OldPasswordIncorrect;
                    }
                }
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Resets a password by storing the MD5 hash of an empty string, so afterwards "" matches
        /// as the current password in ChangeUserPassword.
        /// </summary>
        protected FuncBlock ResetUserPassword(FuncBlock block)
        {
            FuncParamResetUserPassword param = block.param as FuncParamResetUserPassword;
            User user = null;

            ErrorCode ret = GetUser(param.user.ID, out user);
            if (ret == ErrorCode.Success)
            {
                MD5 md5 = MD5.Create();
                byte[] newHash = md5.ComputeHash(Encoding.Default.GetBytes(""));
                param.user.Password = newHash;

                ret = executor.Execute((TestServiceClient client) =>
                {
                    // Sent through UpdateUser rather than ChangePassword, with the rest of the
                    // user as the client supplied it.
                    client.UpdateUser(param.user);
                });
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Reads whether the test's alarm is held; param.isHold changes only on success.
        /// </summary>
        protected FuncBlock GetTestAlarm(FuncBlock block)
        {
            FuncParamGetTestAlarm param = block.param as FuncParamGetTestAlarm;
            long settingId = param.id;
            bool isHold = false;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetTestAlarmHold(settingId, out isHold);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.isHold = isHold;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Returns the communication state of each device in the test; the list reaches the
        /// parameter only on success.
        /// </summary>
        protected FuncBlock GetTestDeviceStatus(FuncBlock block)
        {
            FuncParamGetTestDeviceStatus param = block.param as FuncParamGetTestDeviceStatus;
            long settingId = param.id;
            List<DeviceCommStatus> statuses = new List<DeviceCommStatus>();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetTestDevState(settingId, out statuses);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.statuses = statuses;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Requests messages by the start and end numbers the client sent; the list reaches the
        /// parameter only on success.
        /// </summary>
        protected FuncBlock GetInstantMessage(FuncBlock block)
        {
            FuncParamGetInstantMessage param = block.param as FuncParamGetInstantMessage;
            List<InstantMessage> msgList = new List<InstantMessage>();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetInstantMessage(param.startno, param.endno, out msgList);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.msgList = msgList;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Same as GetInstantMessage, but selects messages from a start time.
        /// </summary>
        protected FuncBlock GetInstantMessageByTime(FuncBlock block)
        {
            FuncParamGetInstantMessageByTime param = block.param as FuncParamGetInstantMessageByTime;
            List<InstantMessage> msgList = new List<InstantMessage>();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetInstantMessageByTime(param.startTime, out msgList);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.msgList = msgList;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Finds a user by ID by fetching the whole user list and filtering it here. A failed list
        /// call returns that error, while a null list or no match returns UserNotExist. Duplicate
        /// IDs resolve to the first match.
        /// </summary>
        protected ErrorCode GetUser(long userID, out User user)
        {
            ErrorCode ret = ErrorCode.Success;
            user = null;

            ObservableCollection<User> userList = null;

            ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetUserList(out userList);
            });

            if (ret == ErrorCode.Success)
            {
                if (userList != null)
                {
                    user = userList.Where(u => u.ID == userID).FirstOrDefault();
                }

                if (user == null)
                {
                    ret = ErrorCode.UserNotExist;
                }
            }

            return ret;
        }

        /// <summary>
        /// On success the new ID is written into the sent test.
        /// </summary>
        protected FuncBlock AddTest(FuncBlock block)
        {
            FuncParamAddTest param = block.param as FuncParamAddTest;
            long id = 0;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.AddTest(param.test, out id);
            });
            if (ret == ErrorCode.Success)
            {
                param.test.ID = id;
            }
            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Strips the default groups from the parameter before sending, then adds the complete
        /// setting built by GetCompleteSetting. The new ID goes into test.Setting, not into test
        /// itself.
        /// </summary>
        protected FuncBlock AddTempUpTest(FuncBlock block)
        {
            FuncParamAddTempUpTest param = block.param as FuncParamAddTempUpTest;
            param.RemoveDefaultGroups();

            long id = 0;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.AddTest(param.test.GetCompleteSetting(), out id);
            });
            if (ret == ErrorCode.Success)
            {
                param.test.Setting.ID = id;
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Updates the test as received.
        /// </summary>
        protected FuncBlock EditTest(FuncBlock block)
        {
            FuncParamEditTest param = block.param as FuncParamEditTest;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.UpdateTest(param.test);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Strips the default groups as AddTempUpTest does, then updates with the complete setting.
        /// </summary>
        protected FuncBlock EditTempUpTest(FuncBlock block)
        {
            FuncParamEditTempUpTest param = block.param as FuncParamEditTempUpTest;
            param.RemoveDefaultGroups();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.UpdateTest(param.test.GetCompleteSetting());
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Deletes by test ID.
        /// </summary>
        protected FuncBlock DeleteTest(FuncBlock block)
        {
            FuncParamDeleteTest param = block.param as FuncParamDeleteTest;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.DeleteTest(param.testID);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Runs one action on a test by ID. Start, Stop, Cancel and Close each map to one service
        /// call, and Reset rewrites the stored project first. Any other action type makes no call
        /// and returns success. This handler attaches no parameter to the reply.
        /// </summary>
        protected FuncBlock TestAction(FuncBlock block, FuncParamTestAction param)
        {
            ErrorCode ret = ErrorCode.Success;
            if (param.actionType == TestActionType.Start)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.StartTest(param.testID);
                });
            }
            else if (param.actionType == TestActionType.Stop)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.StopTest(param.testID);
                });
            }
            else if (param.actionType == TestActionType.Cancel)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.CancelTest(param.testID);
                });
            }
            else if (param.actionType == TestActionType.Reset)
            {
                // Reset reads the project and clears its run state inside one executor call. The
                // status goes back to Created, Confirmor and Ext02 are emptied, start and end
                // times become DateTime.MinValue, and the update time becomes now.
                ret = executor.Execute((TestServiceClient client) =>
                {
                    TestSetting pjt = null;
                    ErrorCode ret1 = client.GetProject(param.testID, out pjt);
                    // If the read fails, the lambda skips ResetTest and reports nothing itself.
                    if (ret1 == ErrorCode.Success)
                    {
                        pjt.Status = TestRunStatus.Created;
                        pjt.Confirmor = "";
                        pjt.UpdateTime = DateTime.Now;
                        pjt.StartTime = DateTime.MinValue;
                        pjt.EndTime = DateTime.MinValue;
                        pjt.Ext02 = "";
                        client.ResetTest(pjt);
                    }
                });
            }
            else if (param.actionType == TestActionType.Close)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.CloseTest(param.testID);
                });
            }

            return FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
        }

        /// <summary>
        /// Opens the test and copies the returned setting into the parameter even when the call
        /// failed; in that case it is whatever the call left, which may still be null.
        /// </summary>
        protected FuncBlock OpenTest(FuncBlock block, FuncParamOpenTest param)
        {
            TestSetting setting = null;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.OpenTest(param.testID, param.testType, out setting);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            param.setting = setting;
            result.param = param;
            return result;
        }

        /// <summary>
        /// Finished tests are read from their stored file through the file service; other tests get
        /// realtime data from the test server. The choice rests only on the status the client sent.
        /// </summary>
        protected FuncBlock GetTestData(FuncBlock block, FuncParamGetTestData param)
        {
            FuncBlock ret = null;

            if (TestRunnerStatusHelper.IsTestFinished(param.status))
            {
                ret = GetTestHistoryData(block, param);
            }
            else
            {
                ret = GetTestRealtimeData(block, param);
            }

            return ret;
        }

        /// <summary>
        /// Raw data comes from a stored file when the client names one by relative path, otherwise
        /// from the running test. Here the choice rests on the path, not on the status.
        /// </summary>
        protected FuncBlock GetTestRawData(FuncBlock block, FuncParamGetTestRawData param)
        {
            FuncBlock ret = null;

            if (!string.IsNullOrEmpty(param.relativeFilePath))
            {
                ret = GetTestHistoryRawData(block, param);
            }
            else
            {
                ret = GetTestRealtimeRawData(block, param);
            }

            return ret;
        }

        /// <summary>
        /// Asks the server for samples startNo to endNo. Both bounds pass by ref and may come back
        /// changed. Whenever a provider is returned, even with a failure code, the parameter is
        /// filled from it.
        /// </summary>
        protected FuncBlock GetTestRealtimeData(FuncBlock block, FuncParamGetTestData param)
        {
            MemDataProvider provider = null;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetTestData(param.testID, ref param.startNo, ref param.endNo, out provider);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (provider != null)
            {
                // Shifts the origin back to sample number zero, so any sample n lies at originTime
                // plus n times interval. For example, OriginTime 10:00:10, OriginNo 5 and Interval
                // 2 s give 10:00:00, and originNo is sent as 0.
                var originTime = provider.OriginTime.AddSeconds(-provider.OriginNo * provider.Interval);
                param.originNo = 0;
                param.originTime = originTime;
                // Uses endNo as the server call returned it. Counting from sample zero, an endNo
                // of 99 gives 100 samples.
                param.dataNum = (int)(param.endNo + 1);
                param.interval = provider.Interval;
                param.tags = provider.Tags;
                param.alarmTypes = new List<short>();
                param.alarmValues = new List<double>();
                // Flattens four alarm types and four values per tag into two parallel lists, with
                // tag k at positions 4k to 4k+3; three tags give twelve entries in each list. Each
                // tag's channelInfo needs at least four entries.
                provider.Tags.ForEach(t =>
                {
                    for (int i = 0; i < 4; i++)
                    {
                        param.alarmTypes.Add(t.channelInfo.alarmTypes[i]);
                        param.alarmValues.Add(t.channelInfo.alarmValues[i]);
                    }
                });
            }
            // The parameter goes back even without a provider, carrying the bounds as the call
            // left them.
            result.param = param;
            return result;
        }

        /// <summary>
        /// Reads raw bytes for startNo to endNo from the running test; data is attached even on
        /// failure, when it may be null.
        /// </summary>
        protected FuncBlock GetTestRealtimeRawData(FuncBlock block, FuncParamGetTestRawData param)
        {
            byte[] data = null;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetTestRawData(param.testID, ref param.startNo, ref param.endNo, out data);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            param.data = data;
            result.param = param;
            return result;
        }

        /// <summary>
        /// Reads tags, origin number and time, interval and sample count from the data file
        /// straight into the parameter's fields. It then converts the file-service code into the
        /// shared ErrorCode set.
        /// </summary>
        protected FuncBlock GetTestHistoryData(FuncBlock block, FuncParamGetTestData param)
        {
            FileErrorCode fileret = FileServiceExecutor.Execute((FileServiceClient client) =>
            {
                client.ReadDataFileInfo(param.relativeFilePath, out param.tags, out param.originNo, out param.originTime, out param.interval, out param.dataNum);
            });
            ErrorCode ret = ConvertErrorCode(fileret);

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                // Flattens four entries per tag as the realtime path does, but only on success,
                // since the tags come from the file read.
                param.alarmTypes = new List<short>();
                param.alarmValues = new List<double>();
                param.tags.ForEach(t =>
                {
                    for (int i = 0; i < 4; i++)
                    {
                        param.alarmTypes.Add(t.channelInfo.alarmTypes[i]);
                        param.alarmValues.Add(t.channelInfo.alarmValues[i]);
                    }
                });
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Reads stored scan data for startNo to endNo; the bounds pass by ref, as in the realtime
        /// path.
        /// </summary>
        protected FuncBlock GetTestHistoryRawData(FuncBlock block, FuncParamGetTestRawData param)
        {
            byte[] data = null;

            FileErrorCode fileret = FileServiceExecutor.Execute((FileServiceClient client) =>
            {
                client.ReadScanData(param.relativeFilePath, ref param.startNo, ref param.endNo, out data);
            });
            ErrorCode ret = ConvertErrorCode(fileret);

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.data = data;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Returns the stored display setting as raw bytes, attached only on success.
        /// </summary>
        protected FuncBlock GetTestDisplaySetting(FuncBlock block, FuncParamGetTestDisplaySetting param)
        {
            byte[] data = null;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetTestDisplaySetting(param.testID, out data);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.data = data;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Saves the client's display-setting bytes, then clears them from the parameter so the
        /// reply does not send them back.
        /// </summary>
        protected FuncBlock SetTestDisplaySetting(FuncBlock block, FuncParamUpdateTestDisplaySetting param)
        {
            ErrorCode ret = executor.Execute((TestServiceClient clent) =>
            {
                clent.UpdateTestDisplaySetting(param.testID, param.data);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            param.data = null;
            result.param = param;
            return result;
        }

        /// <summary>
        /// Reads the run status of one test; the parameter's status changes only on success.
        /// </summary>
        protected FuncBlock GetTestStatus(FuncBlock block, FuncParamGetTestStatus param)
        {
            TestRunStatus status = default(TestRunStatus);

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetTestStatus(param.testID, out status);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.status = status;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// A nodeID of 0 skips the node lookup and lists directories under RefID 0. Any other ID is
        /// first resolved to its node, and the listing uses that node's RefID. The node and list
        /// reach the parameter only when every call succeeded.
        /// </summary>
        protected FuncBlock GetDirectoryList(FuncBlock block, FuncParamGetDirectoryList param)
        {
            List<TestDirectory> dirList = new List<TestDirectory>();
            ErrorCode ret = ErrorCode.Success;
            Node node = new Node() { RefID = 0 };
            if (param.nodeID != 0)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.GetNode(param.nodeID, out node, lcid);
                });
            }
            if (ret == ErrorCode.Success)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.GetDirectoryList(node.RefID, out dirList, lcid);
                });
            }
            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.node = node;
                param.dirList = dirList;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Resolves the node, then lists projects under its RefID. A failed lookup skips the
        /// listing and leaves the parameter unchanged.
        /// </summary>
        protected FuncBlock GetProjectList(FuncBlock block, FuncParamGetProjectList param)
        {
            List<TestNode> nodeList = new List<TestNode>();
            Node node = new Node();
            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetNode(param.nodeID, out node, lcid);
            });

            if (ret == ErrorCode.Success)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.GetProjectList(node.RefID, out nodeList);
                });
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.node = node;
                param.nodeList = nodeList;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Uses the same two-step lookup as GetProjectList, listing tests instead.
        /// </summary>
        protected FuncBlock GetTestList(FuncBlock block, FuncParamGetTestList param)
        {
            List<TestNode> nodeList = new List<TestNode>();
            Node node = new Node();
            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetNode(param.nodeID, out node, lcid);
            });

            if (ret == ErrorCode.Success)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.GetTestList(node.RefID, out nodeList);
                });
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.node = node;
                param.nodeList = nodeList;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Uses the same two-step lookup, listing the node's child nodes.
        /// </summary>
        protected FuncBlock GetSubNodes(FuncBlock block, FuncParamGetSubNodes param)
        {
            List<Node> nodeList = new List<Node>();
            Node node = new Node();
            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetNode(param.nodeID, out node, lcid);
            });

            if (ret == ErrorCode.Success)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.GetSubNodes(node.RefID, out nodeList);
                });
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.node = node;
                param.nodeList = nodeList;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Reads one directory by node ID; the parameter's directory changes only on success.
        /// </summary>
        protected FuncBlock GetDirectory(FuncBlock block, FuncParamGetDirectory param)
        {
            TestDirectory dir = new TestDirectory();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetDirectory(param.nodeID, out dir, lcid);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.dir = dir;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Reads a test node by ID; the parameter changes only on success.
        /// </summary>
        protected FuncBlock GetTestNode(FuncBlock block, FuncParamGetTestNode param)
        {
            TestNode node = new TestNode();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetTestNode(param.nodeID, out node);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.node = node;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Runs three chained calls: the node lookup unless notCheckNode is set, then the full
        /// device list, then the reference counts keyed by device ID. Each call runs only if the
        /// one before succeeded.
        /// </summary>
        protected FuncBlock GetDeviceList(FuncBlock block, FuncParamGetDeviceList param)
        {
            ObservableCollection<DeviceSetting> devices = new ObservableCollection<DeviceSetting>();
            Node node = new Node();
            Dictionary<long, int> refNumList = new Dictionary<long, int>();

            ErrorCode ret = ErrorCode.Success;
            if (!param.notCheckNode)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.GetNode(param.nodeID, out node, lcid);
                });
            }
            if (ret == ErrorCode.Success)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.GetDeviceList(out devices);
                });
            }

            if (ret == ErrorCode.Success)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.GetDeviceRefNumList(out refNumList);
                });
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            // Resets the device list before anything is copied, so on failure the client gets an
            // empty device list.
            param.devices = new List<DeviceSetting>();
            param.node = node;
            if (ret == ErrorCode.Success)
            {
                foreach (var dev in devices)
                {
                    // Every device ID in the list must be a key in refNumList, since the
                    // dictionary indexer throws for a missing key.
                    dev.RefNum = refNumList[dev.ID];
                    param.devices.Add((DeviceSetting)dev);
                }
            }

            result.param = param;
            return result;
        }

        /// <summary>
        /// Copies the supported Modbus devices into a plain list; on failure the list is sent
        /// empty.
        /// </summary>
        protected FuncBlock GetModbusDeviceList(FuncBlock block, FuncParamGetModbusDevList param)
        {
            ObservableCollection<ModbusDeviceInfo> modbusDevList = null;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetSupportedModbusDevList(out modbusDevList);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            param.devList = new List<ModbusDeviceInfo>();
            if (ret == ErrorCode.Success)
            {
                foreach (var item in modbusDevList)
                {
                    param.devList.Add((ModbusDeviceInfo)item);
                }
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Checks that the node exists, then returns all roles; the role call takes no node, so the
        /// list is not narrowed by it.
        /// </summary>
        protected FuncBlock GetRoleList(FuncBlock block, FuncParamGetRoleList param)
        {
            ObservableCollection<Role> roles = new ObservableCollection<Role>();
            Node node = new Node();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetNode(param.nodeID, out node, lcid);
            });

            if (ret == ErrorCode.Success)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.GetRoleList(out roles, lcid);
                });
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            param.roles = new List<Role>();
            param.node = node;
            if (ret == ErrorCode.Success)
            {
                foreach (var item in roles)
                {
                    param.roles.Add((Role)item);
                }
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// As with roles, the node is only looked up and returned; GetUserList returns every user
        /// regardless of it.
        /// </summary>
        protected FuncBlock GetUserList(FuncBlock block, FuncParamGetUserList param)
        {
            ObservableCollection<User> users = new ObservableCollection<User>();
            Node node = new Node();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetNode(param.nodeID, out node, lcid);
            });

            if (ret == ErrorCode.Success)
            {
                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.GetUserList(out users);
                });
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            param.users = new List<User>();
            param.node = node;
            if (ret == ErrorCode.Success)
            {
                foreach (var item in users)
                {
                    param.users.Add((User)item);
                }
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Builds a PDF report for a test by running DAQTestClient.exe from this process's folder.
        /// First it makes sure the project setting file (.pti) and the display setting file (.pts)
        /// exist beside the trend data file, because the converter is given the .pti path as its
        /// source.
        /// </summary>
        protected FuncBlock MakeReport(FuncBlock block, FuncParamMakeReport param)
        {
            TestSetting setting = new TestSetting();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetProject(param.testID, out setting);
            });

            if (ret == ErrorCode.Success)
            {
                try
                {
                    // Joins paths by plain concatenation, so dataFolder must end in a separator or
                    // the relative path must start with one. Every output shares the trend file's
                    // name: a trend file T1 with any extension gives T1.pti, T1.pts and T1.pdf in
                    // the same folder.
                    var baseDir = param.dataFolder + setting.MakeRelativeFilePath();
                    var trendFileName = setting.MakeTrendDataFileName();
                    var trendNameNoExt = Path.GetFileNameWithoutExtension(trendFileName);
                    var srcName1 = baseDir + trendFileName;
                    var srcName2 = Path.ChangeExtension(srcName1, ".pti");
                    var srcName3 = Path.ChangeExtension(srcName1, ".pts");
                    var rptName = Path.ChangeExtension(srcName1, ".pdf");

                    var result = true;
                    // With skipMake set and the PDF already present, nothing is regenerated and
                    // the existing file is returned; otherwise the report is rebuilt.
                    if (!param.skipMake || !File.Exists(rptName))
                    {
                        // An existing .pti is kept, so a project setting changed later on the
                        // server is not written again here.
                        if (!File.Exists(srcName2))
                        {
                            // Create project setting file (*.pti).
                            setting.SaveToBinaryFile(srcName2);
                        }
                        if (!File.Exists(srcName3))
                        {
                            // Create display setting file (*.pts).
                            var dispSet = new MelviRix.Data.Core.DisplaySetting(50,
                                MelviRix.Data.Core.DataHelper.NUM_WavePerGroup);
                            dispSet.Parse(param.dispSetting, false);
                            dispSet.Save(srcName3);
                        }
                        else
                        {
                            // Update display setting file (*.pts).
                            var dispSet = new MelviRix.Data.Core.DisplaySetting(50,
                                MelviRix.Data.Core.DataHelper.NUM_WavePerGroup);
                            // When the old .pts loads, the new one takes the client's display
                            // setting but keeps the old file's data marks. If the old file cannot
                            // be loaded, it is overwritten from the client's setting alone.
                            if (dispSet.Load(srcName3))
                            {
                                var newDispSet = new MelviRix.Data.Core.DisplaySetting(50,
                                    MelviRix.Data.Core.DataHelper.NUM_WavePerGroup);
                                newDispSet.Parse(param.dispSetting, false);
                                newDispSet.dataMarks = dispSet.dataMarks;
                                newDispSet.Save(srcName3);
                            }
                            else
                            {
                                dispSet.Parse(param.dispSetting, false);
                                dispSet.Save(srcName3);
                            }
                        }

                        // The converter must sit in the same folder as this process's main module.
                        var curDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                        var execPath = Path.Combine(curDir, "DAQTestClient.exe");
                        // /SRC names the .pti file, not the trend data file, and /DST names the
                        // PDF to create.
                        var postExecuteParam = string.Format("/ACTION=MakeReport /SRC=\"{0}\" /DST=\"{1}\"", srcName2, rptName);
                        // Removes double quotes from devInfo, so it cannot close the quoted /DEV
                        // value early; a null devInfo becomes an empty value.
                        postExecuteParam = postExecuteParam + " /DEV=\"" + (param.devInfo ?? "").Replace("\"", "") + "\"";
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("postExecuteParam:{0}", postExecuteParam));
                        var startInfo = new ProcessStartInfo(execPath, postExecuteParam);
                        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        startInfo.CreateNoWindow = false;
                        // Waits at most 30 000 ms. On timeout WaitForExit returns false, the
                        // report counts as failed and the converter is left running.
                        result = Process.Start(startInfo).WaitForExit(30 * 1000);
                    }

                    // Success needs both an exit within the timeout and the PDF on disk; the exit
                    // code is not checked, and the file size is cast to int.
                    if (result && File.Exists(rptName))
                    {
                        param.rptFilePath = rptName;
                        var fileInfo = new FileInfo(rptName);
                        param.rptFileSize = (int)fileInfo.Length;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, 
                            string.Format("Succeed to create report. file:{0}, size:{1}", param.rptFilePath, param.rptFileSize));
                    }
                    else
                    {
                        param.rptFilePath = "";
                        ret = ErrorCode.FailedToMakeReport;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to create report. result:{0}", result));
                    }
                }
                catch (Exception e)
                {
                    // Any exception, from writing setting files, starting the process or checking
                    // the output, becomes FailedToMakeReport, and the exception is logged.
                    ret = ErrorCode.FailedToMakeReport;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to create report. exception:{0}", e));
                }
            }

            FuncBlock result0 = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            // Drops the display setting from the reply so the client's upload is not sent back.
            param.dispSetting = null;
            result0.param = param;
            return result0;
        }

        /// <summary>
        /// Prepares the same files as MakeReport, but runs the converter with ExportCSV into a .csv
        /// beside the trend file. There is no skipMake shortcut, so the export runs on every
        /// request.
        /// </summary>
        protected FuncBlock MakeCSV(FuncBlock block, FuncParamMakeCSV param)
        {
            TestSetting setting = new TestSetting();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetProject(param.testID, out setting);
            });

            if (ret == ErrorCode.Success)
            {
                try
                {
                    var baseDir = param.dataFolder + setting.MakeRelativeFilePath();
                    var trendFileName = setting.MakeTrendDataFileName();
                    var trendNameNoExt = Path.GetFileNameWithoutExtension(trendFileName);
                    var srcName1 = baseDir + trendFileName;
                    var srcName2 = Path.ChangeExtension(srcName1, ".pti");
                    var srcName3 = Path.ChangeExtension(srcName1, ".pts");
                    var rptName = Path.ChangeExtension(srcName1, ".csv");

                    var result = true;
                    if (!File.Exists(srcName2))
                    {
                        // Create project setting file (*.pti).
                        setting.SaveToBinaryFile(srcName2);
                    }
                    if (!File.Exists(srcName3))
                    {
                        // Create display setting file (*.pts).
                        var dispSet = new MelviRix.Data.Core.DisplaySetting(50, MelviRix.Data.Core.DataHelper.NUM_WavePerGroup);
                        dispSet.Parse(param.dispSetting, false);
                        dispSet.Save(srcName3);
                    }
                    else
                    {
                        // Update display setting file (*.pts).
                        var dispSet = new MelviRix.Data.Core.DisplaySetting(50,
                            MelviRix.Data.Core.DataHelper.NUM_WavePerGroup);
                        if (dispSet.Load(srcName3))
                        {
                            var newDispSet = new MelviRix.Data.Core.DisplaySetting(50,
                                MelviRix.Data.Core.DataHelper.NUM_WavePerGroup);
                            newDispSet.Parse(param.dispSetting, false);
                            newDispSet.dataMarks = dispSet.dataMarks;
                            newDispSet.Save(srcName3);
                        }
                        else
                        {
                            dispSet.Parse(param.dispSetting, false);
                            dispSet.Save(srcName3);
                        }
                    }

                    var curDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    var execPath = Path.Combine(curDir, "DAQTestClient.exe");
                    // Uses the same argument layout as the report, with ExportCSV as the action
                    // and the .csv as the destination.
                    var postExecuteParam = string.Format("/ACTION=ExportCSV /SRC=\"{0}\" /DST=\"{1}\"", srcName2, rptName);
                    postExecuteParam = postExecuteParam + " /DEV=\"" + (param.devInfo ?? "").Replace("\"", "") + "\"";
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("postExecuteParam:{0}", postExecuteParam));
                    var startInfo = new ProcessStartInfo(execPath, postExecuteParam);
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.CreateNoWindow = false;
                    // Applies the same 30-second limit as MakeReport; a timeout or a missing .csv
                    // gives FailedToExportCSV.
                    result = Process.Start(startInfo).WaitForExit(30 * 1000);

                    if (result && File.Exists(rptName))
                    {
                        param.csvFilePath = rptName;
                        var fileInfo = new FileInfo(rptName);
                        param.csvFileSize = (int)fileInfo.Length;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                            string.Format("Succeed to export csv. file:{0}, size:{1}", param.csvFilePath, param.csvFileSize));
                    }
                    else
                    {
                        param.csvFilePath = "";
                        ret = ErrorCode.FailedToExportCSV;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to export csv. result:{0}", result));
                    }
                }
                catch (Exception e)
                {
                    ret = ErrorCode.FailedToExportCSV;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to export csv. exception:{0}", e));
                }
            }

            FuncBlock result0 = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            param.dispSetting = null;
            result0.param = param;
            return result0;
        }

        /// <summary>
        /// Converts nothing: it locates the test's trend data file and returns its path and size.
        /// </summary>
        protected FuncBlock ExportBinary(FuncBlock block, FuncParamExportBinary param)
        {
            TestSetting setting = new TestSetting();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetProject(param.testID, out setting);
            });

            if (ret == ErrorCode.Success)
            {
                try
                {
                    var baseDir = param.dataFolder + setting.MakeRelativeFilePath();
                    var trendFileName = setting.MakeTrendDataFileName();
                    var srcName1 = baseDir + trendFileName;

                    // A missing trend file gives FailedToExportBinary and logs the path; the size
                    // is cast to int.
                    if (File.Exists(srcName1))
                    {
                        param.binFilePath = srcName1;
                        var fileInfo = new FileInfo(srcName1);
                        param.binFileSize = (int)fileInfo.Length;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                            string.Format("Succeed to export binary file. file:{0}, size:{1}", param.binFilePath, param.binFileSize));
                    }
                    else
                    {
                        param.binFilePath = "";
                        ret = ErrorCode.FailedToExportBinary;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to export binary file because file does not exist. Path:{0}", srcName1));
                    }
                }
                catch (Exception e)
                {
                    ret = ErrorCode.FailedToExportBinary;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to export binary file. exception:{0}", e));
                }
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Returns the server's per-channel reference counts for one device in chStatusDict, only
        /// on success.
        /// </summary>
        protected FuncBlock GetChannelRefNumList(FuncBlock block, FuncParamGetChannelRefNumList param)
        {
            Dictionary<long, int> refNumDict = new Dictionary<long, int>();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetChannelRefNumList(param.devID, out refNumDict);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.chStatusDict = refNumDict;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Returns one chunk of a file: up to maxSize bytes from fileStartPos, with finished
        /// telling whether the end was reached. To read a whole file, fileStartPos must advance by
        /// each returned length until finished is true.
        /// </summary>
        protected FuncBlock GetDataFile(FuncBlock block)
        {
            FuncParamGetDataFile param = block.param as FuncParamGetDataFile;
            // Sets the values that every failure path returns: no data and finished true.
            param.data = null;
            param.finished = true;

            // Only files in the test server's data folder, where MakeReport, MakeCSV and
            // ExportBinary put the files whose paths they return.
            SystemSetting sysSetting = null;
            // Reads the data folder from the server on every request rather than caching it.
            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetSystemSetting(out sysSetting);
            });
            try
            {
                // The file must lie within the data folder and exist. If the settings call failed,
                // its error is kept; otherwise a path outside the folder or a missing file gives
                // FileNotExist.
                if (ret == ErrorCode.Success && FileServiceHelper.IsWithin(sysSetting.DataFolder, param.filePath) && System.IO.File.Exists(param.filePath))
                {
                    using (var stream = System.IO.File.OpenRead(param.filePath))
                    {
                        stream.Seek(param.fileStartPos, System.IO.SeekOrigin.Begin);
                        // A 1 000-byte file read from 800 with maxSize 512 returns 200 bytes and
                        // finished true; read from 0, it returns 512 bytes at position 512 and
                        // finished false. A start at or past the end reads 0 bytes, so data stays
                        // null and finished stays true.
                        var temp = new byte[param.maxSize];
                        int readBytes = stream.Read(temp, 0, param.maxSize);
                        if (readBytes > 0)
                        {
                            param.data = new byte[readBytes];
                            Array.Copy(temp, param.data, readBytes);
                            param.finished = (stream.Position >= stream.Length);
                        }
                    }
                }
                else if (ret == ErrorCode.Success)
                {
                    ret = ErrorCode.FileNotExist;
                }
            }
            catch (Exception e)
            {
                // Open, seek and read errors, including a negative start or size, become
                // FailedToAccessFile; only the exception message is logged.
                ret = ErrorCode.FailedToAccessFile;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to get data file. exception:{0}", e.Message));
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Starts a device test from the given setting; the ID the server returns is written into
        /// the setting only on success.
        /// </summary>
        protected FuncBlock StartTestDevice(FuncBlock block, FuncParamStartTestDevice param)
        {
            long testID = -1;

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.StartTestDevice(param.setting, out testID);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            if (ret == ErrorCode.Success)
            {
                param.setting.ID = testID;
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Stops the device test by test ID and echoes the parameter.
        /// </summary>
        protected FuncBlock StopTestDevice(FuncBlock block, FuncParamStopTestDevice param)
        {
            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.StopTestDevice(param.testID);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        /// <summary>
        /// Copies the conditions into a plain list; on failure the list is sent empty.
        /// </summary>
        protected FuncBlock GetConditionList(FuncBlock block, FuncParamGetConditionList param)
        {
            ObservableCollection<ConditionSetting> conditionList = new ObservableCollection<ConditionSetting>();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetConditionList(out conditionList);
            });

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            param.Conditions = new List<ConditionSetting>();
            if (ret == ErrorCode.Success)
            {
                foreach (var contcs in conditionList)
                {
                    param.Conditions.Add(contcs);
                }
            }
            result.param = param;
            return result;
        }

        /// <summary>
        /// Looks an item up by reference ID; the result, a test setting, is stored in the
        /// parameter's param field only on success.
        /// </summary>
        protected FuncBlock GetItemByRefID(FuncBlock block)
        {
            FuncParamGetItemByRefID param = block.param as FuncParamGetItemByRefID;
            TestSetting testSetting = new TestSetting();

            ErrorCode ret = executor.Execute((TestServiceClient client) =>
            {
                client.GetItemByRefID(param.refId, out testSetting);
            });

            if (ret == ErrorCode.Success)
            {
                param.param = testSetting;
            }

            FuncBlock result = FuncBlock.MakeBlock(block.func, block.reqNo, (int)ret, GetErrorMessage(ret));
            result.param = param;
            return result;
        }

        private ErrorCode Login(string hostName, string userName, string password, DateTime loginTime, out ServerInfo info, out Version serverVersion, out Version clientVersion, out TimeSpan diffTime)
        {
            const string net_pipe = "net.tcp://";
            var testServerPath = net_pipe + hostName + ":" + testServerPortNo.ToString();
            var fileServerPath = net_pipe + hostName + ":" + fileServerPortNo.ToString();
            ErrorCode ret = ErrorCode.Success;
            if (executor.Open(testServerPath))
            {
                FileServiceExecutor.Open(fileServerPath);

                MD5 md5 = MD5.Create();
                var passwordMd5 = md5.ComputeHash(Encoding.Default.GetBytes(password));
                Version sVer = null;
                Version cVer = GetVersion();
                TimeSpan diff = new TimeSpan(0);

                ret = executor.Execute((TestServiceClient client) =>
                {
                    client.Login(cVer, loginTime, userName, passwordMd5, out sVer, out diff);
                });
                // Server info stays a blank object unless login succeeds; the GetServerInfo call's
                // result does not affect ret.
                ServerInfo serverInfo = new ServerInfo();
                if (ret == ErrorCode.Success)
                {
                    serverVersion = sVer;
                    clientVersion = cVer;
                    diffTime = diff;

                    // Fatal errors from the executor are forwarded to TestServerFatalErrorEvent
                    // only from a successful login on.
                    executor.FatalErrorEvent = TestServerFatalErrorEventFunc;

                    executor.Execute((TestServiceClient client) =>
                    {
                        client.GetServerInfo(out serverInfo);
                    });
                }
                else
                {
                    // On a failed login the versions are still returned, with the server version
                    // as the call left it, and the time difference is zero.
                    serverVersion = sVer;
                    clientVersion = cVer;
                    diffTime = new TimeSpan(0);
                }
                info = serverInfo;
            }
            else
            {
                serverVersion = null;
                clientVersion = GetVersion();
                diffTime = new TimeSpan(0);

                info = new ServerInfo();
                ret = ErrorCode.FailedToConnectTestServer;
            }

            return ret;
        }

        /// <summary>
        /// Detaches the fatal-error forwarding first, so errors raised while logging out or closing
        /// are not forwarded. It then logs out and closes both connections; the logout call's
        /// result is not used.
        /// </summary>
        protected virtual void Logout()
        {
            executor.FatalErrorEvent = null;

            executor.Execute((TestServiceClient client) =>
            {
                client.Logout();
            });

            executor.Close();

            FileServiceExecutor.Close();
        }

        /// <summary>
        /// Raises the public event with this handler as sender and null event args; nothing happens
        /// when no one has subscribed.
        /// </summary>
        private void OnTestServerFatalError()
        {
            if (TestServerFatalErrorEvent != null)
            {
                TestServerFatalErrorEvent(this, null);
            }
        }

        /// <summary>
        /// Adapts the executor's event signature to OnTestServerFatalError; sender and args are not
        /// passed on.
        /// </summary>
        private void TestServerFatalErrorEventFunc(object sender, EventArgs e)
        {
            OnTestServerFatalError();
        }

        /// <summary>
        /// The version of this assembly is what Login sends as the client version.
        /// </summary>
        private Version GetVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version;
        }

        /// <summary>
        /// Success gives an empty message; any other code gives its resource text followed by the
        /// number, so code 12 becomes "&lt;text&gt; (E12)".
        /// </summary>
        private string GetErrorMessage(ErrorCode code)
        {
            var ret = "";
            if (code != ErrorCode.Success)
            {
                ret = string.Format("{0} (E{1})", ResourceHelper.Helper.GetString(code), (int)code);
            }

            return ret;
        }

        /// <summary>
        /// Maps file-service codes onto the shared ErrorCode set; any code not listed, including
        /// success, maps to Success.
        /// </summary>
        protected ErrorCode ConvertErrorCode(FileErrorCode code)
        {
            var ret = ErrorCode.Success;
            switch (code)
            {
                case FileErrorCode.NotExist:
                    ret = ErrorCode.FileNotExist;
                    break;
                case FileErrorCode.OpenDataFileFailed:
                    ret = ErrorCode.FailedToAccessFile;
                    break;
                case FileErrorCode.CommunicationWithServerError:
                    ret = ErrorCode.FailedToConnectTestServer;
                    break;
                case FileErrorCode.FileSizeExceeded:
                    ret = ErrorCode.FileSizeExceeded;
                    break;
                default:
                    ret = ErrorCode.Success;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Reads DTHostName, DTPortNo and DTFPortNo from appSettings. A missing or unparsable port
        /// falls back to 6000 or 6001; for example, "70000" does not fit a ushort and gives 6000.
        /// The host name has no fallback, so a missing key yields null.
        /// </summary>
        private static void GetDAQTestConfig(out string hostName, out ushort portNo, out ushort fsPortNo)
        {
            hostName = ConfigurationManager.AppSettings["DTHostName"];
            ushort defaultDTPort = 6000;
            ushort defaultDTFPort = 6001;
            ushort temp = 0;

            if (ushort.TryParse(ConfigurationManager.AppSettings["DTPortNo"], out temp))
            {
                portNo = temp;
            }
            else
            {
                portNo = defaultDTPort;
            }

            if (ushort.TryParse(ConfigurationManager.AppSettings["DTFPortNo"], out temp))
            {
                fsPortNo = temp;
            }
            else
            {
                fsPortNo = defaultDTFPort;
            }
        }
    }
}
