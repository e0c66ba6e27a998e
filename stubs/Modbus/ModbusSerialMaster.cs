// Stand-in for the NuGet Modbus package (not served here): an RTU master on a SerialPort.
using System;
using System.IO.Ports;

using Modbus.IO;

namespace Modbus.Device
{
    /// <summary>
    /// Modbus RTU master on a serial line. It builds the request of each function and checks the
    /// data that comes back; the transport frames and sends them.
    /// </summary>
    public class ModbusSerialMaster : IModbusMaster
    {
        private const byte ReadInputRegistersFunction = 0x04;
        private const byte WriteSingleRegisterFunction = 0x06;
        private const byte WriteMultipleRegistersFunction = 0x10;

        private readonly ModbusTransport transport;

        private ModbusSerialMaster(ModbusTransport transport)
        {
            this.transport = transport;
        }

        /// <summary>
        /// Creates an RTU master on the port. The port is kept and used at each call, so it may be
        /// set up and opened later.
        /// </summary>
        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new ModbusTransport(serialPort));
        }

        public ModbusTransport Transport
        {
            get { return transport; }
        }

        /// <summary>
        /// Function 04: reads numberOfPoints input registers from startAddress.
        /// </summary>
        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] reply = transport.Request(slaveAddress, ReadInputRegistersFunction,
                Words(startAddress, numberOfPoints));
            if (reply[0] != numberOfPoints * 2)
                throw new System.IO.IOException(string.Format(
                    "Slave {0} sent {1} data bytes for {2} registers.", slaveAddress, reply[0], numberOfPoints));

            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)((reply[1 + 2 * i] << 8) | reply[2 + 2 * i]);
            return registers;
        }

        /// <summary>
        /// Function 06: writes one holding register; the slave echoes the request.
        /// </summary>
        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            transport.Request(slaveAddress, WriteSingleRegisterFunction, Words(registerAddress, value));
        }

        /// <summary>
        /// Function 16: writes data to the holding registers from startAddress.
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            // The byte count stands between the register count and the values.
            byte[] body = new byte[5 + data.Length * 2];
            Array.Copy(Words(startAddress, (ushort)data.Length), body, 4);
            body[4] = (byte)(data.Length * 2);
            Array.Copy(Words(data), 0, body, 5, data.Length * 2);
            transport.Request(slaveAddress, WriteMultipleRegistersFunction, body);
        }

        /// <summary>
        /// Words as big-endian bytes, as Modbus sends them
        /// </summary>
        private static byte[] Words(params ushort[] words)
        {
            byte[] bytes = new byte[words.Length * 2];
            for (int i = 0; i < words.Length; i++)
            {
                bytes[2 * i] = (byte)(words[i] >> 8);
                bytes[2 * i + 1] = (byte)words[i];
            }
            return bytes;
        }
    }
}
