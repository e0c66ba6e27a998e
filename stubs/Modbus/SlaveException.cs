// Stand-in for the NuGet Modbus package (not served here): a slave's exception reply.
using System;

namespace Modbus
{
    /// <summary>
    /// Thrown when a slave answers with an exception reply (function code | 0x80).
    /// </summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte slaveAddress, byte function, byte exceptionCode)
            : base(string.Format("Slave {0} refused function {1} with exception code {2}.",
                slaveAddress, function, exceptionCode))
        {
            ExceptionCode = exceptionCode;
        }

        /// <summary>
        /// The exception code of the reply, e.g. 1 illegal function, 2 illegal data address
        /// </summary>
        public byte ExceptionCode { get; private set; }
    }
}
