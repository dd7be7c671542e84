/*
 * Defines three exception types, each taking a message and optionally an inner exception. The
 * first two derive from ApplicationException, so a catch of ApplicationException takes them.
 * SoftwareOperationException derives from Exception directly, so that catch does not take it.
 */
using System;

namespace HardwareAccess.Exceptions
{
    /// <summary>
    /// Thrown by PosPaymentService when opening the POS connection reports an invalid
    /// configuration.
    /// </summary>
    public class HardwareAccessException : ApplicationException
    {
        public HardwareAccessException(string message) : base(message)
        {
        }

        public HardwareAccessException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class HardwareOperationException : ApplicationException
    {
        public HardwareOperationException(string message) : base(message)
        {
        }

        public HardwareOperationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class SoftwareOperationException : Exception
    {
        public SoftwareOperationException(string message) : base(message)
        {
        }

        public SoftwareOperationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
