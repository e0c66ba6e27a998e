/*
 * Runs Controller against a real serial line. SensorLine links two pseudo-terminals with socat and
 * starts SensorDevice.exe under mono on one end, answering for the sensors written to a text file.
 * The tests open the other end at 19200 baud. xUnit creates one SensorLine for all tests of
 * ControllerTests and disposes it afterwards, so the tests share the line one after another, and
 * each test's Dispose stops the polling of the controller Connect built. Polling rounds reach the
 * test thread through DatalogsCollectedEvent and BlockingRounds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

using BitMap.Protocol;
using BlueCAL1S.Protocol;
using Xunit;

namespace Protocol.Tests
{
    /// <summary>
    /// socat links two pseudo-terminals; the sensor stand-in answers on one end for sensors 1 and
    /// 2, and the tests drive Controller on the other. The test run needs the ptymodem preload.
    /// </summary>
    public sealed class SensorLine : IDisposable
    {
        /// <summary>
        /// A fresh folder for each instance, so a second SensorLine opened inside a test does not
        /// clash with the shared line's links and file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sensorline-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every started process, in start order, for Dispose to stop.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();

        /// <summary>
        /// The link socat creates for the controller side.
        /// </summary>
        public string ControllerPort { get { return Path.Combine(folder, "controller"); } }

        /// <summary>
        /// Sensors at addresses 1 and 2; sensor 2's readings -2, 1248, 1296, 50003, 50110, 1012,
        /// 1018 and -3 are the ones PollingCollectsOneRoundFromEachChosenSensor partly checks.
        /// </summary>
        public SensorLine()
            : this("1;1;1;1;Methane;SN0001;20260115;20290115;3;%LEL;100;50;10;20;5;30;1250;1253;1302;48211;51007;1013;1020;1245",
                "2;2;1;2;CO2;SN0002;20260301;20290301;2;%VOL;5;2;1;2;1;2;-2;1248;1296;50003;50110;1012;1018;-3")
        {
        }

        /// <summary>
        /// Each sensor a line: address; 15 record fields; 8 readings
        /// </summary>
        internal SensorLine(params string[] sensorLines)
        {
            Directory.CreateDirectory(folder);
            string sensors = Path.Combine(folder, "sensors.txt");
            File.WriteAllLines(sensors, sensorLines);

            string device = Path.Combine(folder, "device");
            // raw mode passes every byte through unchanged, and echo=0 stops bytes written to a
            // side from coming back on it.
            Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", device, ControllerPort));
            // Waits up to 100 * 50 ms = 5 s for both links to appear, and goes on without an error
            // if they never do.
            for (int i = 0; i < 100 && !(File.Exists(device) && File.Exists(ControllerPort)); i++) Thread.Sleep(50);
            // SensorDevice.exe must sit next to the test assembly.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SensorDevice.exe");
            Process standIn = Start("mono", string.Format("\"{0}\" {1} {2}", exe, device, sensors));
            // The stand-in says when it answers.
            if (standIn.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("The sensor stand-in did not start.");
        }

        private Process Start(string file, string arguments)
        {
            // Shell execution is off because output redirection requires that; the constructor
            // reads the sensor process's first output line.
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            Process process = Process.Start(info);
            processes.Add(process);
            return process;
        }

        public void Dispose()
        {
            // Stops processes in reverse start order, the sensor process before socat; a process
            // that has already exited makes Kill throw InvalidOperationException, which is
            // ignored.
            foreach (Process process in Enumerable.Reverse(processes))
            {
                try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
            }
            // Removes the links, the sensor file and the folder.
            Directory.Delete(folder, true);
        }
    }

    public class ControllerTests : IClassFixture<SensorLine>, IDisposable
    {
        private readonly SensorLine line;
        /// <summary>
        /// The controller from the last Connect call, stopped in Dispose.
        /// </summary>
        private Controller connected;

        public ControllerTests(SensorLine line)
        {
            this.line = line;
        }

        private Controller Connect()
        {
            Controller controller = new Controller();
            controller.SerialDevice = new SerialPort(line.ControllerPort, 19200);
            controller.Start();
            // Address 3 has no sensor, so only 1 and 2 are acquired.
            controller.AcquireSensor(new[] { 1, 3, 2 });
            return connected = controller;
        }

        /// <summary>
        /// Stops a test's polling even when the test fails, so the next test has the line to itself
        /// </summary>
        public void Dispose()
        {
            if (connected != null) connected.DatalogStop();
        }

        [Fact]
        public void AcquireSensorFindsTheSensorsThatAnswer()
        {
            Controller controller = new Controller();
            // Addresses reported by SNConnectedEvent, in the order they answered.
            List<int> connected = new List<int>();
            controller.SNConnectedEvent += (lark, address) => connected.Add(address);
            controller.SerialDevice = new SerialPort(line.ControllerPort, 19200);
            controller.Start();
            controller.AcquireSensor(new[] { 1, 3, 2 });
            // Stopped here directly because this test does not go through Connect, so Dispose
            // would not stop it.
            controller.DatalogStop();

            // Nothing answers at 3.
            Assert.Equal(new[] { 1, 2 }, connected);
            Assert.Equal(2, controller.GetDevicesCount());
            Assert.Equal(new[] { "SN0001", "SN0002" }, controller.Devices.Select(d => d.SerialNumber));
            Assert.Equal("CO2", controller.Devices[1].DeviceInfo.SensorSubType);
            // Acquired sensors stay unchosen until SNActivated.
            Assert.False(controller.Devices[1].IsChosen);
            Assert.Equal("SN0002", controller.GetSNFromAddress(2));
            Assert.Null(controller.GetSNFromAddress(3));
            Assert.Equal(2, controller.GetAddressFromSN("SN0002"));
            // An unknown serial number gives address 0.
            Assert.Equal(0, controller.GetAddressFromSN("SN9999"));

            controller.SNActivated("SN0002");
            Assert.True(controller.Devices[1].IsChosen);
            // GetSNFromIndex counts chosen sensors only: with just SN0002 chosen, index 0 is
            // SN0002 and index 1 is null.
            Assert.Equal("SN0002", controller.GetSNFromIndex(0));
            Assert.Null(controller.GetSNFromIndex(1));

            // The sensor at 2 is replaced: a rescan maps 2 to the new serial number.
            using (SensorLine replaced = new SensorLine(
                "2;2;1;2;CO2;SN0003;20260301;20290301;2;%VOL;5;2;1;2;1;2;-2;1248;1296;50003;50110;1012;1018;-3"))
            {
                // The same controller moves to the new line's port, which is kept apart from the
                // shared line by its own folder.
                controller.SerialDevice = new SerialPort(replaced.ControllerPort, 19200);
                controller.AcquireSensor(new[] { 2 });
                controller.DatalogStop();
            }
            Assert.Equal("SN0003", controller.GetSNFromAddress(2));
            Assert.Equal(2, controller.GetAddressFromSN("SN0003"));
            // The old serial number no longer maps to any address.
            Assert.Equal(0, controller.GetAddressFromSN("SN0002"));
        }

        [Fact]
        public void PollingCollectsOneRoundFromEachChosenSensor()
        {
            Controller controller = Connect();
            BlockingRounds rounds = new BlockingRounds();
            controller.DatalogsCollectedEvent += rounds.Add;
            // A second activation of the same sensor changes nothing.
            controller.SNActivated("SN0001");
            controller.SNActivated("SN0001");
            controller.SNActivated("SN0002");
            // After ResetREC the first round is numbered 1, as asserted below.
            controller.ResetREC();
            // 250 is the value PollingFrequency must report back.
            controller.SetDAQFrequency(250);
            controller.QueryDatalogStarted();
            Assert.Equal(250, controller.PollingFrequency);

            Tuple<int, List<Datalog>> round = rounds.Next();
            Assert.Equal(1, round.Item1);
            // Sorted because the order within a round is not asserted.
            Assert.Equal(new[] { 1, 2 }, round.Item2.Select(d => d.Address).OrderBy(a => a));
            Datalog second = round.Item2.Single(d => d.Address == 2);
            // These are readings 1, 2, 5, 7 and 8 from sensor 2's line.
            Assert.Equal(new[] { -2, 1248, 50110, 1018, -3 },
                new int[] { second.GasReading, second.DetectorTemp, second.GasRef, second.GasPressure, second.GasReading2 });

            controller.DatalogStop();
            // Sensor 2 is deselected in the middle of a round, once sensor 1 has answered.
            bool deselect = true;
            controller.DatalogReceivedEvent += delegate(Datalog data)
            {
                if (deselect && data.Address == 1)
                {
                    deselect = false;
                    controller.SNDeactivated("SN0002");
                }
            };
            controller.ResetREC();
            // Drops rounds that arrived before the stop, so Next returns a round from the
            // restarted polling.
            rounds.Clear();
            controller.QueryDatalogStarted();
            round = rounds.Next();
            controller.DatalogStop();
            Assert.False(controller.Devices[1].IsChosen);
            Assert.Equal(1, round.Item1);
            // The deselected sensor is left out of the round that was under way.
            Assert.Equal(1, round.Item2.Single().Address);
            // PollingFrequency stays the full-round period after a restart.
            Assert.Equal(250, controller.PollingFrequency);

            // After ClearAll no sensor is chosen.
            controller.ClearAll();
            Assert.Null(controller.GetSNFromIndex(0));
        }

        [Fact]
        public void GetSensorInformationReadsTheRecordBySerialNumber()
        {
            Controller controller = Connect();
            LarkMain lark = new LarkMain(false);
            // Looked up by serial number, with lark filled through the ref argument.
            Assert.True(controller.GetSensorInformation("SN0002", ref lark));
            Assert.Equal("SN0002", lark.SensorSN);
            Assert.Equal("%VOL", lark.UnitCode);
            // An unknown serial number gives false.
            Assert.False(controller.GetSensorInformation("SN9999", ref lark));
            controller.DatalogStop();
        }

        [Fact]
        public void CalibrationCommandsReturnTheSensorStatus()
        {
            Controller controller = Connect();
            // The commands take turns with the polling on the bus.
            controller.SNActivated("SN0001");
            controller.SNActivated("SN0002");
            controller.SetDAQFrequency(250);
            controller.QueryDatalogStarted();
            ushort zero = 0, span = 0, apply = 0, restore = 0;
            controller.ZeroCalibrate("SN0001", ref zero);
            controller.SpanCalibrate("SN0001", 0x00012345, ref span);
            controller.ApplyCalibrationData("SN0001", ref apply);
            controller.RestoreUserCalibrationData("SN0001", ref restore);
            // Each command writes status 1 into its ref argument.
            Assert.Equal(new ushort[] { 1, 1, 1, 1 }, new[] { zero, span, apply, restore });

            // No sensor has that serial number: nothing goes to the broadcast address, so there
            // is no status to wait for, and the result stays as it was.
            ushort result = 7;
            Stopwatch watch = Stopwatch.StartNew();
            controller.ZeroCalibrate("SN9999", ref result);
            // Finishing under 500 ms shows that no reply was awaited.
            Assert.True(watch.ElapsedMilliseconds < 500);
            Assert.Equal(7, result);
            controller.DatalogStop();
        }

        [Fact]
        public void HeaterSwitchesOnAndOff()
        {
            Controller controller = Connect();
            ushort result = 0;
            // Takes the address, not the serial number; the reported status is 0x00FF for on and 0
            // for off.
            controller.HeatOnOff(2, true, ref result);
            Assert.Equal(0x00FF, result);
            controller.HeatOnOff(2, false, ref result);
            Assert.Equal(0, result);
            controller.DatalogStop();
        }

        /// <summary>
        /// Copies each round that the controller hands out, for the test thread to wait on
        /// </summary>
        private class BlockingRounds
        {
            /// <summary>
            /// A queue the event handler fills and the test thread drains; BlockingCollection lets
            /// the two run on different threads.
            /// </summary>
            private readonly System.Collections.Concurrent.BlockingCollection<Tuple<int, List<Datalog>>> rounds =
                new System.Collections.Concurrent.BlockingCollection<Tuple<int, List<Datalog>>>();

            public void Add(int rec, DateTime time, List<Datalog> datalogs)
            {
                // Stores a copy of the list, so the kept round is the one handed out at the time
                // of the event.
                rounds.Add(Tuple.Create(rec, new List<Datalog>(datalogs)));
            }

            public void Clear()
            {
                Tuple<int, List<Datalog>> item;
                // Takes items until the queue is empty, without blocking.
                while (rounds.TryTake(out item)) { }
            }

            public Tuple<int, List<Datalog>> Next()
            {
                Tuple<int, List<Datalog>> round;
                // Waits up to 10000 ms, then fails the test with the message.
                Assert.True(rounds.TryTake(out round, 10000), "no round within 10 s");
                return round;
            }
        }
    }
}
