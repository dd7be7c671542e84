/*
 * Keeps a TCP connection to a local service on loopback port 7575 and exchanges length-prefixed
 * UTF-8 messages with it. Each frame is a five-byte header (a type byte, then a four-byte length)
 * followed by the body. ConnectToServer connects on a background task and starts reading.
 * ReadCallback chains asynchronous receives that alternate between header and body packets, and
 * raises MessageReceivedEvent for each complete body. sendMessage writes the same frame format
 * synchronously.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace HardwareAccess.Services.Scanner
{
    internal class TCPClient
    {
        /// <summary>
        /// Receive buffer for one header or one body. bufferPos counts the bytes already filled
        /// across partial receives, and type stays Unknown for header packets.
        /// </summary>
        private class Packet
        {
            public static readonly int HeaderSize = 5;
            public Guid UserId { get; set; }
            public byte[] buffer;
            public int bufferPos = 0;
            public PacketType type = PacketType.Unknown;

            /// <summary>
            /// Maps a header's type byte to PacketType: 1 gives Message, and a value with no member
            /// gives Unknown.
            /// </summary>
            public static PacketType getMessageType(int val)
            {
                foreach (PacketType e in Enum.GetValues(typeof(PacketType)))
                    if ((int) e == val) return e;
                return PacketType.Unknown;
            }

            public Packet(int size)
            {
                buffer = new byte[size];
            }

            public void Dispose()
            {
                buffer = null;
            }
        }

        private enum PacketType
        {
            Unknown = 0x00,
            Message
        }

        private readonly ILogger logger;
        /// <summary>
        /// Set by shutDown and never cleared, so after the first shutdown ConnectToServer returns
        /// at once and pending reads end quietly.
        /// </summary>
        private bool shutDownClient = false;

        private Socket serverConnectionSocket;

        public event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;
        public event EventHandler ConnectedEvent;

        public event EventHandler ConnectErrorEvent;

        /// <summary>
        /// Raised when the client shuts down on its own: the service closed the connection, a
        /// socket error, or a bad frame header.
        /// </summary>
        public event EventHandler DisconnectedEvent;

        public TCPClient(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// True only while a socket exists and reports connected; the reference is null before
        /// connecting and after shutDown.
        /// </summary>
        public bool Connected
        {
            get
            {
                if (serverConnectionSocket == null)
                    return false;
                if (serverConnectionSocket.Connected == false)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Returns before the connection is made. Success is signalled by ConnectedEvent; failure
        /// by ConnectErrorEvent, after the client has shut itself down.
        /// </summary>
        public void ConnectToServer()
        {
            if (shutDownClient)
                return;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var ipEnd = new IPEndPoint(IPAddress.Loopback, 7575);
                    serverConnectionSocket =
                        new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    serverConnectionSocket.Connect(ipEnd);
                    // The first receive asks for exactly one header; ReadCallback takes over from
                    // there.
                    var pkt = new Packet(Packet.HeaderSize);
                    serverConnectionSocket.BeginReceive(pkt.buffer, 0, Packet.HeaderSize, SocketFlags.None,
                        ReadCallback, pkt);
                    ConnectedEvent?.Invoke(this, EventArgs.Empty);
                    logger.LogDebug("Client Connected");
                }
                catch (Exception exception)
                {
                    logger.LogDebug("Scanner connection error " + exception.StackTrace + " " + exception.Message);
                    shutDown();
                    ConnectErrorEvent?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        /// <summary>
        /// Shutdown runs only while the socket reports connected; Close always runs. The reference
        /// is always cleared.
        /// </summary>
        public void shutDown()
        {
            logger.LogDebug("Client shutDown");
            shutDownClient = true;
            if (serverConnectionSocket != null && serverConnectionSocket.Connected)
                serverConnectionSocket.Shutdown(SocketShutdown.Both);
            serverConnectionSocket?.Close();

            serverConnectionSocket = null;
        }

        /// <summary>
        /// Runs for each completed receive. A short read keeps filling the same packet, and a full
        /// header yields a body packet sized by its length field. A full body raises
        /// MessageReceivedEvent and queues a new header read. A zero-byte read or a socket error is
        /// handled as the peer closing.
        /// </summary>
        public void ReadCallback(IAsyncResult ar)
        {
            var thisPkt = (Packet) ar.AsyncState;
            if (serverConnectionSocket == null || serverConnectionSocket.Connected == false)
            {
                // A socket error leaves the socket not connected; unless the client shut it down
                // itself, that ends the connection as a close by the peer does.
                if (!shutDownClient)
                {
                    shutDown();
                    DisconnectedEvent?.Invoke(this, EventArgs.Empty);
                }
                return;
            }
            var received = serverConnectionSocket.EndReceive(ar, out var socketError);
            if (socketError != SocketError.Success)
                received = 0;
            if (received == 0)
            {
                shutDown();
                DisconnectedEvent?.Invoke(this, EventArgs.Empty);
            }
            else if (received + thisPkt.bufferPos != thisPkt.buffer.Length)
            {
                // For example, a header read that returns 3 bytes sets bufferPos to 3, and the
                // next receive asks for the remaining 2 at offset 3.
                thisPkt.bufferPos += received;
                // shutDown clears the socket reference, so it is checked again before each new
                // receive is queued.
                if (serverConnectionSocket != null)
                    serverConnectionSocket.BeginReceive(thisPkt.buffer, thisPkt.bufferPos,
                        thisPkt.buffer.Length - thisPkt.bufferPos, SocketFlags.None, ReadCallback, thisPkt);
            }
            else
            {
                if (thisPkt.type != PacketType.Unknown)
                {
                    // Handlers run synchronously on the callback thread, before the next header
                    // read is queued.
                    MessageReceivedEvent?.Invoke(this, new MessageReceivedEventArgs
                        {MessageString = Encoding.UTF8.GetString(thisPkt.buffer)});
                    if (serverConnectionSocket != null)
                    {
                        var waitForNewPkt = new Packet(Packet.HeaderSize);
                        serverConnectionSocket.BeginReceive(waitForNewPkt.buffer, 0, Packet.HeaderSize,
                            SocketFlags.None, ReadCallback,
                            waitForNewPkt);
                    }
                }
                else
                {
                    // The length is read with BitConverter in the machine's byte order, matching
                    // sendMessage; on a little-endian machine 10,0,0,0 means a 10-byte body.
                    byte[] lengthBytes = {thisPkt.buffer[1], thisPkt.buffer[2], thisPkt.buffer[3], thisPkt.buffer[4]};
                    var messageLength = BitConverter.ToInt32(lengthBytes, 0);
                    if (messageLength < 0)
                    {
                        logger.LogDebug($"Invalid scanner message length {messageLength}");
                        shutDown();
                        DisconnectedEvent?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    if (serverConnectionSocket != null)
                    {
                        // The body packet carries the header's type, so its completion is handled
                        // as a body rather than as another header.
                        var msgPkt = new Packet(messageLength)
                            {type = Packet.getMessageType(thisPkt.buffer[0])};
                        serverConnectionSocket.BeginReceive(msgPkt.buffer, 0, msgPkt.buffer.Length, SocketFlags.None,
                            ReadCallback, msgPkt);
                    }
                }
            }
        }

        /// <summary>
        /// Frames the message as a header plus body. For example, "{}" is 2 UTF-8 bytes, so on a
        /// little-endian machine it is sent as 1,2,0,0,0 followed by the body. Call only while
        /// Connected is true, since the socket reference is null otherwise.
        /// </summary>
        internal void sendMessage(string message)
        {
            logger.LogDebug($"Client sendMessage {message}");
            var msgbuffer = Encoding.UTF8.GetBytes(message);
            var pmsg = new byte[msgbuffer.Length + Packet.HeaderSize];
            var lenBytes = BitConverter.GetBytes(msgbuffer.Length);
            pmsg[0] = (byte) PacketType.Message;
            pmsg[1] = lenBytes[0];
            pmsg[2] = lenBytes[1];
            pmsg[3] = lenBytes[2];
            pmsg[4] = lenBytes[3];
            Buffer.BlockCopy(msgbuffer, 0, pmsg, Packet.HeaderSize, msgbuffer.Length);
            serverConnectionSocket.Send(pmsg);
        }
    }
}
