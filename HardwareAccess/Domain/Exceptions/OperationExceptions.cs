/*
 * Nine exception types, each naming one kind of failed hardware operation or transaction. Each
 * passes only its message to Exception and adds nothing else, so a catch block tells the failures
 * apart by type alone. None of them takes an inner exception, so a cause can travel only in the
 * message text. All derive straight from Exception, so catching one of them never catches another.
 */
using System;

namespace HardwareAccess.Domain.Exceptions
{
    public class ScanOperationException : Exception
    {
        public ScanOperationException(string message) : base(message)
        {
        }
    }

    public class FingerprintAccessException : Exception
    {
        public FingerprintAccessException(string message) : base(message)
        {
        }
    }

    public class CardAccessException : Exception
    {
        public CardAccessException(string message) : base(message)
        {
        }
    }

    public class TransactionFailedException : Exception
    {
        public TransactionFailedException(string message) : base(message)
        {
        }
    }

    public class SignatureReadOperationException : Exception
    {
        public SignatureReadOperationException(string message) : base(message)
        {
        }
    }

    public class OpenDepositOperationException : Exception
    {
        public OpenDepositOperationException(string message) : base(message)
        {
        }
    }

    public class CloseDepositOperationException : Exception
    {
        public CloseDepositOperationException(string message) : base(message)
        {
        }
    }

    public class PrintingOperationException : Exception
    {
        public PrintingOperationException(string message) : base(message)
        {
        }
    }

    public class UsbAccessException : Exception
    {
        public UsbAccessException(string message) : base(message)
        {
        }
    }
}
