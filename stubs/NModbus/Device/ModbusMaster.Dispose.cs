// Stand-in for NModbus4 (Modbus.Device): a master is disposable; disposing it closes the stream its
// transport talks over (a serial port's or a TcpClient's), as the client's alarm light does on
// disconnecting.
using System;

namespace Modbus.Device
{
    public abstract partial class ModbusMaster : IDisposable
    {
        public void Dispose()
        {
            transport.Dispose();
        }
    }
}
