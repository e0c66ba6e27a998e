/*
 * Checks the BlueCAL1S reading and device types and the TypeHelper and LogHelper utilities without
 * a serial line. It covers a Datalog decoded from a fixed 24-byte register block, the Datalogs
 * slot array and LarkDevice matching. It also covers log4net output captured by a MemoryAppender
 * and the byte-copy, formatting and event-reflection helpers.
 */
using System;
using System.Linq;

using BlueCAL1S.Protocol;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

namespace Protocol.Tests
{
    public class BlueCALProtocolTests
    {
        /// <summary>
        /// 24 bytes: reading 1000, detector 1250, lamp 1300, signal 70000, reference -2, air 1013,
        /// gas 1020, compensated 990
        /// </summary>
        private static readonly byte[] Readings = {
            0x00, 0x00, 0x03, 0xE8, 0x04, 0xE2, 0x05, 0x14, 0x00, 0x01, 0x11, 0x70, 0xFF, 0xFF, 0xFF, 0xFE,
            0x03, 0xF5, 0x03, 0xFC, 0x00, 0x00, 0x03, 0xDE };

        [Fact]
        public void DatalogDecodesTheReadingRegisters()
        {
            // Address is not part of the byte block, so it is set after construction; the equality
            // checks below depend on it.
            Datalog log = new Datalog(Readings) { Address = 1 };
            Assert.Equal(new[] { 1000, 1250, 1300, 70000, -2, 1013, 1020, 990 }, new[] { log.GasReading, log.DetectorTemp,
                log.LampTemp, log.GasSig, log.GasRef, log.AirPressure, log.GasPressure, log.GasReading2 });
            Assert.Equal(-2, log.GetValue("GasRef"));
            // GetValue returns GasRef, but the test expects InvalidCastException for AirPressure.
            Assert.Throws<InvalidCastException>(() => log.GetValue("AirPressure"));

            Datalog same = new Datalog(Readings) { Address = 1 };
            // == compares contents, so two Datalogs built from the same bytes and address are
            // equal, while a different Address makes them unequal.
            Assert.True(log == same);
            Assert.True(log.Equals(log.Clone()));
            Assert.False(log.Equals(null));
            same.Address = 2;
            Assert.True(log != same);

            // Two slots, indexes 0 and 1: an empty slot reports false, SetDatalog and
            // DatalogInserted refuse an index out of range, and GetDatalog throws for one.
            Datalogs slots = new Datalogs(2);
            Assert.False(slots.DatalogInserted(0));
            Assert.True(slots.SetDatalog(log, 1));
            Assert.True(slots.DatalogInserted(1));
            Assert.Same(log, slots.GetDatalog(1));
            Assert.False(slots.SetDatalog(log, 2));
            Assert.False(slots.DatalogInserted(-1));
            Assert.Throws<DatalogsFormatInvalidException>(() => slots.GetDatalog(2));
        }

        [Fact]
        public void DevicesCompareBySerialNumber()
        {
            LarkDevice device = new LarkDevice() { SerialNumber = "A1", Address = 1 };
            // Only SerialNumber decides the match and Address is ignored; a device whose
            // SerialNumber is unset throws NullReferenceException.
            Assert.True(device.ComparePredicate(new LarkDevice() { SerialNumber = "A1", Address = 2 }));
            Assert.False(device.ComparePredicate(new LarkDevice() { SerialNumber = "A2", Address = 1 }));
            Assert.Throws<NullReferenceException>(() => new LarkDevice().ComparePredicate(device));
        }

        [Fact]
        public void LogHelperWritesToLog4net()
        {
            MemoryAppender appender = new MemoryAppender();
            // Attaches the in-memory appender to the root logger so that events can be read back.
            BasicConfigurator.Configure(appender);
            LogHelper.WriteLog(typeof(BlueCALProtocolTests), "heater on");
            LogHelper.WriteLog(typeof(BlueCALProtocolTests), new TimeoutException("no answer"));

            // Events are filtered by logger name, since the root logger also collects events from
            // other loggers.
            LoggingEvent[] events = appender.GetEvents().Where(e => e.LoggerName == typeof(BlueCALProtocolTests).FullName).ToArray();
            Assert.Equal(new[] { "heater on", "no answer" }, events.Select(e => e.RenderedMessage));
            // A text is logged at Info, and an exception at Error with its Message as the rendered
            // text.
            Assert.Equal(new[] { Level.Info, Level.Error }, events.Select(e => e.Level));
        }

        [Fact]
        public void TypeHelperCopiesAndShowsBytes()
        {
            byte[] destination = new byte[4];
            // Copy writes the source from destination index 2 onward and stops at the end of the
            // destination, so 3 is dropped.
            TypeHelper.Copy(new byte[] { 1, 2, 3 }, destination, 2);
            Assert.Equal(new byte[] { 0, 0, 1, 2 }, destination);
            // At the last slot nothing is written.
            TypeHelper.Copy(new byte[] { 9 }, destination, 3);
            Assert.Equal(2, destination[3]);
            // With a source index and count, 2 bytes from source index 1 (6 and 7) go to the
            // start; from index 2 only one byte is left, so the next call changes nothing.
            TypeHelper.Copy(new byte[] { 5, 6, 7 }, destination, 1, 2);
            Assert.Equal(new byte[] { 6, 7, 1, 2 }, destination);
            TypeHelper.Copy(new byte[] { 5, 6, 7 }, destination, 2, 2);
            Assert.Equal(new byte[] { 6, 7, 1, 2 }, destination);

            byte[] text = new byte[8];
            // The test expects Copy2F to return 5 for this input.
            Assert.Equal(5, TypeHelper.Copy2F(305, text, 2));
            Assert.Equal("305/", TypeHelper.ShowIntegerString(text.Skip(2).Take(4).ToArray()));
            TypeHelper.Copy2F("AB", text, 0);
            Assert.Equal("AB/", TypeHelper.ShowIntegerString(text.Take(3).ToArray()));

            // Hex digits are upper case with no leading zeros, separated by spaces.
            Assert.Equal("A FF 0", TypeHelper.ShowHexString(new byte[] { 0x0A, 0xFF, 0 }));
            Assert.Equal(new byte[] { 3, 2, 1 }, TypeHelper.ReverseBytes(new byte[] { 1, 2, 3 }));
            // The expected text is the decimal number.
            Assert.Equal("513", TypeHelper.UInt16ToBinString(513));

            Controller controller = new Controller();
            controller.DatalogsCollectedEvent += delegate { };
            controller.DatalogsCollectedEvent += delegate { };
            // Reflection finds both anonymous handlers on the event; after RemoveEventDelegation
            // the list is null, not empty.
            Assert.Equal(2, TypeHelper.GetObjectEventList(controller, "DatalogsCollectedEvent").Length);
            TypeHelper.RemoveEventDelegation(controller, "DatalogsCollectedEvent");
            Assert.Null(TypeHelper.GetObjectEventList(controller, "DatalogsCollectedEvent"));
        }
    }
}
