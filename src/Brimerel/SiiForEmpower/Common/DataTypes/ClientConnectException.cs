using System;

namespace Brimerel.SiiForEmpower.Common.DataTypes
{
    /// <summary>
    /// Thrown when the driver cannot connect to the instrument.
    /// </summary>
    public class ClientConnectException : Exception
    {
        public ClientConnectException(string message) : base(message)
        {
        }

        public ClientConnectException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
