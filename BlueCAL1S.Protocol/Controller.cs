/*
 * Polls gas sensors over a Modbus RTU serial link and sends them calibration and heater commands.
 * AcquireSensor reads each given address's basic-info block, adds unseen serial numbers to Devices
 * and maps the address to its serial number; SNActivated and SNDeactivated choose the polled
 * addresses. After QueryDatalogStarted, 10 ms timer ticks read one chosen address per polling slot
 * in rotation, under _lock. DatalogReceived gathers the decoded Datalogs until every chosen
 * address has reported, then raises DatalogsCollectedEvent. Each command opens the port through
 * Start, writes a register, waits 500 ms outside the lock and reads a status register back.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO.Ports;
using System.Globalization;

using BitMap.Protocol;

using Modbus.Device;
using Modbus.IO;

namespace BlueCAL1S.Protocol
{
    public class Controller
    {
        /// <summary>
        /// Static, so one counter is shared by every Controller; it counts completed rounds, is
        /// passed to DatalogsCollectedEvent, and ClearAll and ResetREC set it back to 0.
        /// </summary>
        private static int datalogRec = 0;

        /// <summary>
        /// Tick period of the timer in milliseconds; a poll can only begin on a tick, so the real
        /// spacing is pollingSlot rounded up to the tick after the slot has passed.
        /// </summary>
        private static int TimerInterval = 10;
        /// <summary>
        /// Read timeout in milliseconds given to the Modbus transport; a sensor that doesn't answer
        /// within it makes the read throw, which every caller here catches and logs.
        /// </summary>
        private static int SessionTimeout = 500;

        /// <summary>
        /// Raised by AcquireSensor for each address whose basic-info read succeeds; the constructor
        /// subscribes SNConnected to it.
        /// </summary>
        public event SNConnectedEventHandler SNConnectedEvent;
        /// <summary>
        /// Raised by QueryDatalog with each decoded reading; the constructor subscribes
        /// DatalogReceived, so it runs on the polling thread.
        /// </summary>
        public event DatalogReceivedEventHandler DatalogReceivedEvent;
        /// <summary>
        /// Raised with the round counter, its time stamp and the round's list once one reading from
        /// each polled address is in.
        /// </summary>
        public event DatalogsCollectedEventHandler DatalogsCollectedEvent;

        /// <summary>
        /// Clears the counter, the partial round and the polled addresses together under _lock;
        /// Devices, their IsChosen flags and the address-to-serial map are kept.
        /// </summary>
        public void ClearAll()
        {
            lock (_lock)
            {
                datalogRec = 0;
                datalogs.Clear();
                addresses.Clear();
            }
        }

        /// <summary>
        /// The setter copies the settings into the existing SerialPort instead of replacing it,
        /// because modbusMaster was built over that instance in the constructor; it closes the port
        /// first since SerialPort refuses a new PortName while open, and the next Start reopens it.
        /// </summary>
        public SerialPort SerialDevice
        {
            get { return serialdevice; }
            set
            {
                if (serialdevice.IsOpen) serialdevice.Close();
                serialdevice.PortName = value.PortName;
                serialdevice.BaudRate = value.BaudRate;
                serialdevice.DataBits = value.DataBits;
                serialdevice.Parity = value.Parity;
                serialdevice.StopBits = value.StopBits;
            }
        }
        
        /// <summary>
        /// Period in milliseconds of one full round over the polled addresses, default 1000;
        /// QueryDatalogStarted divides it among them, so a change applies only on its next call.
        /// </summary>
        public int PollingFrequency { get; set; }

        /// <summary>
        /// Set true by QueryDatalogStarted and false by DatalogStop.
        /// </summary>
        public bool Started { get; set; }
        public bool Paused { get; set; }

        /// <summary>
        /// Readings of the current round, at most one per address; cleared when the round completes
        /// or the polled set changes.
        /// </summary>
        private List<Datalog> datalogs = new List<Datalog>(20);
        /// <summary>
        /// Address to serial number, written by AcquireSensor and read by the lookups that every
        /// serial-number command goes through.
        /// </summary>
        private Dictionary<int, string> SNS = new Dictionary<int, string>(20);

        /// <summary>
        /// One entry per distinct serial number found by AcquireSensor; IsChosen marks the ones
        /// being polled.
        /// </summary>
        public List<LarkDevice> Devices = new List<LarkDevice>(20);
        /// <summary>
        /// Addresses being polled, in polling order; its Count is also the number of readings that
        /// completes a round.
        /// </summary>
        private List<int> addresses = new List<int>(20);
        
        /// <summary>
        /// Time stamp of the most recently completed round.
        /// </summary>
        private DateTime datalogDateTime;

        private readonly object _lock = new object();
        
        private SerialPort serialdevice;

        /// <summary>
        /// When the last poll began; a tick polls once at least pollingSlot ms have passed since
        /// then.
        /// </summary>
        private DateTime datalogSampleTime;
        private int pollingSlot;//ms from one poll to the next, PollingFrequency shared among the chosen addresses
        private int index;//index is used for QueryDatalog within lock for async calling
        private readonly Stopwatch _stopwatch = new Stopwatch();

        private IModbusMaster modbusMaster;
        private System.Timers.Timer timer;

        /// <summary>
        /// The port is created before the Modbus master because the master is built over it; the
        /// timer is created stopped and gets its Elapsed handler only in QueryDatalogStarted.
        /// </summary>
        public Controller()
        {
            PollingFrequency = 1000;

            serialdevice = new SerialPort();
            timer = new System.Timers.Timer(TimerInterval);

            SNConnectedEvent += new SNConnectedEventHandler(SNConnected);
            DatalogReceivedEvent += new DatalogReceivedEventHandler(DatalogReceived);

            modbusMaster = ModbusSerialMaster.CreateRtu(serialdevice);
            modbusMaster.Transport.ReadTimeout = SessionTimeout;
        }

        /// <summary>
        /// Opens the port if closed; an open failure is logged and swallowed, so the Modbus call
        /// that follows fails on its own and is logged by its caller's catch.
        /// </summary>
        public void Start()
        {
            try
            {
                if (!serialdevice.IsOpen) serialdevice.Open();
            }
            catch (Exception e) { LogHelper.WriteLog(GetType(), e); }
        }

        /// <summary>
        /// Example: PollingFrequency 1000 with 3 addresses gives 333 ms per address; with 10
        /// addresses the 100 is raised to the 125 ms floor, so a round then takes 1250 ms, not
        /// 1000. With no address the whole period is used as the slot.
        /// </summary>
        public void QueryDatalogStarted()
        {
            int pm = addresses.Count > 0 ? PollingFrequency / addresses.Count : PollingFrequency;
            if (pm < 125) pm = 125;
            // PollingFrequency keeps the full-round period, so calling this again divides it anew.
            pollingSlot = pm;
            timer.Interval = TimerInterval;
            // Starting the clock now makes the first poll wait one full slot.
            datalogSampleTime = DateTime.Now;
            try
            {
                // Removing before adding leaves exactly one subscription however often this is
                // called; removing a handler that isn't subscribed does nothing.
                timer.Elapsed -= QueryDatalogTick;
            }
            finally
            {
                // Restarting at 0 makes polling begin with the first chosen address.
                index = 0;
                timer.Elapsed += QueryDatalogTick;
            }
            timer.Start();

            timer.Enabled = true;

            Started = true;
            Paused = false;
        }

        /// <summary>
        /// Stops the ticks and closes the port; the Elapsed handler stays attached, and the next
        /// Modbus call reopens the port through Start.
        /// </summary>
        public void DatalogStop()
        {
            try
            {
                timer.Stop();
                serialdevice.Close();
                Started = false;
            }
            catch (Exception e) { LogHelper.WriteLog(GetType(), e); }
        }

        /// <summary>
        /// Polls the current position in a copy of the chosen addresses; with none chosen, the
        /// modulo in the overload divides by zero, and that exception is caught and logged here, so
        /// such a tick polls nothing.
        /// </summary>
        public void QueryDatalog()
        {
            try
            {
                QueryDatalog(addresses.ToArray());
            }
            catch (Exception e) { LogHelper.WriteLog(GetType(), e); }
        }

        public void QueryDatalog(int[] iAddress)
        {
            Start();

            // Wraps the position that the tick advances, e.g. with 3 addresses an index of 3
            // becomes 0; it also brings the position back in range after an address is removed.
            index %= iAddress.Length;

            try
            {
                // Reads 12 input registers from the readings block, 24 bytes once unpacked.
                ushort[] inputs = modbusMaster.ReadInputRegisters((byte)(iAddress[index]),
                            (ushort)RegisterModbusCAL.Reading, 0x0c);//(0x2000), (0x000C)
                Datalog data = new Datalog();
                data.Address = iAddress[index];
                using (MemoryStream ms = new MemoryStream())
                {
                    BinaryWriter bw = new BinaryWriter(ms);
                    // On a little-endian machine BitConverter gives the low byte first, so writing
                    // d[1] then d[0] puts each register back in big-endian order, e.g. 0x1234
                    // becomes 0x12, 0x34, the order Datalog.Decoding reads.
                    for (int i = 0; i < inputs.Length; i++)
                    {
                        byte[] d = BitConverter.GetBytes(inputs[i]);
                        bw.Write(d[1]);
                        bw.Write(d[0]);
                    }

                    data.Decoding(ms.ToArray());
                }
                
                // Runs DatalogReceived on this thread, so when called from a tick it still holds
                // _lock.
                DatalogReceivedEvent.Invoke(data);
            }
            catch (Exception e) { LogHelper.WriteLog(GetType(), e); }
        }

        /// <summary>
        /// A serial number already in Devices is skipped, so rescans add no duplicates; the stored
        /// Address of that existing entry is not updated here.
        /// </summary>
        private void SNConnected(LarkMain larkMain, int address)
        {
            foreach (LarkDevice l in Devices)
                if (l.SerialNumber.Equals(larkMain.SensorSN))
                    return;
            LarkDevice larkDevice = new LarkDevice();
            larkDevice.SerialNumber = larkMain.SensorSN;
            larkDevice.Address = address;
            larkDevice.IsChosen = false;
            larkDevice.DeviceInfo = larkMain;
            Devices.Add(larkDevice);
        }

        /// <summary>
        /// Marks the first device with this serial number and queues its address for polling once;
        /// an unknown serial number is ignored.
        /// </summary>
        public void SNActivated(string strSerialNumber)
        {
            lock (_lock)
            {
                foreach (LarkDevice l in Devices)
                {
                    if (l.SerialNumber.Equals(strSerialNumber))
                    {
                        l.IsChosen = true;
                        // An address already queued is not queued again, so the round still
                        // reaches the count it needs.
                        if (!addresses.Contains(l.Address)) addresses.Add(l.Address);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Takes the device's address out of polling and drops the round collected so far, which
        /// could otherwise never match the new address count.
        /// </summary>
        public void SNDeactivated(string strSerialNumber)
        {
            lock (_lock)
            {
                foreach (LarkDevice l in Devices)
                {
                    if (l.SerialNumber.Equals(strSerialNumber))
                    {
                        l.IsChosen = false;
                        addresses.Remove(l.Address);
                        datalogs.Clear();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Example with polled addresses 1, 2, 3: readings from 1, 2, 2, 3 keep the first reading
        /// from 2 and drop the second, the round completes at 3, the counter rises and the list is
        /// cleared. A reading from an address no longer polled is dropped.
        /// </summary>
        private void DatalogReceived(Datalog data)
        {
            if (!addresses.Contains(data.Address))
                return;
            if (DatalogAlreadyExisted(data)) return;

            datalogs.Add(data);

            if (datalogs.Count == addresses.Count)
            {
                datalogRec++;
                datalogDateTime = DateTime.Now;
                // The lock is on the list object, not _lock, so it only excludes other code that
                // locks the same list.
                lock (datalogs)
                {
                    try
                    {
                        // Handlers get the live list, which is cleared right after they return, so
                        // a handler that keeps the readings must copy them; a handler exception is
                        // logged and the round is still cleared.
                        DatalogsCollectedEvent.Invoke(datalogRec, datalogDateTime, datalogs);
                    }
                    catch (Exception e) { LogHelper.WriteLog(GetType(), e); }
                }
                datalogs.Clear();
            }
        }

        /// <summary>
        /// Matches by address only, so a second reading from the same sensor within one round
        /// counts as existing.
        /// </summary>
        private bool DatalogAlreadyExisted(Datalog data)
        {
            foreach (Datalog d in datalogs)
                if (d.Address == data.Address)
                    return true;

            return false;
        }

        public string GetSNFromAddress(int address)
        {
            if (SNS.ContainsKey(address)) return SNS[address];
            else return null;
        }

        /// <summary>
        /// index is a position in the polled list, not a Modbus address, and hides the field of the
        /// same name; a position past the end gives null, while a negative one throws from the list
        /// indexer.
        /// </summary>
        public string GetSNFromIndex(int index)
        {
            if (index < addresses.Count) return GetSNFromAddress(addresses[index]);
            else return null;
        }

        /// <summary>
        /// Linear search over the map; if two addresses held the same serial number, whichever the
        /// dictionary enumerates first is returned.
        /// </summary>
        public int GetAddressFromSN(string serialNumber)
        {
            foreach (KeyValuePair<int, string> pair in SNS)
            {
                if (pair.Value == serialNumber) return pair.Key;
            }
            // 0 is returned when no sensor has that serial number. It is the Modbus broadcast
            // address, so the commands send nothing for it.
            return 0x00;
        }


        /// <summary>
        /// Example: with a 333 ms slot and 10 ms ticks, about every 34th tick polls and the rest
        /// return at once. Taking the new time from the tick rather than adding the slot lets a
        /// tick's lateness carry into the next wait.
        /// </summary>
        private void QueryDatalogTick(object sender, ElapsedEventArgs e)
        {
            // _lock keeps ticks from overlapping each other and the commands on the Modbus master,
            // because System.Timers.Timer can fire on several pool threads while a slow Modbus
            // read is still running.
            lock (_lock)
            {
                DateTime current = DateTime.Now;
                if ((current - datalogSampleTime).TotalMilliseconds >= pollingSlot)
                {
                    QueryDatalog();
                    // Advancing after the poll moves on even when the read failed, since
                    // QueryDatalog catches its own exceptions, so one silent sensor doesn't stall
                    // the rotation.
                    index++;
                    datalogSampleTime = current;
                }
            }
        }


        /// <summary>
        /// Only stores the period; pollingSlot is recomputed in QueryDatalogStarted, so that must
        /// run again for the new value to take effect.
        /// </summary>
        public void SetDAQFrequency(int milliseconds)
        {
            PollingFrequency = milliseconds;
        }

        /// <summary>
        /// Starts a new count and drops the partial round while keeping the polled addresses,
        /// unlike ClearAll.
        /// </summary>
        public void ResetREC()
        {
            lock (_lock)
            {
                datalogRec = 0;
                datalogs.Clear();
            }
        }

        public int GetDevicesCount()
        {
            return Devices.Count;
        }

        /// <summary>
        /// The lock is taken per address, so polling ticks can run between sensors during a scan. A
        /// sensor that fails to answer is logged by message and skipped, and the remaining
        /// addresses are still read.
        /// </summary>
        public void AcquireSensor(int[] iAddress)
        {
            Start();
            // Sensor Activation
            for (int i = 0; i < iAddress.Length; i++)
            {
                lock (_lock)
                {
                    try
                    {
                        // Reads 39 registers, 78 bytes, of basic information for LarkMain to
                        // parse.
                        ushort[] registers = modbusMaster.ReadInputRegisters((byte)iAddress[i],
                            (ushort)RegisterModbusCAL.BasicInfo, 39);
                        LarkMain larkmain = new LarkMain(false);
                        using (MemoryStream ms = new MemoryStream())
                        {
                            BinaryWriter bw = new BinaryWriter(ms);
                            for (int j = 0; j < registers.Length; j++)
                            {
                                byte[] d = BitConverter.GetBytes(registers[j]);
                                bw.Write(d[1]);
                                bw.Write(d[0]);
                            }
                            // The writer leaves the stream at its end, so it is rewound before
                            // LarkMain reads it.
                            ms.Seek(0, SeekOrigin.Begin);
                            larkmain.Serialize(ms, FileAccess.Read);
                        }
                        // SNConnected runs first, on this thread and still inside _lock.
                        SNConnectedEvent.Invoke(larkmain, iAddress[i]);
                        // A rescan maps the address to the serial number of the sensor now there.
                        SNS[iAddress[i]] = larkmain.SensorSN;
                    }
                    catch (Exception e)
                    {
                        LogHelper.WriteLog(GetType(), e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the serial number has no mapped address or the read fails; larkMain
        /// is filled in place rather than replaced, so the caller must pass an existing instance.
        /// </summary>
        public bool GetSensorInformation(string serialNumber, ref LarkMain larkMain)
        {
            Start();
            int address = GetAddressFromSN(serialNumber);
            if (address == 0x00) return false;
            lock (_lock)
            {
                try
                {
                    ushort[] registers = modbusMaster.ReadInputRegisters((byte)address,
                        (ushort)RegisterModbusCAL.BasicInfo, 39);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        BinaryWriter bw = new BinaryWriter(ms);
                        for (int j = 0; j < registers.Length; j++)
                        {
                            byte[] b = BitConverter.GetBytes(registers[j]);
                            bw.Write(b[1]);
                            bw.Write(b[0]);
                        }
                        ms.Seek(0, SeekOrigin.Begin);
                        larkMain.Serialize(ms, FileAccess.Read);
                    }
                }
                catch (Exception e)
                {
                    LogHelper.WriteLog(GetType(), e.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// result keeps whatever the caller set when the serial number is unknown or the status
        /// read fails, and a failed write still goes on to the status read. The 500 ms pause sits
        /// outside the lock, so polling continues while the sensor works.
        /// </summary>
        public void RestoreUserCalibrationData(string serialNumber, ref ushort result)
        {
            Start();
            int address = GetAddressFromSN(serialNumber);
            if (address == 0x00) return;

            lock (_lock)
            {
                try
                {
                    // restore factory calibration
                    ushort data = 0xFFFF;
                    // 0xFFFF is the value written to trigger the restore register.
                    modbusMaster.WriteSingleRegister((byte)address, (ushort)(RegisterModbusCAL.RestoreCalibration), data);
                    LogHelper.WriteLog(GetType(), string.Format("Restored Sensor {0} Factory Calibration", serialNumber));
                }
                catch (Exception e) { LogHelper.WriteLog(GetType(), e.Message); }
            }

            Thread.Sleep(500);
            lock (_lock)
            {
                try
                {
                    ushort[] status = modbusMaster.ReadInputRegisters((byte)address,
                        (ushort)RegisterModbusCAL.RestoreCalibrationStatus, 1);
                    result = status[0];
                }
                catch (Exception e) { LogHelper.WriteLog(GetType(), e.Message); }
            }
        }

        /// <summary>
        /// Same write, wait, read sequence as RestoreUserCalibrationData, on the zero-calibration
        /// register and its status register.
        /// </summary>
        public void ZeroCalibrate(string serialNumber, ref ushort result)
        {
            Start();
            int address = GetAddressFromSN(serialNumber);
            if (address == 0x00) return;

            lock (_lock)
            {
                try
                {
                    ushort data = 0xFFFF;
                    modbusMaster.WriteSingleRegister((byte)address,
                        (ushort)(RegisterModbusCAL.ZeroCalibration), data);
                    LogHelper.WriteLog(GetType(), "Zero Calibrate " + serialNumber);
                }
                catch (Exception e) { LogHelper.WriteLog(GetType(), e.Message); }
            }

            Thread.Sleep(500);
            lock (_lock)
            {
                try
                {
                    ushort[] status = modbusMaster.ReadInputRegisters((byte)address,
                        (ushort)RegisterModbusCAL.ZeroCalibrationStatus, 1);
                    result = status[0];
                }
                catch (Exception e) { LogHelper.WriteLog(GetType(), e.Message); }
            }
        }

        /// <summary>
        /// The span is written across two consecutive registers, high word first, then its status
        /// is read after the same 500 ms pause.
        /// </summary>
        public void SpanCalibrate(string serialNumber, uint uSpan, ref ushort result)
        {
            Start();
            int address = GetAddressFromSN(serialNumber);
            if (address == 0x00) return;

            lock (_lock)
            {
                try
                {
                    // Example: 74565 is formatted as "00012345" and split into 0x0001 and 0x2345,
                    // the same as taking uSpan >> 16 and its low 16 bits.
                    string str = string.Format("{0:X8}", uSpan);
                    ushort[] span = new ushort[]{
                          ushort.Parse(str.Substring(0, 4), NumberStyles.HexNumber),
                          ushort.Parse(str.Substring(4, 4), NumberStyles.HexNumber)
                        };
                    modbusMaster.WriteMultipleRegisters((byte)address, 
                        (ushort)(RegisterModbusCAL.SpanCalibration), span);
                    LogHelper.WriteLog(GetType(), "Span Calibrate " + serialNumber);
                }
                catch (Exception e) { LogHelper.WriteLog(GetType(), e.Message); }
            }

            Thread.Sleep(500);
            lock (_lock)
            {
                try
                {
                    ushort[] status = modbusMaster.ReadInputRegisters((byte)address,
                        (ushort)RegisterModbusCAL.SpanCalibrationStatus, 1);
                    result = status[0];
                }
                catch (Exception e) { LogHelper.WriteLog(GetType(), e.Message); }
            }
        }

        /// <summary>
        /// Same sequence as the other calibration commands, on the activate register; result keeps
        /// its prior value if the serial number is unknown or the status read fails.
        /// </summary>
        public void ApplyCalibrationData(string serialNumber, ref ushort result)
        {
            Start();
            int address = GetAddressFromSN(serialNumber);
            if (address == 0x00) return;

            lock (_lock)
            {
                try
                {
                    ushort data = 0xFFFF;
                    modbusMaster.WriteSingleRegister((byte)address, 
                        (ushort)(RegisterModbusCAL.ActivateCalibration), data);
                    LogHelper.WriteLog(GetType(), string.Format("Overwriting Sensor {0} Calibration Data...", serialNumber));
                }
                catch (Exception e) { LogHelper.WriteLog(GetType(), e.Message); }
            }

            Thread.Sleep(500);
            lock (_lock)
            {
                try
                {
                    ushort[] status = modbusMaster.ReadInputRegisters((byte)address, 
                        (ushort)RegisterModbusCAL.ActivateCalibrationStatus, 1);
                    result = status[0];
                }
                catch (Exception e) { LogHelper.WriteLog(GetType(), e.Message); }
            }
        }

        /// <summary>
        /// Takes the Modbus address directly, so there is no serial lookup and no check against 0;
        /// 0xFF switches the heater on and 0x00 switches it off.
        /// </summary>
        public void HeatOnOff(int iAddress, bool bOn, ref ushort result)
        {
            Start();
            lock (_lock)
            {
                try
                {
                    ushort data = (ushort)(bOn ? 0xFF : 0x00);
                    modbusMaster.WriteSingleRegister((byte)iAddress,
                        (ushort)(RegisterModbusCAL.Heater), data);
                    LogHelper.WriteLog(GetType(), bOn ? "Heat On" : "Heat Off");
                }
                catch (Exception e) { LogHelper.WriteLog(GetType(), e.Message); }
            }

            Thread.Sleep(500);
            lock (_lock)
            {
                try
                {
                    ushort[] status = modbusMaster.ReadInputRegisters((byte)iAddress,
                        (ushort)RegisterModbusCAL.HeaterStatus, 1);
                    result = status[0];
                }
                catch (Exception e) { LogHelper.WriteLog(GetType(), e.Message); }
            }
        }
    }
}
