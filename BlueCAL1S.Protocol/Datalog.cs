/*
 * Holds one decoded readings block from a sensor. Decoding reads the big-endian payload in a fixed
 * field order into BigEndianInt readers and two-byte arrays, and the properties rebuild the values
 * from them on each access. Equality compares the address and every reading, which Datalogs relies
 * on to tell filled slots from Default.
 */
using System;
using System.IO;

using BitMap.Protocol;

namespace BlueCAL1S.Protocol
{
    public class Datalog
    {
        public int Address { get; set; }

        /// <summary>
        /// Declaration order differs from the payload order, which Decoding alone fixes.
        /// </summary>
        private BigEndianInt byGasReading = new BigEndianInt();
        private BigEndianInt byGasCompensationReading = new BigEndianInt();

        private BigEndianInt byGasSig_CTS = new BigEndianInt();
        private BigEndianInt byGasRef_CTS = new BigEndianInt();

        private byte[] bySensorDet_Temp = new byte[2];//检测器温度
        private byte[] bySensorLamp_Temp = new byte[2];//光源温度
        private byte[] byAirPressure = new byte[2];//大气压力
        private byte[] byGasPressure = new byte[2];//气室压力

        public Datalog() {    }

        /// <summary>
        /// One shared instance; Datalogs fills its empty slots with references to it.
        /// </summary>
        public static Datalog Default = new Datalog();
        /// <summary>
        /// Each two-byte field is read high byte first, e.g. bytes 0x03, 0xE8 give 1000.
        /// </summary>
        public ushort AirPressure { get { return (ushort)((byAirPressure[0] << 8) + byAirPressure[1]); } }
        public ushort GasPressure { get { return (ushort)((byGasPressure[0] << 8) + byGasPressure[1]); } }


        public int GasReading { get { return byGasReading.Signal; } }
        public int GasReading2 { get { return byGasCompensationReading.Signal; } }
        public int GasSig { get { return byGasSig_CTS.Signal; } }
        public int GasRef { get { return byGasRef_CTS.Signal; } }
        public ushort DetectorTemp { get { return (ushort)((bySensorDet_Temp[0] << 8) + bySensorDet_Temp[1]); } }
        public ushort LampTemp { get { return (ushort)((bySensorLamp_Temp[0] << 8) + bySensorLamp_Temp[1]); } }


        public Datalog(byte[] data)
        {
            Decoding(data);
        }

        /// <summary>
        /// Fields are read in payload order: gas reading, detector temperature, lamp temperature,
        /// signal, reference, air pressure, gas pressure, compensation reading. On a short payload
        /// MemoryStream.Read returns fewer bytes, leaving the byte arrays it doesn't reach holding
        /// their previous contents.
        /// </summary>
        public void Decoding(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(data, 0, data.Length);
                ms.Seek(0, SeekOrigin.Begin);

                byGasReading.Deserialize(ms);
                ms.Read(bySensorDet_Temp, 0, bySensorDet_Temp.Length);
                ms.Read(bySensorLamp_Temp, 0, bySensorLamp_Temp.Length);
                byGasSig_CTS.Deserialize(ms);
                byGasRef_CTS.Deserialize(ms);
                ms.Read(byAirPressure, 0, byAirPressure.Length);
                ms.Read(byGasPressure, 0, byGasPressure.Length);
                byGasCompensationReading.Deserialize(ms);
            }
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the readers and byte arrays, and a later
        /// Decoding on either one changes both.
        /// </summary>
        public Datalog Clone() { return (Datalog)MemberwiseClone(); }

        /// <summary>
        /// Works only for int properties such as GasReading or Address; a ushort property's boxed
        /// value can't be unboxed to int and throws InvalidCastException, and an unknown name
        /// throws on the null PropertyInfo.
        /// </summary>
        public int GetValue(string propertyName) 
        {
            return (int)GetType().GetProperty(propertyName).GetValue(this, null);
        }

        /// <summary>
        /// Every compared value is an integer, so a difference below double.Epsilon means exact
        /// equality; both operands must be non-null.
        /// </summary>
        public static bool operator ==(Datalog dl1, Datalog dl2)
        {
            return dl1.Address == dl2.Address &&
                    Math.Abs(dl1.DetectorTemp - dl2.DetectorTemp) < double.Epsilon &&
                    Math.Abs(dl1.LampTemp - dl2.LampTemp) < double.Epsilon &&
                    Math.Abs(dl1.AirPressure - dl2.AirPressure) < double.Epsilon &&
                    Math.Abs(dl1.GasPressure - dl2.GasPressure) < double.Epsilon &&
                    Math.Abs(dl1.GasReading - dl2.GasReading) < double.Epsilon &&
                    Math.Abs(dl1.GasReading2 - dl2.GasReading2) < double.Epsilon &&
                    Math.Abs(dl1.GasSig - dl2.GasSig) < double.Epsilon &&
                    Math.Abs(dl1.GasRef - dl2.GasRef) < double.Epsilon;
        }

        public static bool operator !=(Datalog dl1, Datalog dl2) { return !(dl1 == dl2); }

        public override bool Equals(object obj)
        {
            Datalog dlog = obj as Datalog;
            // Casting to object checks for null without re-entering the overloaded ==.
            if ((object)dlog == null) return false;
            return this == dlog;
        }

        /// <summary>
        /// A constant keeps equal datalogs at equal hashes, but every instance then falls in the
        /// same bucket of a hash-based collection.
        /// </summary>
        public override int GetHashCode() { return 0; }
    }
}
