/*
 * Drives the service in a separate process over HTTP. ProductionStack's state file sets the board
 * sensors, and its board and CMS logs show what the service sent. Most replies are JSON with
 * status (0 on success), statusMessage, data and errorCode. IsolatedTests get a stack of their own
 * because they keep the service busy or kill its board program, which would break the shared stack
 * for the tests after them.
 */
using System.Text.Json;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// The kiosk's hardware jobs through the service in production mode, against the board,
    /// scanning-service, terminal and library stand-ins.
    /// </summary>
    [Collection("production")]
    public class ProductionTests
    {
        private readonly ProductionStack _stack;

        public ProductionTests(ProductionStack stack)
        {
            _stack = stack;
            // The state file is reset for each test while the service process stays up across the
            // collection.
            _stack.SetBoard();
        }

        /// <summary>
        /// On failure the whole JSON reply becomes the assertion message.
        /// </summary>
        private static void AssertSuccess(JsonElement result) =>
            Assert.True(result.GetProperty("status").GetInt32() == 0, result.ToString());

        private string LogSince(int start) => _stack.BoardLog().Substring(start);

        [Fact]
        public void Start_InitialisesTheBoard()
        {
            // Reads the whole log because the start-up commands were written before any test ran.
            // They must appear as one unbroken block in this order.
            Assert.Contains("A -> K\nM1U=1 -> K\nM1R=1 -> K\nM0U=0 -> K\nM1U=0 -> K\nR0U=0 -> K\nM2U=0 -> K\nM3U=0 -> K\nM4U=0 -> K", _stack.BoardLog());
        }

        [Fact]
        public async Task DepositDoor_OpensAndCloses()
        {
            var start = _stack.BoardLog().Length;
            AssertSuccess(await _stack.Post("Machine/OpenDepositDoor"));
            // Opening the deposit door must drive motors 2, 3 and 4, then motor 2 again and motor
            // 1, in this order.
            Assert.Matches("M2R=1 -> K(.|\n)*M3R=1 -> K(.|\n)*M4R=1 -> K(.|\n)*M2R=3 -> K(.|\n)*M1R=2 -> K", LogSince(start));

            AssertSuccess(await _stack.Post("Machine/CloseDepositDoor"));
            Assert.Contains("M1R=1 -> K", LogSince(start));
        }

        [Fact]
        public async Task ResetMechanics_MovesEveryMotorHome()
        {
            var start = _stack.BoardLog().Length;
            AssertSuccess(await _stack.Post("Machine/ResetMechanics"));
            Assert.Matches("M1R=1 -> K(.|\n)*M2R=1 -> K(.|\n)*M3R=1 -> K(.|\n)*M4R=1 -> K", LogSince(start));
        }

        [Fact]
        public async Task MeasureDocumentDepth_AveragesTheSensor()
        {
            // With the sensor fixed at 33, the averaged depth must also be 33, and a document is
            // reported present.
            _stack.SetBoard(depth: 33);
            var depth = await _stack.Post("Machine/MeasureDocumentDepth");
            Assert.Equal(33, depth.GetProperty("depth").GetInt32());
            Assert.True(depth.GetProperty("documentExists").GetBoolean());
        }

        [Fact]
        public async Task CheckProximityPresence_ReportsSomeoneNear()
        {
            _stack.SetBoard(presence: new[] { 0, 1, 0 });
            // Presence on index 1 makes this endpoint return a bare 1.
            Assert.Equal(1, (await _stack.Post("Machine/CheckProximityPresence")).GetInt32());
        }

        [Fact]
        public async Task ProximityTimer_StartsAndStopsStatusQueries()
        {
            // Counts the board log lines that start with a status query command.
            int Queries() => _stack.BoardLog().Split('\n').Count(l => l.StartsWith("S0?"));
            var before = Queries();
            await _stack.Client.PostAsync("Machine/StartProximityTimer", null);
            // At least two new queries within ten seconds show the timer is running.
            Repo.WaitFor(() => Queries() >= before + 2, 10, "timed status queries");

            await _stack.Client.PostAsync("Machine/StopProximityTimer", null);
            // The 1.5 s wait lets a query already under way finish. The count must then stay the
            // same for a further 2.5 s.
            await Task.Delay(1500);
            var stopped = Queries();
            await Task.Delay(2500);
            Assert.Equal(stopped, Queries());
        }

        [Fact]
        public async Task TestStopMotor_SendsTheMotorToStart()
        {
            var start = _stack.BoardLog().Length;
            // Motor index 2 must produce an "M2R=0" command. Index 9 must give a non-success HTTP
            // status.
            Assert.True((await _stack.Client.PostAsync("Machine/TestStopMotor?index=2", null)).IsSuccessStatusCode);
            Assert.Contains("M2R=0 -> K", LogSince(start));

            Assert.False((await _stack.Client.PostAsync("Machine/TestStopMotor?index=9", null)).IsSuccessStatusCode);
        }

        [Fact]
        public async Task StopAllOperations_LeavesLaterCallsWorking()
        {
            // StopAllOperations must not leave the device refusing later work.
            Assert.True((await _stack.Client.PostAsync("Machine/StopAllOperations", null)).IsSuccessStatusCode);
            AssertSuccess(await _stack.Post("Machine/CloseDepositDoor"));
        }

        [Fact]
        public async Task ScanDocument_ReturnsEverySheet()
        {
            // Every file in the feeder folder is one page. The test expects the names and bytes
            // back in writing order, with the bytes carried as base64.
            var sheets = new Dictionary<string, byte[]> { ["page1.png"] = new byte[] { 1, 2, 3 }, ["page2.jpg"] = new byte[] { 4, 5 } };
            foreach (var (name, bytes) in sheets)
                File.WriteAllBytes(Path.Combine(_stack.Feeder, name), bytes);

            var scan = await _stack.Post("Machine/ScanDocument");
            AssertSuccess(scan);
            var files = scan.GetProperty("data").EnumerateArray().ToArray();
            Assert.Equal(sheets.Keys, files.Select(f => f.GetProperty("fileName").GetString()));
            Assert.Equal(sheets.Values, files.Select(f => f.GetProperty("content").GetBytesFromBase64()));

            // The second scan expects an empty feeder, so the first scan must have consumed both
            // files.
            var empty = await _stack.Post("Machine/ScanDocument");
            Assert.Equal(1, empty.GetProperty("status").GetInt32());
            Assert.Contains("FeederEmptyError", empty.GetProperty("statusMessage").GetString());
        }

        [Fact]
        public async Task ScanIdentityCard_ReadsTheCard()
        {
            // The card image goes through the same OCR as LibraryTests. The reply carries both the
            // read fields and the scanned file's name.
            File.WriteAllBytes(Path.Combine(_stack.Feeder, "card.png"), CardImage.Make("POPESCU", "ION ANDREI", "1850312123457", "RX", "123456"));

            var scan = await _stack.Post("Machine/ScanIdentityCard");
            AssertSuccess(scan);
            var card = scan.GetProperty("data").GetProperty("readInformation");
            Assert.Equal("POPESCU", card.GetProperty("familyName").GetString());
            Assert.Equal("1850312123457", card.GetProperty("identityNumber").GetString());
            Assert.Equal("card.png", scan.GetProperty("data").GetProperty("fileScan").GetProperty("fileName").GetString());
        }

        [Fact]
        public async Task PayWithPos_ApprovesAndDeclines()
        {
            // The test expects amount 1500 to be approved and amount 0 declined, with data holding
            // the verdict.
            var approved = await _stack.Post("Machine/PayWithPos?amount=1500&crn=42&currencyCode=946");
            AssertSuccess(approved);
            Assert.True(approved.GetProperty("data").GetBoolean());

            var declined = await _stack.Post("Machine/PayWithPos?amount=0&crn=43&currencyCode=946");
            Assert.False(declined.GetProperty("data").GetBoolean());
        }

        [Fact]
        public async Task PrintAndDeposit_NeedsADepositedSheet()
        {
            // With no paper on the sensors, the request is refused with this message. Paper on
            // index 2 gets it past that check to the licence failure.
            var nothing = await _stack.Post("Machine/PrintAndDeposit", ServiceTests.Pdf());
            Assert.Equal("Nu s-a depus niciun document!", nothing.GetProperty("statusMessage").GetString());

            _stack.SetBoard(paper: new[] { 0, 0, 1, 0 });
            var deposited = await _stack.Post("Machine/PrintAndDeposit", ServiceTests.Pdf());
            Assert.Contains("licence", deposited.GetProperty("statusMessage").GetString());
        }
    }

    /// <summary>
    /// A separate collection gives IsolatedTests their own IsolatedStack process, apart from the
    /// production one.
    /// </summary>
    [CollectionDefinition("isolated")]
    public class IsolatedCollection : ICollectionFixture<IsolatedStack>
    {
    }

    [Collection("isolated")]
    public class IsolatedTests
    {
        /// <summary>
        /// A small payment, used to probe whether the service is still busy.
        /// </summary>
        private const string Payment = "Machine/PayWithPos?amount=10&crn=1&currencyCode=946";
        private readonly IsolatedStack _stack;

        public IsolatedTests(IsolatedStack stack)
        {
            _stack = stack;
        }

        /// <summary>
        /// The pad SDK refuses its licence, so the pad never connects and the read waits, keeping
        /// the kiosk busy, until StopAllOperations ends it.
        /// </summary>
        [Fact]
        public async Task ReadSignature_WaitsUntilStopped()
        {
            // The read is left running. Three seconds later it must still be pending, and a
            // payment must be refused as busy.
            var read = _stack.Post("Machine/ReadSignature");
            await Task.Delay(3000);
            Assert.False(read.IsCompleted);

            var busy = await _stack.Post(Payment);
            Assert.Equal("Another operation is already in progress.", busy.GetProperty("statusMessage").GetString());

            await _stack.Client.PostAsync("Machine/StopAllOperations", null);
            // After StopAllOperations, the read ends with status 1 within ten seconds, and the
            // next payment goes through.
            Assert.Equal(1, (await read.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("status").GetInt32());
            Assert.True((await _stack.Post(Payment)).GetProperty("data").GetBoolean());
        }

        /// <summary>
        /// Status queries that fail on the proximity timer's thread, here because the board has
        /// stopped answering, leave the service running.
        /// </summary>
        [Fact]
        public async Task ProximityTimer_OutlivesASilentBoard()
        {
            await _stack.Client.PostAsync("Machine/StartProximityTimer", null);
            // pkill matches the command line of this stack's board program by its pty path. The
            // timer's status queries then fail for five seconds while MachineCode must still
            // answer.
            Repo.Start("pkill", new[] { "-f", $"Board {_stack.RunDir}/board-tty" }).WaitForExit();
            await Task.Delay(5000);
            Assert.True((await _stack.Client.GetAsync("Machine/MachineCode")).IsSuccessStatusCode);
            await _stack.Client.PostAsync("Machine/StopProximityTimer", null);
        }
    }
}
