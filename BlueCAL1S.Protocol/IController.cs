using System;
using System.Collections.Generic;

using BitMap.Protocol;

namespace BlueCAL1S.Protocol
{
    // Register Address
    // 8192: 0x2000, Readings
    // 8448: 0x2100, Basic Information
    // 4096: 0x1000, Zero Calibration
    // 4097: 0x1001, SPAN Calibration
    // 4107: 0x100B, Activate Sensor Calibration Data
    // 4108: 0x100C, Heater control < Modbus Function code is 6>
    // 4109: 0x100D, Restore current calibration data to factory default value
    internal enum RegisterModbusCAL
    {
        ZeroCalibration = 0x1000,
        SpanCalibration = 4097,
        ActivateCalibration = 4107,
        Heater = 0x100c,
        RestoreCalibration = 0x100d,
        Reading = 0x2000,
        BasicInfo = 0x2100,
        ZeroCalibrationStatus = 0x2200,
        SpanCalibrationStatus = 0x2201,
        ActivateCalibrationStatus = 0x2202,
        HeaterStatus = 0x2203,
        RestoreCalibrationStatus = 0x2204
    }

    public delegate void SNConnectedEventHandler(LarkMain larkMain, int address);
    public delegate void DatalogReceivedEventHandler(Datalog data);
    public delegate void DatalogsCollectedEventHandler(int rec, DateTime dt, List<Datalog> datalogs);

    /// <summary>
    /// Controller does not implement this interface; it has no Stop(), and DatalogStop() does that
    /// job.
    /// </summary>
    public interface IController
    {
        event SNConnectedEventHandler SNConnectedEvent;
        event DatalogReceivedEventHandler DatalogReceivedEvent;

        void Start();
        void Stop();
    }
}
