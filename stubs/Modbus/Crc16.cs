// Stand-in for the NuGet Modbus package (not served here): the RTU frame check, shared with the
// sensor stand-in.
namespace Modbus.IO
{
    /// <summary>
    /// Modbus CRC-16: polynomial 0xA001 (reflected), start value 0xFFFF, low byte sent first.
    /// </summary>
    internal static class Crc16
    {
        public static ushort Compute(byte[] frame, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Fills the last two bytes of frame with the CRC of the bytes before them.
        /// </summary>
        public static void Append(byte[] frame)
        {
            ushort crc = Compute(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
        }

        /// <summary>
        /// True when the last two bytes of frame are the CRC of the bytes before them.
        /// </summary>
        public static bool Check(byte[] frame)
        {
            if (frame.Length < 4) return false;
            ushort crc = Compute(frame, frame.Length - 2);
            return frame[frame.Length - 2] == (byte)crc && frame[frame.Length - 1] == (byte)(crc >> 8);
        }
    }
}
