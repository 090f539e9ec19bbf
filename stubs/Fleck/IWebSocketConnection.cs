// Stands in for Fleck's IWebSocketConnection: the handlers and calls 017's WSServer and WSComm use.
using System;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<byte[]> OnBinary { get; set; }
        void Send(byte[] message);
        void Close();
    }
}
