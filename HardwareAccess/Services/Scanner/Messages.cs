/*
 * Defines the JSON messages exchanged over TCPClient with the scanner service. MessageBase
 * serializes and parses them with Json.NET, and MessageReceivedEventArgs carries a received
 * frame's decoded text.
 */
using System;
using Newtonsoft.Json;

namespace HardwareAccess.Services.Scanner
{
    /// <summary>
    /// Json.NET writes enums as numbers by default, so reordering these members changes the
    /// serialized values.
    /// </summary>
    public enum MessageType
    {
        ScanDocument,
        ScanIdentityDocument,
        PageScanned,
        ScanError,
        FeederEmptyError,
        ScanFinished
    }

    public enum ScanType
    {
        Invalid,
        Document,
        IdentityCard
    }

    public class MessageBase
    {
        public MessageType MessageType { get; set; }

        public static string ToString<T>(T message)
        {
            return JsonConvert.SerializeObject(message);
        }

        /// <summary>
        /// The caller picks T; fields absent from the JSON keep their defaults.
        /// </summary>
        public static T FromString<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }

    public class PageScannedMessage : MessageBase
    {
        public string ImageFront { get; set; }
        public string ImageBack { get; set; }
        public string OutputFolder { get; set; }
    }

    public class StartScanMessage : MessageBase
    {
        public string Directory { get; set; }
    }

    public class ScanErrorMessage : MessageBase
    {
        public string Message { get; set; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public string MessageString;
    }
}
