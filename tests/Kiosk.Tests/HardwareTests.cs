/*
 * Runs the device layer inside the test process, using the shared HardwareFixture and its board
 * program, scanning program and service provider. Most tests note the board log's length before
 * acting and inspect only what was appended, so earlier traffic cannot match. The constructor
 * rewrites the board state file before each test, so sensor settings do not carry over. The last
 * two classes build their own scanner and board services, with no fixture, to see failures on a
 * dead connection, a missing port or a garbled reply.
 */
using System.Net;
using System.Net.Sockets;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using HardwareAccess.Services;
using HardwareAccess.Services.Scanner;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// xUnit builds one HardwareFixture for every class marked [Collection("hardware")] and shares
    /// it. Parallelization is disabled for the assembly, so these tests reach the single board one
    /// at a time.
    /// </summary>
    [CollectionDefinition("hardware")]
    public class HardwareCollection : ICollectionFixture<HardwareFixture>
    {
    }

    /// <summary>
    /// IMelviTec and the device services in the test process, on their own board and scanning
    /// service: the scanner door, which has no endpoint, and the rules the jobs rest on.
    /// </summary>
    [Collection("hardware")]
    public class HardwareTests
    {
        private readonly HardwareFixture _kiosk;

        public HardwareTests(HardwareFixture kiosk)
        {
            _kiosk = kiosk;
            // xUnit creates a new HardwareTests instance per test while the fixture lives on, so
            // this resets paper and presence to all zero and depth to 10 for every test.
            _kiosk.SetBoard();
        }

        /// <summary>
        /// The start argument is a BoardLog().Length taken before the action. Board log entries
        /// have the form "command -&gt; answer".
        /// </summary>
        private string LogSince(int start) => _kiosk.BoardLog().Substring(start);

        [Fact]
        public async Task ScannerDoor_OpensAndCloses()
        {
            var start = _kiosk.BoardLog().Length;
            await _kiosk.MelviTec.OpenScannerDoor(CancellationToken.None);
            await _kiosk.MelviTec.CloseScannerDoor(CancellationToken.None);
            // The scanner door's open command must come first, with anything after it. The two
            // close commands must sit on adjacent lines. (.|\n)* is needed because . does not
            // match a newline.
            Assert.Matches("M0R=2 -> K(.|\n)*M0R=1 -> K\nM0U=0 -> K", LogSince(start));
        }

        [Fact]
        public async Task SecondOperation_IsRefusedWhileOneRuns()
        {
            // The deposit door task is started but not awaited, so it still holds the device when
            // the second call arrives. Awaiting it at the end keeps it from running into the next
            // test.
            var running = _kiosk.MelviTec.CloseDepositDoor(CancellationToken.None);
            var refused = await Assert.ThrowsAsync<HardwareOperationException>(() => _kiosk.MelviTec.CloseScannerDoor(CancellationToken.None));
            Assert.Equal("Another operation is already in progress.", refused.Message);
            await running;
        }

        [Fact]
        public void Board_StatusAndAnswersAreRead()
        {
            var board = _kiosk.Services.GetRequiredService<MicroControllerService>();
            // The assertions expect raw readings, not flags: paper indexes 1 and 3 read back as 2
            // and 8, and presence index 2 reads back as 1024.
            _kiosk.SetBoard(paper: new[] { 0, 1, 0, 1 }, presence: new[] { 0, 0, 1 }, depth: 21);
            var status = board.QueryStatus();
            Assert.Equal(new[] { 0, 2, 0, 8 }, status.PaperSensors);
            Assert.Equal(new[] { 0, 0, 1024 }, status.PresenceSensors);
            Assert.Equal(21, status.DepthSensorMm);

            // A null depth leaves the board without a depth value, and the status reports -1
            // instead of failing.
            _kiosk.SetBoard(depth: null);
            Assert.Equal(-1, board.QueryStatus().DepthSensorMm);

            // Motor index 9 is expected to be refused with HardwareAccessException.
            Assert.Throws<HardwareAccessException>(() => board.PowerMotor(9));
        }

        [Fact]
        public async Task OpenDepositDoor_RefusesWithPaperInside()
        {
            // Paper on sensor index 1 must stop the operation before any motor 3 command reaches
            // the board, which the DoesNotContain check on "M3R" confirms.
            _kiosk.SetBoard(paper: new[] { 0, 1, 0, 0 });
            var start = _kiosk.BoardLog().Length;
            var refused = await Assert.ThrowsAsync<HardwareOperationException>(() => _kiosk.MelviTec.OpenDepositDoor(CancellationToken.None));
            Assert.Equal("Nu se poate incepe procesul.Verificati cuva!", refused.Message);
            Assert.DoesNotContain("M3R", LogSince(start));
        }

        [Fact]
        public async Task ResetMechanics_LeavesMotorsWhereSheetsLie()
        {
            // With sheets on sensors 2 and 3, reset still sends motor 2 home but must leave motors
            // 3 and 4 alone.
            _kiosk.SetBoard(paper: new[] { 0, 0, 1, 1 });
            var start = _kiosk.BoardLog().Length;
            await _kiosk.MelviTec.ResetMechanics(CancellationToken.None);
            var log = LogSince(start);
            Assert.Contains("M2R=1 -> K", log);
            Assert.DoesNotContain("M3R", log);
            Assert.DoesNotContain("M4R", log);
        }

        [Fact]
        public void ProximityPresence_IsDebounced()
        {
            // The fixture sets ProximityMinimumChecks to 3. After a change, the first two readings
            // return null and the third consistent reading returns the verdict. The same holds
            // when presence drops back to zero.
            _kiosk.SetBoard(presence: new[] { 1, 0, 0 });
            Assert.Null(_kiosk.MelviTec.CheckProximityPresence());
            Assert.Null(_kiosk.MelviTec.CheckProximityPresence());
            Assert.True(_kiosk.MelviTec.CheckProximityPresence());

            _kiosk.SetBoard();
            Assert.Null(_kiosk.MelviTec.CheckProximityPresence());
            Assert.Null(_kiosk.MelviTec.CheckProximityPresence());
            Assert.False(_kiosk.MelviTec.CheckProximityPresence());
        }

        [Fact]
        public async Task Scanner_ReportsFeederAndServiceErrors()
        {
            var scanner = _kiosk.Services.GetRequiredService<ScannerService>();
            // The feeder folder is empty at this point, so the scan is expected to fail with a
            // FeederEmptyError message.
            var empty = await Assert.ThrowsAsync<HardwareOperationException>(() => scanner.ScanFromDeviceAsync(ScanType.Document));
            Assert.Contains("FeederEmptyError", empty.Message);

            // A one-byte file in the feeder counts as one sheet, and one page comes back.
            File.WriteAllBytes(Path.Combine(_kiosk.Feeder, "sheet.png"), new byte[] { 1 });
            var first = scanner.ScanFromDeviceAsync(ScanType.IdentityCard);
            // A second scan while the first runs is refused synchronously, before a task exists.
            // That is why Assert.Throws wraps a discarded call rather than using ThrowsAsync.
            Assert.Throws<HardwareAccessException>(() => { _ = scanner.ScanFromDeviceAsync(ScanType.IdentityCard); });
            Assert.Single(await first);

            File.WriteAllBytes(Path.Combine(_kiosk.Feeder, "sheet.png"), new byte[] { 1 });
            // A plain file is passed as the ApplicationPaths root, so the root is not a directory,
            // and the scan is expected to fail with a ScanError message.
            var blocked = Path.Combine(_kiosk.Folder, "not-a-folder");
            File.WriteAllText(blocked, "");
            var failing = new ScannerService(new ApplicationPaths(blocked), _kiosk.Services);
            var error = await Assert.ThrowsAsync<HardwareAccessException>(() => failing.ScanFromDeviceAsync(ScanType.Document));
            Assert.Contains("ScanError", error.Message);
        }
    }

    public class ScannerConnectionTests
    {
        /// <summary>
        /// With no scanning service listening, or one that hangs up before its final message, the
        /// scan ends with an error, not with no pages or never.
        /// </summary>
        [Fact]
        public async Task Scan_FailsWithoutAWorkingScanningService()
        {
            var scanner = new ScannerService(new ApplicationPaths(Repo.NewFolder()), new ServiceCollection().AddLogging().BuildServiceProvider());
            // Nothing listens yet, so the first scan fails to connect.
            await Assert.ThrowsAsync<HardwareAccessException>(() => scanner.ScanFromDeviceAsync(ScanType.Document));

            // The listener takes the loopback port the scanner connects to in this test. It
            // accepts one connection, reads up to five bytes and closes, a hang-up before any
            // final message.
            var listener = new TcpListener(IPAddress.Loopback, 7575);
            listener.Start();
            var scan = scanner.ScanFromDeviceAsync(ScanType.Document);
            using (var connection = await listener.AcceptSocketAsync())
                await connection.ReceiveAsync(new byte[5]);
            listener.Stop();
            // WaitAsync caps the wait at ten seconds, so a scan that never ends fails as a
            // TimeoutException instead of stalling the run.
            await Assert.ThrowsAsync<HardwareAccessException>(() => scan.WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }

    public class BoardFaultTests
    {
        /// <summary>
        /// A status query fails, without hanging, when the board is gone or answers a garbled line.
        /// </summary>
        [Fact]
        public async Task StatusQuery_FailsOnALostOrGarbledBoard()
        {
            var folder = Repo.NewFolder();
            // The port path points at nothing, so InitSerial returns false.
            var lost = new MicroControllerService(new ComPortSettings { MicroControllerCom = Path.Combine(folder, "gone-tty") }, NullLogger<MicroControllerService>.Instance);
            Assert.False(lost.InitSerial());
            // The query must throw rather than block. Task.Run plus WaitAsync turns a hang into a
            // timeout failure.
            await Assert.ThrowsAsync<HardwareAccessException>(() => Task.Run(() => lost.QueryStatus()).WaitAsync(TimeSpan.FromSeconds(10)));

            // The script reads one request line, answers with a truncated JSON array, then sleeps
            // with the pty still open. The query must fail on the parse instead of waiting for
            // more input.
            File.WriteAllText(Path.Combine(folder, "board.sh"), "read line; echo '[0,[[0,1'; sleep 30\n");
            // socat creates a pty linked at folder/tty and joins its other end to the script's
            // standard input and output.
            using var board = Repo.Start("socat", new[] { $"pty,raw,echo=0,link={folder}/tty", "SYSTEM:sh board.sh" }, null, folder);
            Repo.WaitFor(() => File.Exists(Path.Combine(folder, "tty")), 10, "socat");
            var garbled = new MicroControllerService(new ComPortSettings { MicroControllerCom = Path.Combine(folder, "tty") }, NullLogger<MicroControllerService>.Instance);
            Assert.True(garbled.InitSerial());
            Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => garbled.QueryStatus());

            // The process tree is ended before the folder holding the pty link and script is
            // deleted.
            board.Kill(entireProcessTree: true);
            board.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
