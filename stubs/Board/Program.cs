// Stands in for the kiosk's micro-controller board: answers the firmware's line protocol on a serial
// device (one end of a socat pty pair); sensors, depth and page counter come from a JSON state file.
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Board
{
    /// <summary>
    /// What the state file holds: {"paper":[0,0,0,0],"presence":[0,0,0],"pageCounter":0,"depth":12}.
    /// A missing depth makes the board answer like an older one, with four counters only.
    /// </summary>
    public class BoardState
    {
        public int[] Paper { get; set; } = new int[4];
        public int[] Presence { get; set; } = new int[3];
        public int PageCounter { get; set; }
        public int? Depth { get; set; }
    }

    public static class Program
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private static string _stateFile = "";
        private static readonly int[] MotorPositions = new int[5];
        private static readonly bool[] MotorPowered = new bool[5];
        private static bool _staplerPowered;
        private static int _heartbeat;

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Board <serial device path> <state file>");
                return 2;
            }

            _stateFile = args[1];
            using var device = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
            using var reader = new StreamReader(device);
            using var writer = new StreamWriter(device) { NewLine = "\n", AutoFlush = true };
            Console.WriteLine($"board listening on {args[0]}, state file {_stateFile}");

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var command = line.TrimEnd('\r');
                var answer = Answer(command);
                writer.WriteLine(answer);
                Console.WriteLine($"{command} -> {answer}");
            }

            return 0;
        }

        private static string Answer(string command)
        {
            Match m;
            switch (command)
            {
                case "S0?":
                    return StatusJson(ReadState());
                case "A":
                    Array.Clear(MotorPositions);
                    Array.Clear(MotorPowered);
                    _staplerPowered = false;
                    return "K";
                case "B":
                    var state = ReadState();
                    state.PageCounter = 0;
                    File.WriteAllText(_stateFile, JsonSerializer.Serialize(state, JsonOptions));
                    return "K";
                case "O":
                    return "K";
            }

            if ((m = Regex.Match(command, @"^M([0-4])U=([01])$")).Success)
            {
                MotorPowered[int.Parse(m.Groups[1].Value)] = m.Groups[2].Value == "1";
                return "K";
            }

            if ((m = Regex.Match(command, @"^M([0-4])R=([0-3])$")).Success)
            {
                // The position is recorded at once and nothing moves, so the next S0? already
                // reports the destination; on the kiosk a motor needs time to reach it.
                MotorPositions[int.Parse(m.Groups[1].Value)] = int.Parse(m.Groups[2].Value);
                return "K";
            }

            if ((m = Regex.Match(command, @"^R0U=([01])$")).Success)
            {
                _staplerPowered = m.Groups[1].Value == "1";
                return "K";
            }

            return "E";
        }

        private static BoardState ReadState()
        {
            // Without the file every sensor reads clear and the counter and depth read 0, whatever
            // the machine holds; the real board reports what it measures.
            if (!File.Exists(_stateFile))
            {
                return new BoardState { Depth = 0 };
            }

            return JsonSerializer.Deserialize<BoardState>(File.ReadAllText(_stateFile), JsonOptions) ?? new BoardState { Depth = 0 };
        }

        /// <summary>
        /// [0,[inputs,motors,status,heartbeat,counters]]: inputs[1] has paper sensor i at bit i and
        /// presence sensor i at bit 8+i; counters[3] is the page counter, counters[4] the depth in mm.
        /// </summary>
        private static string StatusJson(BoardState state)
        {
            int mask = 0;
            for (int i = 0; i < 4 && i < state.Paper.Length; i++)
            {
                if (state.Paper[i] != 0) mask |= 1 << i;
            }

            for (int i = 0; i < 3 && i < state.Presence.Length; i++)
            {
                if (state.Presence[i] != 0) mask |= 1 << (8 + i);
            }

            int powerMask = 0;
            for (int i = 0; i < MotorPowered.Length; i++)
            {
                if (MotorPowered[i]) powerMask |= 1 << i;
            }

            var counters = new List<int> { 0, 0, 0, state.PageCounter };
            if (state.Depth.HasValue) counters.Add(state.Depth.Value);

            var status = new object[]
            {
                new[] { 0, mask },
                MotorPositions,
                new[] { powerMask, _staplerPowered ? 1 : 0 },
                new[] { ++_heartbeat },
                counters
            };
            return JsonSerializer.Serialize(new object[] { 0, status });
        }
    }
}
