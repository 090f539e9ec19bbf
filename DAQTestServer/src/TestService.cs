using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using MelviRix.Data.Engine;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.TestServer
{
    /// <summary>
    /// The test server's service: one instance serves every client (ServiceHost singleton, calls
    /// in parallel). Login opens a Session; every other operation runs inside the session its id
    /// names, one call per session at a time, over that session's database context, and returns
    /// NotConnected for an id that names no open session. The operations are split by area into
    /// TestService.*.cs.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple,
        AddressFilterMode = AddressFilterMode.Any)]
    public partial class TestService : ITestService
    {
        /// <summary>A session that makes no call for this long is closed.</summary>
        public static readonly TimeSpan SessionTimeout = TimeSpan.FromMinutes(30);

        private readonly string connectionString;
        private readonly ServerConfig config;
        private readonly DataEngine engine;
        private readonly Dictionary<Guid, Session> sessions = new Dictionary<Guid, Session>();
        private readonly object sessionsSync = new object();

        /// <summary>
        /// connectionString: the ConfigdataEntities connection string of a created database; engine:
        /// the data engine, set up with the trial licence data, whose drivers give the supported
        /// devices.
        /// </summary>
        public TestService(string connectionString, ServerConfig config, DataEngine engine = null)
        {
            this.connectionString = connectionString;
            this.config = config;
            this.engine = engine;
        }

        /// <summary>Closes every session (at the end of the program).</summary>
        public void Close()
        {
            if (backupTimer != null)
            {
                backupTimer.Dispose();
            }
            CloseTests();
            lock (sessionsSync)
            {
                foreach (Session session in sessions.Values)
                {
                    session.Dispose();
                }
                sessions.Clear();
            }
        }

        private int OnlineClientNum
        {
            get
            {
                lock (sessionsSync)
                {
                    RemoveExpiredSessions();
                    return sessions.Values.Count(s => User.IsNormalUser(s.User.Name));
                }
            }
        }

        private Session FindSession(Guid sessionID)
        {
            lock (sessionsSync)
            {
                RemoveExpiredSessions();
                Session session;
                sessions.TryGetValue(sessionID, out session);
                if (session != null)
                {
                    session.LastAccess = DateTime.Now;
                }
                return session;
            }
        }

        private void RemoveExpiredSessions()
        {
            DateTime limit = DateTime.Now - SessionTimeout;
            foreach (Session session in sessions.Values.Where(s => s.LastAccess < limit).ToList())
            {
                sessions.Remove(session.ID);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Session of {0} timed out.", session.User.Name));
                lock (session.Sync)
                {
                    session.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs work in the session sessionID; an exception is logged and answered with
        /// UnknownError.
        /// </summary>
        private ErrorCode RunSession(Guid sessionID, Func<Session, ErrorCode> work)
        {
            Session session = FindSession(sessionID);
            if (session == null)
            {
                return ErrorCode.NotConnected;
            }
            lock (session.Sync)
            {
                try
                {
                    return work(session);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                    return ErrorCode.UnknownError;
                }
            }
        }

        /// <summary>Runs work in the session's database context.</summary>
        private ErrorCode Run(Guid sessionID, Func<ConfigdataEntities, ErrorCode> work)
        {
            return RunSession(sessionID, session => work(session.Context));
        }

        private static ErrorCode Found(bool found)
        {
            return found ? ErrorCode.Success : ErrorCode.NodeNotFound;
        }

        private static ErrorCode Added(bool added)
        {
            return added ? ErrorCode.Success : ErrorCode.SERVER_ADD_NODE_FAILED;
        }

        private static ErrorCode Saved(bool saved)
        {
            return saved ? ErrorCode.Success : ErrorCode.DBSaveFailed;
        }
    }
}
