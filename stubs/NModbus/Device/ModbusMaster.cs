// Stand-in for NModbus4 (Modbus.Device): a Modbus master that builds the request of each function
// code (1, 2, 3, 4, 5, 6, 15, 16, 23), sends it through its transport and checks the response.
using System;
using System.IO;
using Modbus.Data;
using Modbus.IO;

namespace Modbus.Device
{
    public abstract partial class ModbusMaster
    {
        private readonly ModbusTransport transport;

        internal ModbusMaster(ModbusTransport transport)
        {
            this.transport = transport;
        }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadBits(1, slaveAddress, startAddress, numberOfPoints);
        }

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadBits(2, slaveAddress, startAddress, numberOfPoints);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadWords(3, slaveAddress, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadWords(4, slaveAddress, startAddress, numberOfPoints);
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            byte[] request = Pdu(5, coilAddress, (ushort)(value ? 0xFF00 : 0x0000));
            CheckEcho(request, transport.Exchange(slaveAddress, request));
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            byte[] request = Pdu(6, registerAddress, value);
            CheckEcho(request, transport.Exchange(slaveAddress, request));
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] request = Pdu(16, startAddress, (ushort)data.Length, DataPacking.PackWords(data));
            CheckEcho(request, transport.Exchange(slaveAddress, request));
        }

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            byte[] request = Pdu(15, startAddress, (ushort)data.Length, DataPacking.PackBits(data));
            CheckEcho(request, transport.Exchange(slaveAddress, request));
        }

        public ushort[] ReadWriteMultipleRegisters(byte slaveAddress, ushort startReadAddress, ushort numberOfPointsToRead,
            ushort startWriteAddress, ushort[] writeData)
        {
            byte[] values = DataPacking.PackWords(writeData);
            byte[] request = new byte[10 + values.Length];
            request[0] = 23;
            PutWord(request, 1, startReadAddress);
            PutWord(request, 3, numberOfPointsToRead);
            PutWord(request, 5, startWriteAddress);
            PutWord(request, 7, (ushort)writeData.Length);
            request[9] = (byte)values.Length;
            Array.Copy(values, 0, request, 10, values.Length);
            byte[] response = transport.Exchange(slaveAddress, request);
            CheckByteCount(response, numberOfPointsToRead * 2);
            return DataPacking.UnpackWords(response, 2, numberOfPointsToRead);
        }

        private bool[] ReadBits(byte functionCode, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] response = transport.Exchange(slaveAddress, Pdu(functionCode, startAddress, numberOfPoints));
            CheckByteCount(response, (numberOfPoints + 7) / 8);
            return DataPacking.UnpackBits(response, 2, numberOfPoints);
        }

        private ushort[] ReadWords(byte functionCode, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] response = transport.Exchange(slaveAddress, Pdu(functionCode, startAddress, numberOfPoints));
            CheckByteCount(response, numberOfPoints * 2);
            return DataPacking.UnpackWords(response, 2, numberOfPoints);
        }

        private static byte[] Pdu(byte functionCode, ushort address, ushort value)
        {
            byte[] pdu = new byte[5];
            pdu[0] = functionCode;
            PutWord(pdu, 1, address);
            PutWord(pdu, 3, value);
            return pdu;
        }

        private static byte[] Pdu(byte functionCode, ushort address, ushort quantity, byte[] values)
        {
            byte[] pdu = new byte[6 + values.Length];
            pdu[0] = functionCode;
            PutWord(pdu, 1, address);
            PutWord(pdu, 3, quantity);
            pdu[5] = (byte)values.Length;
            Array.Copy(values, 0, pdu, 6, values.Length);
            return pdu;
        }

        private static void PutWord(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }

        /// <summary>A read answer is [function, byte count, data]; the count must be what was asked for.</summary>
        private static void CheckByteCount(byte[] response, int expected)
        {
            if (response.Length < 2 || response[1] != expected || response.Length != 2 + expected)
            {
                throw new IOException(String.Format("Modbus response carries {0} data bytes, expected {1}.",
                    response.Length < 2 ? 0 : response[1], expected));
            }
        }

        /// <summary>A write answer repeats the first four data bytes of the request (address and value or quantity).</summary>
        private static void CheckEcho(byte[] request, byte[] response)
        {
            if (response.Length != 5)
            {
                throw new IOException("Modbus write response has the wrong length.");
            }
            for (int i = 1; i < 5; i++)
            {
                if (response[i] != request[i])
                {
                    throw new IOException("Modbus write response does not match the request.");
                }
            }
        }
    }
}
