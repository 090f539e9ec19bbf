// Stand-in for the device link inside Yokogawa's MX100/DA100 communication API (DAQMX100.dll,
// DAQDA100.dll), used by the DAQMX100 and DAQDA100 stand-ins beside it. Written from its caller
// 003 ProxyImpl only.
//
// open<Dev>(address) connects over TCP to "host" (the device's default port: MX100 34316,
// DA100 34150, the ports 041's drivers name) or "host:port", and returns a handle above zero
// (0 and errCode 1 when the address is empty or the connection fails). Every other call sends one
// line "<function> <arguments>" (the API function's name, arguments after the handle, separated
// by spaces, invariant culture, LF-ended, Latin-1) and reads one reply line (CR LF or LF):
//   - int and double functions: the number;
//   - to...(buffer) functions: the text, copied into the caller's buffer (at most its length);
//     the result is the number of bytes copied.
// close<Dev> sends nothing and closes the link (0). A call on an unknown handle, a link error, no
// reply within 3 s or a reply that is not a number gives -1 (int functions and to...(buffer)
// functions) or NaN (double functions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

sealed class DAQLink
{
    public const int Failed = -1;
    const int TimeoutMs = 3000;
    static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    static readonly Dictionary<int, DAQLink> links = new Dictionary<int, DAQLink>();
    static int lastHandle;

    readonly TcpClient client;
    readonly NetworkStream stream;

    DAQLink(TcpClient client)
    {
        this.client = client;
        stream = client.GetStream();
    }

    public static int Open(byte[] address, int defaultPort, out int errCode)
    {
        errCode = 1;
        string text = address == null ? "" : Latin1.GetString(address).TrimEnd('\0').Trim();
        if (text.Length == 0)
        {
            return 0;
        }
        string host = text;
        int port = defaultPort;
        int colon = text.LastIndexOf(':');
        if (colon >= 0)
        {
            host = text.Substring(0, colon);
            if (!int.TryParse(text.Substring(colon + 1), out port))
            {
                return 0;
            }
        }
        TcpClient client = new TcpClient();
        try
        {
            client.Connect(host, port);
            client.ReceiveTimeout = TimeoutMs;
            client.SendTimeout = TimeoutMs;
        }
        catch (Exception)
        {
            client.Close();
            return 0;
        }
        lock (links)
        {
            errCode = 0;
            links[++lastHandle] = new DAQLink(client);
            return lastHandle;
        }
    }

    public static int Close(int handle)
    {
        DAQLink link;
        lock (links)
        {
            if (!links.TryGetValue(handle, out link))
            {
                return Failed;
            }
            links.Remove(handle);
        }
        link.client.Close();
        return 0;
    }

    /// <summary>Sends the call and returns the reply line, or null on any failure.</summary>
    static string Call(int handle, string function, object[] args)
    {
        DAQLink link;
        lock (links)
        {
            if (!links.TryGetValue(handle, out link))
            {
                return null;
            }
        }
        var line = new StringBuilder(function);
        foreach (object arg in args)
        {
            line.Append(' ').Append(Convert.ToString(arg, CultureInfo.InvariantCulture));
        }
        line.Append('\n');
        lock (link)
        {
            try
            {
                byte[] bytes = Latin1.GetBytes(line.ToString());
                link.stream.Write(bytes, 0, bytes.Length);
                var reply = new MemoryStream();
                int b;
                while ((b = link.stream.ReadByte()) != '\n')
                {
                    if (b < 0)
                    {
                        return null;
                    }
                    reply.WriteByte((byte)b);
                }
                return Latin1.GetString(reply.ToArray()).TrimEnd('\r');
            }
            catch (IOException)
            {
                return null;
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
        }
    }

    public static int CallInt(int handle, string function, params object[] args)
    {
        int value;
        string reply = Call(handle, function, args);
        return reply != null && int.TryParse(reply.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            ? value : Failed;
    }

    public static double CallDouble(int handle, string function, params object[] args)
    {
        double value;
        string reply = Call(handle, function, args);
        return reply != null && double.TryParse(reply.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            ? value : double.NaN;
    }

    public static int CallText(int handle, byte[] buffer, int length, string function, params object[] args)
    {
        string reply = Call(handle, function, args);
        if (reply == null || buffer == null)
        {
            return Failed;
        }
        byte[] bytes = Latin1.GetBytes(reply);
        int count = Math.Min(bytes.Length, Math.Min(length, buffer.Length));
        Array.Copy(bytes, buffer, count);
        return count;
    }
}
