// Stand-in for NModbus4 (Modbus.Device): masters that frame requests as Modbus RTU or ASCII, on a
// serial port or over a TCP connection.
using System.IO.Ports;
using System.Net.Sockets;
using Modbus.IO;

namespace Modbus.Device
{
    public class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(ModbusTransport transport) : base(transport)
        {
        }

        /// <summary>The port must be open; its ReadTimeout/WriteTimeout bound each exchange.</summary>
        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new ModbusRtuTransport(serialPort.BaseStream));
        }

        public static ModbusSerialMaster CreateAscii(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new ModbusAsciiTransport(serialPort.BaseStream));
        }

        /// <summary>The client must be connected; its ReceiveTimeout/SendTimeout bound each exchange.</summary>
        public static ModbusSerialMaster CreateRtu(TcpClient tcpClient)
        {
            return new ModbusSerialMaster(new ModbusRtuTransport(tcpClient.GetStream()));
        }

        public static ModbusSerialMaster CreateAscii(TcpClient tcpClient)
        {
            return new ModbusSerialMaster(new ModbusAsciiTransport(tcpClient.GetStream()));
        }
    }
}
