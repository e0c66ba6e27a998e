// Stand-in for the NuGet Modbus package (not served here): RTU framing on a SerialPort.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;

namespace Modbus.IO
{
    /// <summary>
    /// Sends RTU frames (slave id, function code, data, CRC-16 low byte first) on the serial port
    /// and reads the whole reply back.
    /// </summary>
    public class ModbusTransport
    {
        private readonly SerialPort serialPort;

        internal ModbusTransport(SerialPort serialPort)
        {
            this.serialPort = serialPort;
        }

        /// <summary>
        /// Milliseconds to wait for a complete reply; it is the port's read timeout.
        /// </summary>
        public int ReadTimeout
        {
            get { return serialPort.ReadTimeout; }
            set { serialPort.ReadTimeout = value; }
        }

        /// <summary>
        /// Sends one request and returns the data of the reply, without slave id, function code
        /// and CRC.
        /// </summary>
        internal byte[] Request(byte slaveAddress, byte function, byte[] data)
        {
            byte[] frame = new byte[data.Length + 4];
            frame[0] = slaveAddress;
            frame[1] = function;
            Array.Copy(data, 0, frame, 2, data.Length);
            Crc16.Append(frame);

            serialPort.DiscardInBuffer();
            serialPort.Write(frame, 0, frame.Length);

            Stopwatch watch = Stopwatch.StartNew();
            byte[] head = Read(2, watch);
            byte[] rest;
            if ((head[1] & 0x80) != 0)
                rest = Read(3, watch);
            else if (head[1] == 0x04)
            {
                byte[] count = Read(1, watch);
                rest = Concat(count, Read(count[0] + 2, watch));
            }
            else
                rest = Read(6, watch);

            byte[] reply = Concat(head, rest);
            if (!Crc16.Check(reply))
                throw new IOException(string.Format("Reply of slave {0} fails its CRC check.", slaveAddress));
            if (reply[0] != slaveAddress || (reply[1] & 0x7F) != function)
                throw new IOException(string.Format(
                    "Reply from slave {0} function {1} does not answer slave {2} function {3}.",
                    reply[0], reply[1] & 0x7F, slaveAddress, function));
            if ((reply[1] & 0x80) != 0)
                throw new SlaveException(slaveAddress, function, reply[2]);

            byte[] result = new byte[reply.Length - 4];
            Array.Copy(reply, 2, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Reads count bytes, throwing TimeoutException when they are not all there in time.
        /// </summary>
        private byte[] Read(int count, Stopwatch watch)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                if (ReadTimeout >= 0 && watch.ElapsedMilliseconds > ReadTimeout)
                    throw new TimeoutException("The slave's reply did not come in time.");
                offset += serialPort.Read(buffer, offset, count - offset);
            }
            return buffer;
        }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] all = new byte[first.Length + second.Length];
            first.CopyTo(all, 0);
            second.CopyTo(all, first.Length);
            return all;
        }
    }
}
