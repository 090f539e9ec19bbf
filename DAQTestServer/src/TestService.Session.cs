using System;
using System.Collections.Generic;
using System.IO;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.TestServer
{
    public partial class TestService
    {
        /// <summary>
        /// ProductInfo of the trial that the server always runs as (DESIGN, licence): all zero,
        /// long enough for the bytes the parts read (client seats [0], tests [1], plug-in panels
        /// [4..29], driver ids up to 40055 in 029).
        /// </summary>
        public const int ProductInfoLength = 64;

        /// <summary>The trial's end user: none.</summary>
        public const string TrialEndUserName = "";

        /// <summary>The server's version, which a client's major and minor version must match.</summary>
        public static Version ServerVersion
        {
            get { return typeof(TestService).Assembly.GetName().Version; }
        }

        /// <summary>
        /// Opens a session for a user whose password (MD5 of the typed text) matches: the web
        /// gateway's built-in user (006 User.CheckWebSuperUser), else a user of the database. A
        /// client of another major.minor version gets InValidSWVersion, which it shows with both
        /// versions; diffTime is the server's clock minus the client's loginTime.
        /// </summary>
        public ErrorCode Login(Version clientVersion, DateTime loginTime, string userName, byte[] password, out Version serverVersion, out TimeSpan diffTime, out Guid sessionID)
        {
            serverVersion = ServerVersion;
            diffTime = TimeSpan.Zero;
            sessionID = Guid.Empty;

            if (clientVersion == null || clientVersion.Major != serverVersion.Major || clientVersion.Minor != serverVersion.Minor)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Login of {0} refused: client version {1}, server version {2}.", userName, clientVersion, serverVersion));
                return ErrorCode.InValidSWVersion;
            }

            ConfigdataEntities context = new ConfigdataEntities(connectionString);
            User user;
            try
            {
                if (!User.CheckWebSuperUser(userName, password, out user) && !PermissionManager.Authenticate(context, userName, password, out user))
                {
                    context.Dispose();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Login of {0} refused: unknown user or wrong password.", userName));
                    return ErrorCode.LoginFailed;
                }
            }
            catch (Exception ex)
            {
                context.Dispose();
                LogWriter.Instance.WriteToLog(ex);
                return ErrorCode.UnknownError;
            }

            Session session = new Session(user, context, connectionString);
            lock (sessionsSync)
            {
                sessions.Add(session.ID, session);
            }
            diffTime = session.LoginTime - loginTime;
            sessionID = session.ID;
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("{0} logged in.", userName));
            return ErrorCode.Success;
        }

        public ErrorCode Logout(Guid sessionID)
        {
            Session session;
            lock (sessionsSync)
            {
                if (sessions.TryGetValue(sessionID, out session))
                {
                    sessions.Remove(sessionID);
                }
            }
            if (session == null)
            {
                return ErrorCode.NotConnected;
            }
            lock (session.Sync)
            {
                session.Dispose();
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("{0} logged out.", session.User.Name));
            return ErrorCode.Success;
        }

        public ErrorCode KeepAlive(Guid sessionID)
        {
            return RunSession(sessionID, session => ErrorCode.Success);
        }

        /// <summary>
        /// The trial that the server runs as: no end user, all-zero product bytes, no overdue
        /// trial; and the sessions (of normal users: not the web gateway's, 006 User.IsNormalUser)
        /// and running tests of now.
        /// </summary>
        public ErrorCode GetServerInfo(Guid sessionID, out ServerInfo info)
        {
            ServerInfo result = new ServerInfo();
            ErrorCode code = Run(sessionID, context =>
            {
                List<TestNode> running;
                DBTest.GetRunningTestItems(context, out running);
                Version version = ServerVersion;
                result = new ServerInfo
                {
                    MajorVersion = version.Major,
                    SubVersion = version.Minor,
                    EndUserName = TrialEndUserName,
                    TrialOverdueStatus = false,
                    ProductInfo = new byte[ProductInfoLength],
                    OnlineClientNum = OnlineClientNum,
                    RunningTestNum = running.Count
                };
                return ErrorCode.Success;
            });
            info = result;
            return code;
        }

        /// <summary>The free space of the disk that holds the data folder, in bytes.</summary>
        public ErrorCode QueryServerStatus(Guid sessionID, out ServerStatus status)
        {
            ServerStatus result = new ServerStatus();
            ErrorCode code = RunSession(sessionID, session =>
            {
                result = new ServerStatus { HardDiskFreeSpace = GetFreeSpace(config.DataFolder), trialMode = true };
                return ErrorCode.Success;
            });
            status = result;
            return code;
        }

        /// <summary>
        /// The drive that holds the folder's full path, the one with the longest root (the folder
        /// need not exist yet); 0 when there is none.
        /// </summary>
        private static long GetFreeSpace(string folder)
        {
            string path = Path.GetFullPath(folder);
            DriveInfo best = null;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                string root = drive.RootDirectory.FullName;
                bool holds = path.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                    (path.Length == root.Length || root.EndsWith(Path.DirectorySeparatorChar.ToString()) || path[root.Length] == Path.DirectorySeparatorChar);
                if (holds && (best == null || root.Length > best.RootDirectory.FullName.Length) && drive.IsReady)
                {
                    best = drive;
                }
            }
            return best != null ? best.AvailableFreeSpace : 0;
        }
    }
}
