using System;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.Server.Base
{
    /// <summary>
    /// One client's login: the user, and the database context that serves its calls, one call at
    /// a time (Sync). A context keeps the rows it has read; RefreshDBContext replaces it so the
    /// client sees other clients' changes.
    /// </summary>
    public class Session : IDisposable
    {
        public Guid ID { get; private set; }
        public User User { get; private set; }
        public DateTime LoginTime { get; private set; }
        public DateTime LastAccess { get; set; }
        public ConfigdataEntities Context { get; private set; }
        public readonly object Sync = new object();

        private readonly string connectionString;

        public Session(User user, ConfigdataEntities context, string connectionString)
        {
            ID = Guid.NewGuid();
            User = user;
            LoginTime = DateTime.Now;
            LastAccess = LoginTime;
            Context = context;
            this.connectionString = connectionString;
        }

        public void RefreshContext()
        {
            ConfigdataEntities old = Context;
            Context = new ConfigdataEntities(connectionString);
            old.Dispose();
        }

        public void Dispose()
        {
            Context.Dispose();
        }
    }
}
