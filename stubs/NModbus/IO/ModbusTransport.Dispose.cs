// Stand-in for NModbus4 (Modbus.IO): disposing a transport closes its stream.
namespace Modbus.IO
{
    public abstract partial class ModbusTransport
    {
        internal void Dispose()
        {
            stream.Dispose();
        }
    }
}
