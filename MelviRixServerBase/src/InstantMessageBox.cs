using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Message;

namespace MelviRix.Server.Base
{
    /// <summary>
    /// The server's instant messages for its clients: each gets the next number (from 0) and the
    /// time it was put; the newest MaxMessageNum are kept.
    /// </summary>
    public class InstantMessageBox
    {
        public const int MaxMessageNum = 10000;

        private readonly List<InstantMessage> messages = new List<InstantMessage>();
        private long nextNo = 0;

        /// <summary>Numbers and keeps a System message about the object objectID (a test; -1: none).</summary>
        public InstantMessage Put(InstantMessageCode code, long objectID, string message)
        {
            lock (messages)
            {
                InstantMessage msg = new InstantMessage
                {
                    MessageNo = nextNo++,
                    Time = DateTime.Now,
                    Type = InstantMessageType.System,
                    Code = code,
                    ObjectID = objectID,
                    Message = message
                };
                messages.Add(msg);
                if (messages.Count > MaxMessageNum)
                {
                    messages.RemoveAt(0);
                }
                return msg;
            }
        }

        /// <summary>The messages numbered from startNo to endNo (-1: the newest).</summary>
        public List<InstantMessage> Get(long startNo, long endNo)
        {
            lock (messages)
            {
                return messages.Where(m => m.MessageNo >= startNo && (endNo < 0 || m.MessageNo <= endNo)).ToList();
            }
        }

        /// <summary>The messages put at startTime or later.</summary>
        public List<InstantMessage> Get(DateTime startTime)
        {
            lock (messages)
            {
                return messages.Where(m => m.Time >= startTime).ToList();
            }
        }
    }
}
