// Stand-in for NModbus4 (Modbus.Device): the Modbus TCP master (MBAP framing) over a connected
// TcpClient.
using System.Net.Sockets;
using Modbus.IO;

namespace Modbus.Device
{
    public class ModbusIpMaster : ModbusMaster
    {
        private ModbusIpMaster(ModbusTransport transport) : base(transport)
        {
        }

        /// <summary>The client must be connected; its ReceiveTimeout/SendTimeout bound each exchange.</summary>
        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster(new ModbusIpTransport(tcpClient.GetStream()));
        }
    }
}
