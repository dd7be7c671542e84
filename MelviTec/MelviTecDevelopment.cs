/*
 * Implements IMelviTec without hardware. Each interface operation waits OperationDuration, which
 * is ten seconds and observes the cancellation token, then returns nothing, true, or scans built
 * from image files in the executable's Content folder. These operations all pass through
 * LogLockAndExecute. It logs the start, the completion or the failure, and admits one operation at
 * a time, rejecting an overlapping call instead of queuing it. A timer that the caller starts and
 * stops reports random proximity readings through ProximityStatusUpdate about once a second. Only
 * one instance may be constructed per process.
 */
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using HardwareAccess.Services;

namespace MelviTec
{
    internal class MelviTecDevelopment : IMelviTec
    {
        private readonly ILogger<MelviTecDevelopment> _logger;
        /// <summary>
        /// Process-wide flag set by the first constructor. Any later construction throws.
        /// </summary>
        private static bool SingletonCreated = false;
        /// <summary>
        /// Held only for the instant of checking and setting _isBusy, and never held across an
        /// await.
        /// </summary>
        private readonly Mutex _operationLock = new Mutex();
        private readonly Timer _proximityTimer;

        private Random random = Random.Shared;

        /// <summary>
        /// Shared counter for generated scan file names. Each returned scan takes the next number,
        /// so ScanDocument takes two.
        /// </summary>
        private int _scanIndex;
        /// <summary>
        /// True from the moment an operation is admitted until its handler finishes, fails or is
        /// cancelled. This flag, not the mutex, is what keeps operations from overlapping.
        /// </summary>
        private bool _isBusy;

        private static TimeSpan OperationDuration = TimeSpan.FromSeconds(10);
        private static readonly string PrintPdfFilePath;
        private static readonly string ScanDocFilePath;
        private static readonly string ScanCardFilePath;
        private static readonly string ReadSignFilePath;

        /// <summary>
        /// Resolves the sample file paths once, beside the running executable. The files are read
        /// only when a scan is returned, so a missing file surfaces as a failed operation.
        /// </summary>
        static MelviTecDevelopment()
        {
            var mydir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            PrintPdfFilePath = Path.Combine(mydir, "Content", "Lorem_ipsum.pdf");
            ScanDocFilePath = Path.Combine(mydir, "Content", "DocumentScan.jpg");
            ScanCardFilePath = Path.Combine(mydir, "Content", "Wikipedia-RomaniaIdentityCard.png");
            ReadSignFilePath = Path.Combine(mydir, "Content", "JaneDoeSignature.png");
        }

        public MelviTecDevelopment(ILogger<MelviTecDevelopment> logger)
        {
            // The check and the set happen under one lock, so two concurrent constructions cannot
            // both pass the singleton check.
            lock (typeof(MelviTecDevelopment))
            {
                if (SingletonCreated)
                    throw new ApplicationException("Service implementing IMelviTec must be singleton.");
                SingletonCreated = true;
            }
            _logger = logger;
            // Created with no due time, so it does not fire until StartProximityTimer is called.
            // Each tick runs CheckProximityPresence on a thread-pool thread.
            _proximityTimer = new Timer((state) => CheckProximityPresence());
        }

        /// <inheritdoc />
        public Task<bool> PayWithPos(long amount, long crn, uint currencyCode, CancellationToken token)
            => LogLockAndExecute(
                token,
                async () =>
                {
                    // Cancelling the token ends the delay with an exception, which
                    // LogLockAndExecute logs as a failure. Otherwise the payment reports true
                    // whatever the amount.
                    await Task.Delay(OperationDuration, token);
                    return true;
                });

        /// <inheritdoc />
        public Task OpenDepositDoor(CancellationToken token)
            => LogLockAndExecute(
                token,
                async () => { await Task.Delay(OperationDuration, token); });

        /// <inheritdoc />
        public Task CloseDepositDoor(CancellationToken token)
            => LogLockAndExecute(
                token,
                async () => { await Task.Delay(OperationDuration, token); });

        /// <inheritdoc />
        public Task PrintAndDeposit(Stream pdfContent, CancellationToken token)
            => LogLockAndExecute(
                token,
                async () => { await Task.Delay(OperationDuration, token); });

        /// <inheritdoc />
        public Task PrintDocument(Stream pdfContent, CancellationToken token)
            => LogLockAndExecute(
                token,
                async () => { await Task.Delay(OperationDuration, token); });

        /// <inheritdoc />
        public Task<FileScan> ReadSignature(CancellationToken token)
            => LogLockAndExecute(
                token,
                async () =>
                {
                    await Task.Delay(OperationDuration, token);
                    // The index is taken after the delay, so a cancelled read uses no number. With
                    // index 7 the name is Scan007.png, and past 999 it grows to four digits.
                    return new FileScan
                    {
                        FileName = $"Scan{_scanIndex++:000}.png", Content = File.ReadAllBytes(ReadSignFilePath),
                    };
                });

        /// <inheritdoc />
        public Task ResetMechanics(CancellationToken token)
            => LogLockAndExecute(
                token,
                async () => { await Task.Delay(OperationDuration, token); });

        /// <inheritdoc />
        public Task OpenScannerDoor(CancellationToken token)
            => LogLockAndExecute(
                token,
                async () => { await Task.Delay(OperationDuration, token); });

