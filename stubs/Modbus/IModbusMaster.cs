// Stand-in for the NuGet Modbus package (not served here): the master members that Controller calls.
using Modbus.IO;

namespace Modbus.Device
{
    /// <summary>
    /// A Modbus master: reads and writes the registers of the slaves on its line.
    /// </summary>
    public interface IModbusMaster
    {
        /// <summary>
        /// The line the requests travel on
        /// </summary>
        ModbusTransport Transport { get; }

        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);

        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }
}
