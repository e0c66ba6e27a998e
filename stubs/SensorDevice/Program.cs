// Stand-in for the gas sensors: a Modbus RTU slave for each sensor of a data file, on the far end
// of a serial line. It is a plain device model, not a sensor's firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;

using Modbus.IO;

namespace SensorDevice
{
    /// <summary>
    /// mono SensorDevice.exe PORT DATAFILE: answers the requests of the master on PORT for the
    /// sensors that DATAFILE lists. An address that the file lacks gets no answer.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SensorDevice.exe PORT DATAFILE");
                return 2;
            }

            Dictionary<byte, Sensor> sensors = Sensor.Load(args[1]);
            using (SerialPort port = new SerialPort(args[0]))
            {
                // A frame ends where the line falls silent.
                port.ReadTimeout = 20;
                port.Open();
                Console.WriteLine("Answering for {0} sensor(s) on {1}", sensors.Count, args[0]);

                List<byte> frame = new List<byte>();
                byte[] buffer = new byte[256];
                while (true)
                {
                    try
                    {
                        int n = port.Read(buffer, 0, buffer.Length);
                        for (int i = 0; i < n; i++) frame.Add(buffer[i]);
                    }
                    catch (TimeoutException)
                    {
                        if (frame.Count == 0) continue;
                        byte[] request = frame.ToArray();
                        frame.Clear();

                        Sensor sensor;
                        if (!Crc16.Check(request) || !sensors.TryGetValue(request[0], out sensor))
                            continue;
                        byte[] reply = sensor.Answer(request);
                        Crc16.Append(reply);
                        port.Write(reply, 0, reply.Length);
                    }
                }
            }
        }
    }

    /// <summary>
    /// One sensor's registers, from a line of the data file.
    /// </summary>
    public class Sensor
    {
        private const ushort ReadingRegister = 0x2000;
        private const ushort BasicInfoRegister = 0x2100;
        private const ushort ZeroStatus = 0x2200, SpanStatus = 0x2201, ApplyStatus = 0x2202,
            HeaterStatus = 0x2203, RestoreStatus = 0x2204;

        /// <summary>
        /// Byte sizes of the 15 record fields, in the record's order
        /// </summary>
        private static readonly int[] RecordSizes = { 2, 2, 4, 10, 12, 8, 8, 2, 6, 4, 4, 4, 4, 4, 4 };
        /// <summary>
        /// Record fields that are text: gas name, serial number, the two dates, unit name
        /// </summary>
        private static readonly int[] TextFields = { 3, 4, 5, 6, 8 };
        /// <summary>
        /// Byte sizes of the 8 readings, in the order of the reading registers
        /// </summary>
        private static readonly int[] ReadingSizes = { 4, 2, 2, 4, 4, 2, 2, 4 };

        private readonly Dictionary<ushort, ushort> inputRegisters = new Dictionary<ushort, ushort>();

        public byte Address { get; private set; }

        /// <summary>
        /// Reads the sensors of the data file: one a line, fields split by ';', '#' starts a comment
        /// </summary>
        public static Dictionary<byte, Sensor> Load(string path)
        {
            Dictionary<byte, Sensor> sensors = new Dictionary<byte, Sensor>();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                Sensor sensor = new Sensor(line.Split(';'));
                sensors.Add(sensor.Address, sensor);
            }
            return sensors;
        }

        private Sensor(string[] fields)
        {
            if (fields.Length != 1 + RecordSizes.Length + ReadingSizes.Length)
                throw new FormatException("A sensor line needs the address, 15 record fields and 8 readings.");
            Address = byte.Parse(fields[0]);

            List<byte> record = new List<byte>();
            for (int i = 0; i < RecordSizes.Length; i++)
            {
                string field = fields[1 + i].Trim();
                if (Array.IndexOf(TextFields, i) >= 0)
                {
                    byte[] text = new byte[RecordSizes[i]];
                    Encoding.ASCII.GetBytes(field, 0, Math.Min(field.Length, text.Length), text, 0);
                    record.AddRange(text);
                }
                else
                    record.AddRange(BigEndian(long.Parse(field), RecordSizes[i]));
            }
            Store(BasicInfoRegister, record);

            List<byte> readings = new List<byte>();
            for (int i = 0; i < ReadingSizes.Length; i++)
                readings.AddRange(BigEndian(long.Parse(fields[1 + RecordSizes.Length + i].Trim()), ReadingSizes[i]));
            Store(ReadingRegister, readings);

            for (ushort r = ZeroStatus; r <= RestoreStatus; r++)
                inputRegisters[r] = 0;
        }

        /// <summary>
        /// The answer to a request that passed its CRC check, CRC bytes still to fill
        /// </summary>
        public byte[] Answer(byte[] request)
        {
            byte function = request[1];
            if (function != 0x04 && function != 0x06 && function != 0x10)
                return Exception(function, 0x01);
            if (request.Length < 8)
                return Exception(function, 0x03);

            ushort start = Word(request, 2);
            ushort value = Word(request, 4);
            if (function == 0x04)
            {
                if (value == 0 || value > 125) return Exception(function, 0x03);
                byte[] reply = new byte[3 + value * 2 + 2];
                reply[0] = Address; reply[1] = function; reply[2] = (byte)(value * 2);
                for (int i = 0; i < value; i++)
                {
                    ushort register;
                    if (!inputRegisters.TryGetValue((ushort)(start + i), out register))
                        return Exception(function, 0x02);
                    reply[3 + 2 * i] = (byte)(register >> 8);
                    reply[4 + 2 * i] = (byte)register;
                }
                return reply;
            }

            if (function == 0x06)
            {
                switch (start)
                {
                    case 0x1000: inputRegisters[ZeroStatus] = 1; break;
                    case 0x100B: inputRegisters[ApplyStatus] = 1; break;
                    case 0x100D: inputRegisters[RestoreStatus] = 1; break;
                    // The heater status is the value written: 0x00FF on, 0 off.
                    case 0x100C: inputRegisters[HeaterStatus] = value; break;
                    default: return Exception(function, 0x02);
                }
            }
            else
            {
                // The span: two registers, high word first.
                if (start != 0x1001 || value != 2) return Exception(function, 0x02);
                inputRegisters[SpanStatus] = 1;
            }

            // Both writes answer with address, function, register and value or count.
            byte[] echo = new byte[8];
            Array.Copy(request, echo, 6);
            return echo;
        }

        private byte[] Exception(byte function, byte code)
        {
            return new byte[] { Address, (byte)(function | 0x80), code, 0, 0 };
        }

        private void Store(ushort first, List<byte> bytes)
        {
            for (int i = 0; i < bytes.Count / 2; i++)
                inputRegisters[(ushort)(first + i)] = (ushort)((bytes[2 * i] << 8) | bytes[2 * i + 1]);
        }

        private static ushort Word(byte[] bytes, int index)
        {
            return (ushort)((bytes[index] << 8) | bytes[index + 1]);
        }

        private static byte[] BigEndian(long value, int size)
        {
            byte[] bytes = new byte[size];
            for (int i = size - 1; i >= 0; i--, value >>= 8)
                bytes[i] = (byte)value;
            return bytes;
        }
    }
}
