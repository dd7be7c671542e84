// Stands in for the scanning service on 127.0.0.1:7575: a scan takes the sheets (image files) from
// the feeder folder named by env SCANNER_FEEDER and moves them into the folder the client asks for.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ScanServer
{
    public static class Program
    {
        private const byte MessagePacket = 1;
        private const int ScanDocument = 0;
        private const int ScanIdentityDocument = 1;
        private const int PageScanned = 2;
        private const int ScanError = 3;
        private const int FeederEmptyError = 4;
        private const int ScanFinished = 5;

        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp" };

        public static void Main()
        {
            var listener = new TcpListener(IPAddress.Loopback, 7575);
            listener.Start();
            Console.WriteLine("scan server listening on 127.0.0.1:7575");

            while (true)
            {
                using var client = listener.AcceptTcpClient();
                try
                {
                    Serve(client.GetStream());
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"connection ended: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Answers each StartScanMessage on one connection until the client closes it.
        /// </summary>
        private static void Serve(NetworkStream stream)
        {
            string? json;
            while ((json = ReadFrame(stream)) != null)
            {
                Console.WriteLine($"recv {json}");
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                int type = root.TryGetProperty("MessageType", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt32() : -1;
                if (type != ScanDocument && type != ScanIdentityDocument)
                {
                    Send(stream, new { MessageType = ScanError, Message = $"Unexpected message type {type}." });
                    continue;
                }

                string? directory = root.TryGetProperty("Directory", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
                Scan(stream, directory, type == ScanIdentityDocument);
            }
        }

        private static void Scan(NetworkStream stream, string? directory, bool identityCard)
        {
            var feeder = Environment.GetEnvironmentVariable("SCANNER_FEEDER");
            if (string.IsNullOrEmpty(feeder))
            {
                Send(stream, new { MessageType = ScanError, Message = "SCANNER_FEEDER is not set." });
                return;
            }

            if (string.IsNullOrEmpty(directory))
            {
                Send(stream, new { MessageType = ScanError, Message = "No output directory given." });
                return;
            }

            var sheets = Directory.Exists(feeder)
                ? Directory.GetFiles(feeder)
                    .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
                    .ToList()
                : new List<string>();
            if (sheets.Count == 0)
            {
                Send(stream, new { MessageType = FeederEmptyError, Message = $"No paper in the feeder ({feeder})." });
                return;
            }

            if (identityCard)
            {
                sheets = sheets.Take(1).ToList();
            }

            foreach (var sheet in sheets)
            {
                var name = Path.GetFileName(sheet);
                try
                {
                    Directory.CreateDirectory(directory);
                    File.Move(sheet, Path.Combine(directory, name), true);
                }
                catch (Exception ex)
                {
                    Send(stream, new { MessageType = ScanError, Message = $"Could not scan {name} into {directory}: {ex.Message}" });
                    return;
                }

                Send(stream, new { MessageType = PageScanned, ImageFront = name, ImageBack = (string?)null, OutputFolder = directory });
            }

            Send(stream, new { MessageType = ScanFinished });
        }

        /// <summary>
        /// Reads one frame: type byte, 4-byte length in machine byte order, UTF-8 JSON. Null when the
        /// client has closed the connection.
        /// </summary>
        private static string? ReadFrame(NetworkStream stream)
        {
            var header = new byte[5];
            if (stream.ReadAtLeast(header, header.Length, false) < header.Length)
            {
                return null;
            }

            var payload = new byte[BitConverter.ToInt32(header, 1)];
            stream.ReadExactly(payload);
            if (header[0] != MessagePacket)
            {
                throw new InvalidDataException($"Unknown packet type {header[0]}.");
            }

            return Encoding.UTF8.GetString(payload);
        }

        private static void Send(NetworkStream stream, object message)
        {
            var json = JsonSerializer.Serialize(message);
            var payload = Encoding.UTF8.GetBytes(json);
            var frame = new byte[payload.Length + 5];
            frame[0] = MessagePacket;
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 1);
            payload.CopyTo(frame, 5);
            stream.Write(frame);
            Console.WriteLine($"sent {json}");
        }
    }
}
