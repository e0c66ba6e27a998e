/*
 * Drives a sensor controller from the command line. It reads the port and addresses from the
 * arguments, acquires the sensors, and prints each one's browsable record properties before
 * calling SNActivated with its serial number. It then subscribes to DatalogsCollectedEvent, starts
 * the datalog query, blocks until three rounds have printed or 30 seconds pass, and stops the
 * query. Next it runs the information, calibration and heater commands on the first device. Last,
 * it shows the sensor record and a Table4Gas in two side-by-side property grids, and returns when
 * that form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

using log4net.Config;

using BitMap.Protocol;
using BlueCAL1S.Protocol;

namespace Example
{
    /// <summary>
    /// The calling program's part: finds the sensors on a serial port, prints their records and
    /// three rounds of readings, sends each command, then shows the setting page.
    /// Usage: mono Example.exe PORT ADDRESS...
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Windows Forms, and the clipboard used by the table editor's import and export buttons,
        /// need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Exit codes are 2 for bad usage, 1 when no sensor answers, and 0 once the form
            // closes.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono Example.exe PORT ADDRESS...");
                return 2;
            }
            BasicConfigurator.Configure();

            Controller controller = new Controller();
            controller.SerialDevice = new SerialPort(args[0]);
            // Each argument after the port is one address, and int.Parse throws on a non-number,
            // e.g. "COM3 1 x".
            int[] addresses = new int[args.Length - 1];
            for (int i = 0; i < addresses.Length; i++)
                addresses[i] = int.Parse(args[i + 1]);
            controller.AcquireSensor(addresses);
            if (controller.GetDevicesCount() == 0)
            {
                Console.Error.WriteLine("No sensor answered.");
                return 1;
            }

            foreach (LarkDevice device in controller.Devices)
            {
                Console.WriteLine("Sensor at address {0}, serial number {1}", device.Address, device.SerialNumber);
                // Only browsable properties are listed, which is the same filter the property grid
                // applies by default.
                foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(device.DeviceInfo,
                    new Attribute[] { BrowsableAttribute.Yes }))
                {
                    Console.WriteLine("  {0,-26} {1}", pd.DisplayName, pd.GetValue(device.DeviceInfo));
                }
                controller.SNActivated(device.SerialNumber);
            }

            // Three rounds of readings
            int rounds = 0;
            ManualResetEvent done = new ManualResetEvent(false);
            controller.DatalogsCollectedEvent += delegate(int rec, DateTime time, List<Datalog> datalogs)
            {
                // Rounds that arrive after the third, before DatalogStop takes effect, are dropped
                // so that exactly three are printed.
                if (rounds == 3) return;
                Console.WriteLine("Round {0} at {1:HH:mm:ss.fff}", rec, time);
                foreach (Datalog d in datalogs)
                {
                    Console.WriteLine("  address {0}: reading {1}, detector {2}, lamp {3}, signal {4}, reference {5}, "
                        + "air pressure {6}, gas pressure {7}, compensated {8}", d.Address, d.GasReading, d.DetectorTemp,
                        d.LampTemp, d.GasSig, d.GasRef, d.AirPressure, d.GasPressure, d.GasReading2);
                }
                if (++rounds == 3) done.Set();
            };
            controller.QueryDatalogStarted();
            // The wait ends at the third round or after 30 seconds, whichever comes first, and the
            // query is stopped either way.
            done.WaitOne(30000);
            controller.DatalogStop();

            // The commands, on the first sensor
            LarkDevice first = controller.Devices[0];
            // info is passed by ref, so the setting page and the form title show whatever
            // GetSensorInformation leaves in it.
            LarkMain info = new LarkMain(false);
            Console.WriteLine("GetSensorInformation: {0}, serial number {1}",
                controller.GetSensorInformation(first.SerialNumber, ref info), info.SensorSN);
            // One status variable serves every command, so each line prints what the call just
            // before it left there.
            ushort result = 0;
            controller.ZeroCalibrate(first.SerialNumber, ref result);
            Console.WriteLine("ZeroCalibrate status: {0}", result);
            controller.SpanCalibrate(first.SerialNumber, 5000, ref result);
            Console.WriteLine("SpanCalibrate status: {0}", result);
            controller.ApplyCalibrationData(first.SerialNumber, ref result);
            Console.WriteLine("ApplyCalibrationData status: {0}", result);
            controller.RestoreUserCalibrationData(first.SerialNumber, ref result);
            Console.WriteLine("RestoreUserCalibrationData status: {0}", result);
            // The heater command takes the device address, not the serial number, and its status
            // prints as four hex digits.
            controller.HeatOnOff(first.Address, true, ref result);
            Console.WriteLine("HeatOnOff on status: 0x{0:X4}", result);
            controller.HeatOnOff(first.Address, false, ref result);
            Console.WriteLine("HeatOnOff off status: 0x{0:X4}", result);
            controller.DatalogStop();

            // The setting page
            Table4Gas table = new Table4Gas();
            table.TableRow = "3";
            table.TableColumn = "4";
            TableLayoutPanel panel = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 2 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Categorized keeps the rows in the order of the models' GetProperties overrides.
            foreach (object page in new object[] { info, table })
            {
                panel.Controls.Add(new PropertyGrid()
                {
                    Dock = DockStyle.Fill, PropertySort = PropertySort.Categorized, SelectedObject = page
                });
            }
            Form form = new Form() { Text = "Sensor " + info.SensorSN, Width = 900, Height = 500 };
            form.Controls.Add(panel);
            Application.Run(form);
            return 0;
        }
    }
}
