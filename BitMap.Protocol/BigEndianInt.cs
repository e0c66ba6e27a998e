using System.IO;

namespace BitMap.Protocol
{
    /// <summary>
    /// A 4-byte signed number stored most significant byte first.
    /// </summary>
    public class BigEndianInt
    {
        private byte[] byData = new byte[4];

        /// <summary>
        /// The value, e.g. 00 00 03 E8 gives 1000 and FF FF FF FE gives -2
        /// </summary>
        public int Signal
        {
            get { return (byData[0] << 24) | (byData[1] << 16) | (byData[2] << 8) | byData[3]; }
        }

        /// <summary>
        /// Reads the next 4 bytes of the stream. A short stream leaves the rest of the bytes as they
        /// were.
        /// </summary>
        /// <param name="stream">stream to read</param>
        public void Deserialize(Stream stream)
        {
            stream.Read(byData, 0, byData.Length);
        }
    }
}
