/*
 * Describes one sensor found on the bus: its Modbus address, serial number, basic-info block and
 * whether it is chosen for polling; ComparePredicate matches by serial number.
 */
using BitMap.Protocol;

namespace BlueCAL1S.Protocol
{
    public class LarkDevice
    {
        public LarkDevice() {   }

        public int Address { get; set; }

        public bool IsChosen { get; set; }

        public string SerialNumber { get; set; }

        public LarkMain DeviceInfo { get; set; }

        public bool ComparePredicate(LarkDevice another)
        {
            return SerialNumber.Equals(another.SerialNumber);
        }
    }
}