        /// <inheritdoc />
        public Task CloseScannerDoor(CancellationToken token)
            => LogLockAndExecute(
                token,
                async () => { await Task.Delay(OperationDuration, token); });

        /// <inheritdoc />
        public Task<FileScan[]> ScanDocument(CancellationToken token)
            => LogLockAndExecute(
                token,
                async () =>
                {
                    await Task.Delay(OperationDuration, token);
                    // Both pages hold the same image. Starting from index 3, they are named
                    // Scan003.jpg and Scan004.jpg.
                    return new[]
                    {
                        new FileScan
                        {
                            FileName = $"Scan{_scanIndex++:000}.jpg", Content = File.ReadAllBytes(ScanDocFilePath),
                        },
                        new FileScan
                        {
                            FileName = $"Scan{_scanIndex++:000}.jpg", Content = File.ReadAllBytes(ScanDocFilePath),
                        }
                    };
                });

        /// <inheritdoc />
        public Task<FileScan> ScanIdentityCard(CancellationToken token)
            => LogLockAndExecute(
                token,
                async () =>
                {
                    await Task.Delay(OperationDuration, token);
                    return new FileScan()
                    {
                        FileName = $"Scan{_scanIndex++:000}.png", Content = File.ReadAllBytes(ScanCardFilePath),
                    };
                });

        /// <inheritdoc />
        public event Action<bool> ProximityStatusUpdate;

        /// <summary>
        /// Fires immediately, then every 1000 ms until StopProximityTimer is called.
        /// </summary>
        public void StartProximityTimer()
            => _proximityTimer.Change(0, 1000);

        /// <summary>
        /// An infinite due time and period pause the timer without disposing it, so it can be
        /// started again.
        /// </summary>
        public void StopProximityTimer()
            => _proximityTimer.Change(Timeout.Infinite, Timeout.Infinite);

        /// <summary>
        /// Returns a random value from 0 to 299 inclusive, with no logging or busy check.
        /// </summary>
        public int MeasureDocumentDepthMm() => random.Next(300);

        public bool? CheckProximityPresence()
        {
            // Next(3) yields 0, 1 or 2 with equal chance. A 0 or a 1 raises ProximityStatusUpdate
            // with false or true, while 2 returns null and raises nothing.
            var number = random.Next(3);
            switch (number)
            {
                case 0:
                    ProximityStatusUpdate?.Invoke(false);
                    return false;
                case 1:
                    ProximityStatusUpdate?.Invoke(true);
                    return true;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Completes at once without logging or taking the operation lock, so it runs even while
        /// another operation is busy.
        /// </summary>
        public Task SendMotorWithDelay(int motorIndex, MotorDestinations destination,
            TimeSpan delay = default(TimeSpan))
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// CallerMemberName fills memberName with the calling member's name, so a log line reads,
        /// for example, "Executing IMelviTec.OpenDepositDoor method.".
        /// </summary>
        private async Task LogLockAndExecute(CancellationToken token, Func<Task> handler,
            [CallerMemberName] string memberName = "Undefined")
        {
            _logger.LogInformation("Executing IMelviTec." + memberName + " method.");
            var lockResult = false;
            try
            {
                // WaitOne(0) tries once without blocking, so a call racing another admission fails
                // at once instead of waiting.
                lockResult = _operationLock.WaitOne(0);
                if (!lockResult || _isBusy)
                    throw new HardwareOperationException("Another operation is already in progress.");
                _isBusy = true;
            }
            finally
            {
                // Releasing here, before the first await, keeps the release on the thread that
                // acquired the mutex, since a Mutex released from another thread throws. The mutex
                // is also released when the rejection came from _isBusy.
                if (lockResult)
                    _operationLock.ReleaseMutex();
            }

            try
            {
                await handler();
                _logger.LogInformation("Completed IMelviTec." + memberName + " method.");
            }
            catch
            {
                // Cancellation lands here too, and its exception is rethrown unchanged after the
                // warning.
                _logger.LogWarning("Failed executing IMelviTec." + memberName + " method.");
                throw;
            }
            finally
            {
                // Cleared on success, failure and cancellation alike, so a failed call does not
                // leave later calls rejected as busy.
                _isBusy = false;
            }
        }

        /// <summary>
        /// Same admission, logging and cleanup as the overload above, but it hands the handler's
        /// result back to the caller.
        /// </summary>
        private async Task<T> LogLockAndExecute<T>(CancellationToken token, Func<Task<T>> handler,
            [CallerMemberName] string memberName = "Undefined")
        {
            _logger.LogInformation("Executing IMelviTec." + memberName + " method.");
            var lockResult = false;
            try
            {
                lockResult = _operationLock.WaitOne(0);
                if (!lockResult || _isBusy)
                    throw new HardwareOperationException("Another operation is already in progress.");
                _isBusy = true;
            }
            finally
            {
                if (lockResult)
                    _operationLock.ReleaseMutex();
            }

            try
            {
                var result = await handler();
                _logger.LogInformation("Completed IMelviTec." + memberName + " method.");
                return result;
            }
            catch
            {
                _logger.LogWarning("Failed executing IMelviTec." + memberName + " method.");
                throw;
            }
            finally
            {
                _isBusy = false;
            }
        }
    }
}
