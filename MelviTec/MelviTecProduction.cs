/*
 * Drives the device hardware behind IMelviTec: door and tray motors and a stapler through the
 * microcontroller service, plus the scanner, POS terminal, signature pad and a laser printer. Each
 * token-taking operation goes through LogLockAndExecute, which logs the call and rejects it while
 * another operation is running, using an _isBusy flag that is tested under a mutex. Motor moves go
 * through SendMotorWithDelay, which refuses to run until InitBoard has set _isBoardInitialized, so
 * InitBoard must be called first. Paper sensors read from QueryStatus(2) decide whether a sequence
 * may start and when it advances. Proximity readings are debounced in CheckProximityPresence,
 * which a timer calls once StartProximityTimer has started it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using HardwareAccess.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using O2S.Components.PDFView4NET;
using O2S.Components.PDFView4NET.Printing;

namespace MelviTec
{
    internal class MelviTecProduction : IMelviTec
    {
        /// <summary>
        /// SendMotorWithDelay waits this long after each motor command when no delay is given. The
        /// sequences below are timed largely by it, so changing it changes how long each operation
        /// takes.
        /// </summary>
        private static readonly TimeSpan DelayBetweenCommands = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Assigned to PDFDocument.SerialNumber in InternalPrintLaser before each document is
        /// loaded.
        /// </summary>
        private const string PdfDocumentLicense = "PDFVIEW4NET-SERIAL-NUMBER";

        private readonly DeviceConfiguration _deviceConfig;
        private readonly MicroControllerService _microController;
        private readonly PosPaymentService _paymentService;
        private readonly ScannerService _scannerService;
        private readonly ApplicationPaths _appPaths;
        private readonly SignaturePadService _signatureService;
        private readonly IServiceProvider _serviceProvider;

        private readonly Timer _proximityTimer;
        /// <summary>
        /// Set only at the end of InitBoard. Until then SendMotorWithDelay throws, so every door,
        /// print or reset sequence fails.
        /// </summary>
        private bool _isBoardInitialized;

        /// <summary>
        /// Debounce state for CheckProximityPresence: the last presence reading and how many
        /// consecutive checks have returned it. It starts as false with a count of zero.
        /// </summary>
        private int _proximityCheckCount;
        private bool _proximityCheckValue;

        /// <summary>
        /// Taken from a fresh MicroControllerStatus, so the copy buffer in CheckProximityPresence
        /// has one slot per presence sensor.
        /// </summary>
        private readonly int _presenceSensorCount = new MicroControllerStatus().PresenceSensors.Length;
        /// <summary>
        /// The mutex is held only while _isBusy is tested and set. After that, _isBusy keeps other
        /// operations out for the whole awaited run, which a thread-owned Mutex could not span
        /// across awaits.
        /// </summary>
        private readonly Mutex _operationLock = new Mutex();
        private bool _isBusy;

        public MelviTecProduction(DeviceConfiguration deviceConfig, SignaturePadService signatureService, IServiceProvider serviceProvider,
            MicroControllerService microControllerService, PosPaymentService paymentService, ScannerService scannerService, ApplicationPaths appPaths)
        {
            // Locking on the type makes the check and the set of SingletonCreated one step, so two
            // concurrent constructions cannot both pass.
            lock (typeof(MelviTecProduction))
            {
                // A second instance anywhere in the process throws, since SingletonCreated is
                // never cleared.
                if (SingletonCreated)
                    throw new ApplicationException("Service implementing IMelviTec must be singleton.");
                SingletonCreated = true;
            }

            _deviceConfig = deviceConfig;
            _microController = microControllerService;
            _paymentService = paymentService;
            _scannerService = scannerService;
            _appPaths = appPaths;

            _signatureService = signatureService;
            _serviceProvider = serviceProvider;

            // Makes the legacy code-page encodings available through Encoding.GetEncoding; without
            // this registration only the built-in encodings resolve.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Created without a due time, so the timer stays idle until StartProximityTimer is
            // called. A failed check is logged; thrown on the timer thread it would end the process.
            _proximityTimer = new Timer(state =>
            {
                try
                {
                    // Runs on a thread-pool thread at each tick, outside LogLockAndExecute, so it
                    // can overlap a running operation.
                    CheckProximityPresence();
                }
                catch (Exception e)
                {
                    _serviceProvider.GetRequiredService<ILogger<MelviTecProduction>>().LogWarning(e, "Proximity check failed.");
                }
            });
        }

        public Task OpenScannerDoor(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                // Motor 0 moves to limit switch 2 to open; CloseScannerDoor sends it back to limit
                // switch 1.
                await SendMotorWithDelay(0, MotorDestinations.LimitSwitch2);
            });
        }

        public Task CloseScannerDoor(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                await SendMotorWithDelay(0, MotorDestinations.LimitSwitch1);
                // After the move, motors 0 to 4 and the stapler are all unpowered.
                // CloseDepositDoor, ResetMechanics and InitBoard end with the same shutdown.
                _microController.PowerMotor(0, 0);
                _microController.PowerMotor(1, 0);
                _microController.PowerStapler(false);
                _microController.PowerMotor(2, 0);
                _microController.PowerMotor(3, 0);
                _microController.PowerMotor(4, 0);
            });
        }

        public Task<FileScan[]> ScanDocument(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                return await _scannerService.ScanFromDeviceAsync(HardwareAccess.Services.Scanner.ScanType.Document);
            });
        }

        public Task<FileScan> ScanIdentityCard(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                var scanResult = await _scannerService.ScanFromDeviceAsync(HardwareAccess.Services.Scanner.ScanType.IdentityCard);
                // First throws InvalidOperationException if the scan yields an empty array, and
                // any pages after the first are dropped.
                return scanResult.First();
            });
        }

        public Task<bool> PayWithPos(long amount, long crn, uint currencyCode, CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                // The payment service's result is returned unchanged; amount, crn and currencyCode
                // are passed on without checks here.
                return await _paymentService.Pay(amount, crn, currencyCode);
            });
        }

        public Task<FileScan> ReadSignature(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                // Set by the pad handler. It is disposed when this lambda returns, which is after
                // the subscription is removed in the finally block.
                using var waitForSignature = new ManualResetEvent(false);
                FileScan fileScan = null;
                // The handler is removed when this call ends, so a later signature reaches only its
                // own call.
                EventHandler<FileEventArgs> onFinishSigning = (sender, args) =>
                {
                    // Runs on the thread that raises the pad event and copies the file's name and
                    // bytes into the result before releasing the wait.
                    fileScan = new FileScan
                    {
                        FileName = new FileInfo(args.FilePath).Name,
                        Content = File.ReadAllBytes(args.FilePath)
                    };
                    waitForSignature.Set();
                };
                _signatureService.FinishSigningEvent += onFinishSigning;
                try
                {
                    _signatureService.ActivatePadScreen();

                    // Waits on a pool thread with no timeout until the pad raises its event or the
                    // token is cancelled.
                    await Task.Run(() => WaitHandle.WaitAny(new[] { waitForSignature, token.WaitHandle }));
                    // If the token is cancelled by the time the wait ends, this throws
                    // OperationCanceledException even when a signature was also captured.
                    token.ThrowIfCancellationRequested();
                }
                finally
                {
                    _signatureService.FinishSigningEvent -= onFinishSigning;
                }
                // When reached, the handler has already filled this in, because the wait ended on
                // the signature event and the token is not cancelled.
                return fileScan;
            });
        }

        /// <summary>
        /// Not part of IMelviTec and not guarded by LogLockAndExecute, yet it alone sets
        /// _isBoardInitialized. It calls SendMotorTo directly because SendMotorWithDelay would
        /// reject the call while that flag is still false.
        /// </summary>
        public async Task InitBoard()
        {
            _microController.InitSerial();
            _microController.ResetBoard();
            // Six-second pause after the board reset before any further command is sent.
            await Task.Delay(6000);

            try
            {
                // Any exception from either Dummy call is discarded, so initialization goes on
                // whether or not these two commands succeed.
                _microController.Dummy();
            }
            catch
            {
            }

            await Task.Delay(100);
            try
            {
                _microController.Dummy();
            }
            catch
            {
            }

            await Task.Delay(100);
            _microController.InitBoard();
            // Motor 1 is driven to limit switch 1 and given two seconds, then all motors and the
            // stapler are unpowered.
            _microController.SendMotorTo(1, MotorDestinations.LimitSwitch1);
            await Task.Delay(2000);
            _microController.PowerMotor(0, 0);
            _microController.PowerMotor(1, 0);
            _microController.PowerStapler(false);
            _microController.PowerMotor(2, 0);
            _microController.PowerMotor(3, 0);
            _microController.PowerMotor(4, 0);

            _isBoardInitialized = true;
        }

        public Task OpenDepositDoor(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                await SendMotorWithDelay(2, MotorDestinations.LimitSwitch1);
                // Paper sensors 1, 2 and 3 must all read zero before the door opens; any nonzero
                // reading stops the sequence with a HardwareOperationException.
                var status = _microController.QueryStatus(2);
                if (status.PaperSensors[2] != 0 || status.PaperSensors[1] != 0 || status.PaperSensors[3] != 0)
                {
                    throw new HardwareOperationException("Nu se poate incepe procesul.Verificati cuva!");
                }

                // Motors 3 and 4 go to limit switch 1 with an extra 500 ms after each. Then motor
                // 2 moves on to limit switch 3 and motor 1 to limit switch 2.
                await SendMotorWithDelay(3, MotorDestinations.LimitSwitch1);
                await Task.Delay(500);
                await SendMotorWithDelay(4, MotorDestinations.LimitSwitch1);
                await Task.Delay(500);
                await SendMotorWithDelay(2, MotorDestinations.LimitSwitch3);
                await SendMotorWithDelay(1, MotorDestinations.LimitSwitch2);
            });
        }

        public Task CloseDepositDoor(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                // Returns motor 1 to limit switch 1, the reverse of the last step of
                // OpenDepositDoor, before powering everything down.
                await SendMotorWithDelay(1, MotorDestinations.LimitSwitch1);

                _microController.PowerMotor(0, 0);
                _microController.PowerMotor(1, 0);
                _microController.PowerStapler(false);
                _microController.PowerMotor(2, 0);
                _microController.PowerMotor(3, 0);
                _microController.PowerMotor(4, 0);
            });
        }

        public Task ResetMechanics(CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                await SendMotorWithDelay(1, MotorDestinations.LimitSwitch1);
                await SendMotorWithDelay(2, MotorDestinations.LimitSwitch1);

                // With a null status, both conditions below compare null with 0, which is false.
                // Motors 3 and 4 are then left in place and only the power-down runs.
                var status = _microController.QueryStatus(2);

                // Motor 3 returns only when sensors 2 and 1 both read 0; motor 4 returns only when
                // sensor 3 reads 0.
                if (status?.PaperSensors[2] == 0 && status?.PaperSensors[1] == 0)
                    await SendMotorWithDelay(3, MotorDestinations.LimitSwitch1);
                if (status?.PaperSensors[3] == 0) await SendMotorWithDelay(4, MotorDestinations.LimitSwitch1);

                _microController.PowerMotor(0, 0);
                _microController.PowerMotor(1, 0);
                _microController.PowerStapler(false);
                _microController.PowerMotor(2, 0);
                _microController.PowerMotor(3, 0);
                _microController.PowerMotor(4, 0);
            });
        }

        private Task ResetMotor(int index)
        {
            // Accepts motor indexes 0 to 4, the same five motors the power-down sequences switch
            // off, and only cuts that motor's power.
            if (index < 0 || index > 4) throw new HardwareOperationException("Index must be between 0 and 4.");

            _microController.PowerMotor(index, 0);

            return Task.CompletedTask;
        }

        public Task PrintDocument(Stream pdfContent, CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                await SendMotorWithDelay(2, MotorDestinations.LimitSwitch1);

                var status = _microController.QueryStatus(2);
                // A null status makes both comparisons true (null != 0). An unreadable status is
                // therefore treated as a non-empty tray and the print is refused.
                if (status?.PaperSensors[2] != 0 || status?.PaperSensors[1] != 0)
                {
                    throw new HardwareOperationException("Cuva nu este goala!");
                }

                // Blocks this call until printing on its own thread returns; the token is not
                // consulted during it.
                InternalPrintLaser(pdfContent, logger, token);

                await SendMotorWithDelay(3, MotorDestinations.LimitSwitch1);
                await SendMotorWithDelay(1, MotorDestinations.LimitSwitch1);

                // Waits for paper sensor 1 to report paper. If the wait returns false, the method
                // completes without the final moves and without an error.
                var paperPrintFinished = await _microController.WaitForPaperStatusChange(1, true);
                if (paperPrintFinished)
                {
                    // A 1.5 s pause, then motor 2 goes to limit switch 2 and on to 3, and motor 1
                    // goes to limit switch 2.
                    await Task.Delay(1500);
                    await SendMotorWithDelay(2, MotorDestinations.LimitSwitch2);
                    await SendMotorWithDelay(2, MotorDestinations.LimitSwitch3);
                    await SendMotorWithDelay(1, MotorDestinations.LimitSwitch2);
                }
            });
        }

        public Task PrintAndDeposit(Stream pdfContent, CancellationToken token)
        {
            return LogLockAndExecute(token, async logger =>
            {
                try
                {
                    // Only cancellation gets the recovery below. Every other exception, including
                    // a HardwareOperationException from the deposit steps, passes out unchanged.
                    await InternalPrintAndDeposit(pdfContent, logger, token);

                    await SendMotorWithDelay(4, MotorDestinations.LimitSwitch1);
                }
                catch (OperationCanceledException)
                {
                    // Moves motor 2 to limit switch 3 and motor 1 back to limit switch 1. The
                    // cancellation is then reported as a HardwareOperationException, so callers
                    // see that type rather than OperationCanceledException.
                    await SendMotorWithDelay(2, MotorDestinations.LimitSwitch3);
                    await SendMotorWithDelay(1, MotorDestinations.LimitSwitch1);

                    throw new HardwareOperationException("Procesul a fost anulat!");
                }
            });
        }

        private async Task InternalPrintAndDeposit(Stream pdfContent, ILogger logger, CancellationToken token)
        {
            // A nonzero paper sensor 2 is required to start. A null status or a zero reading ends
            // in the final else branch with a HardwareOperationException.
            var status = _microController.QueryStatus(2);
            logger.LogDebug($"Inainte de verificare foi depuse {status?.PaperSensors[2]}");

            if (status != null && status.PaperSensors[2] != 0)
            {
                // Cancellation is checked only between steps, so a motor move, the print or a wait
                // already under way runs to its end first.
                token.ThrowIfCancellationRequested();
                await SendMotorWithDelay(1, MotorDestinations.LimitSwitch1);

                // Page counter from before printing; the polling loop below watches for it to
                // rise.
                var initialPageCounter = status.PageCounter;

                InternalPrintLaser(pdfContent, logger, token);

                token.ThrowIfCancellationRequested();
                await SendMotorWithDelay(2, MotorDestinations.LimitSwitch1);

                token.ThrowIfCancellationRequested();
                // Polls up to 15 times, 2 s apart, about 30 s at most. When the counter rises, for
                // example from 120 to 121, it waits 1 s more and stops polling. If it never rises,
                // the code goes on to the paper-sensor wait regardless.
                for (var i = 0; i < 15; i++)
                {
                    var printStatus = _microController.QueryStatus(2);
                    if (printStatus != null && printStatus.PageCounter > initialPageCounter)
                    {
                        await Task.Delay(1000);
                        break;
                    }

                    await Task.Delay(2000);
                }

                // Sensor 1 must report paper; a false result here throws from the outer else
                // branch.
                var paperPrintFinished = await _microController.WaitForPaperStatusChange(1, true);
                if (paperPrintFinished)
                {
                    // Motor 3 moves to limit switch 2 before the sheets are driven toward the
                    // stapler.
                    await SendMotorWithDelay(3, MotorDestinations.LimitSwitch2);

                    token.ThrowIfCancellationRequested();
                    // Declared outside the loop so its value survives. A break on the third
                    // attempt leaves i at 2, while ten failed attempts leave it at 10 and trigger
                    // the exception below.
                    int i = 0;
                    for (i = 0; i < 10; i++)
                    {
                        // Each attempt pushes with motor 2, then checks that sensor 2 is clear and
                        // sensor 3 sees paper. A null status fails that check and counts as a
                        // failed attempt.
                        await SendMotorWithDelay(2, MotorDestinations.LimitSwitch2);
                        await Task.Delay(1000);

                        var clearStatus = _microController.QueryStatus(2);
                        logger.LogDebug($"In bucla de la capsator {clearStatus?.PaperSensors[2]} {clearStatus?.PaperSensors[3]}");

                        if (clearStatus?.PaperSensors[2] == 0 && clearStatus?.PaperSensors[3] != 0)
                        {
                            logger.LogDebug("In bucla de la capsator OK");
                            await SendMotorWithDelay(4, MotorDestinations.LimitSwitch1);
                            await Task.Delay(1000);
                            break;
                        }

                        // On failure, motor 2 retracts and motor 4 is cycled to limit switch 3 and
                        // back. With the 2 s default after each of the four moves plus the
                        // explicit pauses, a failed attempt lasts about 11 s, so ten failures take
                        // close to two minutes.
                        await SendMotorWithDelay(2, MotorDestinations.LimitSwitch1);
                        await Task.Delay(1000);
                        await SendMotorWithDelay(4, MotorDestinations.LimitSwitch3);
                        await Task.Delay(500);
                        await SendMotorWithDelay(4, MotorDestinations.LimitSwitch1);
                        await Task.Delay(500);
                    }

                    if (i >= 10)
                    {
                        throw new HardwareOperationException("Nu toate foile au ajust la capsator!");
                    }

                    // Stapler power stays on for 3.5 s. Then motor 4 moves to limit switch 2 and
                    // sensor 3 is awaited until it reads clear.
                    _microController.PowerStapler(true);
                    await Task.Delay(3500);

                    await SendMotorWithDelay(4, MotorDestinations.LimitSwitch2);

                    var papersLeftStapler = await _microController.WaitForPaperStatusChange(3, false);
                    if (papersLeftStapler)
                    {

                        // Only after sensor 3 clears are the stapler and motors 2 to 4 switched
                        // off; motors 0 and 1 are not touched here.
                        _microController.PowerStapler(false);
                        _microController.PowerMotor(2, 0);
                        _microController.PowerMotor(3, 0);
                        _microController.PowerMotor(4, 0);
                    }
                    else
                    {
                        throw new HardwareOperationException("Foile sunt blocate la capsator!");
                    }
                }
                else
                {
                    throw new HardwareOperationException("Foile sunt blocate la capsator!");
                }
            }
            else
            {
                throw new HardwareOperationException("Nu s-a depus niciun document!");
            }
        }

        private void InternalPrintLaser(Stream pdfContent, ILogger logger, CancellationToken token)
        {
            // Loaded with prerendering and incremental loading turned off. It is disposed when
            // this method returns, which is after the print thread has been joined.
            using var pdfDocument = new PDFDocument();
            pdfDocument.SerialNumber = PdfDocumentLicense;
            pdfDocument.PrerenderDocumentPages = false;
            pdfDocument.IncrementalLoad = false;
            pdfDocument.Load(pdfContent);

            Exception exception = null;
            // Printing runs on its own single-threaded-apartment thread. An exception thrown there
            // would not reach this method, so it is stored in exception and rethrown after Join.
            var thread = new Thread(() =>
            {
                try
                {
                    using var printServer = new PrintServer();
                    // Opens the queue on the local print server named by LaserPrinterName in the
                    // device configuration.
                    using var printQueue = new PrintQueue(printServer, _deviceConfig.LaserPrinterName);
                    pdfDocument.Print(new PDFPrintSettings(printQueue));
                }
                catch (Exception e)
                {
                    logger.LogWarning(e, "Printing exception!");

                    exception = e;
                }
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;

            thread.Start();
            // Join blocks the calling thread until the print call returns, with no timeout and
            // without observing the token.
            thread.Join();

            // The exception from the print thread is kept as InnerException.
            if (exception != null) throw new HardwareOperationException("Printing exception!", exception);
        }

        /// <summary>
        /// Raised when pro-proximity sensors are updated. If value is true, then something is near.
        ///  event is raised after a certain number of check iterations.
        /// </summary>
        public event Action<bool> ProximityStatusUpdate;

        public void StartProximityTimer()
        {
            // The first check runs immediately, then again every ProximityCheckInterval from the
            // device configuration.
            _proximityTimer.Change(TimeSpan.Zero, _deviceConfig.ProximityCheckInterval);
        }

        public void StopProximityTimer()
        {
            // A period of zero turns off the repeating schedule.
            _proximityTimer.Change(0, 0);
        }

        /// <summary>
        /// Averages three depth readings with integer division, so readings of 10, 11 and 11 give
        /// 32 / 3 = 10 and the fraction is dropped.
        /// </summary>
        public int MeasureDocumentDepthMm()
        {
            var result = 0;
            for (int i = 0; i < 3; i++)
            {
                result += _microController.QueryStatus(2).DepthSensorMm;
            }

            return result / 3;
        }

        public bool? CheckProximityPresence()
        {
            Console.WriteLine($"Proximity algorithm: state={_proximityCheckValue}, count={_proximityCheckCount}");

            // Sensor values are copied into a buffer sized from _presenceSensorCount before being
            // tested.
            var carriageSensors = new int[_presenceSensorCount];
            _microController.QueryStatus(2).PresenceSensors.CopyTo(carriageSensors, 0);
            Console.WriteLine($"Proximity sensors: {string.Join(", ", carriageSensors)}");

            // Any sensor above zero counts as something present.
            var result = carriageSensors.Any(it => it > 0);

            // Debounce example with ProximityMinimumChecks of 3 and the initial false state:
            // readings true, true, true return null, null, then true with the event raised. A
            // fourth true reading raises the event again, because the count keeps growing. A
            // changed reading restarts the count at 1 and returns null.
            if (result == _proximityCheckValue)
            {
                _proximityCheckCount++;
                if (_proximityCheckCount >= _deviceConfig.ProximityMinimumChecks)
                {
                    // Raised on the caller's thread, which is a pool thread when the timer drives
                    // the check.
                    ProximityStatusUpdate?.Invoke(result);
                    return result;
                }
            }
            else
            {
                _proximityCheckCount = 1;
                _proximityCheckValue = result;
            }

            return null;
        }

        public async Task SendMotorWithDelay(int motorIndex, MotorDestinations destination,
            TimeSpan delay = default)
        {
            // InitBoard must have finished first; this guard covers every door, print and reset
            // sequence, since each moves motors through this method.
            if (!_isBoardInitialized)
                throw new HardwareOperationException("Must initialize microa-controller board before using mechanical equipment.");

            // TimeSpan.Zero equals default, so an explicit zero delay also becomes the 2 s
            // DelayBetweenCommands.
            if (delay == default)
                delay = DelayBetweenCommands;

            // Only a timed pause follows the command; arrival at the destination is not confirmed
            // by a status read.
            _microController.SendMotorTo(motorIndex, destination);
            await Task.Delay(delay);
        }

        /// <summary>
        /// memberName is filled in by the compiler with the calling method's name, for example
        /// OpenScannerDoor, and appears in each log line.
        /// </summary>
        private async Task LogLockAndExecute(CancellationToken token, Func<ILogger, Task> handler,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "Undefined")
        {
            var logger = _serviceProvider.GetRequiredService<ILogger<MelviTecProduction>>();
            logger.LogInformation($@"Executing {nameof(IMelviTec)}.{memberName} method.");

            var lockResult = false;
            try
            {
                // Zero timeout means a caller never waits: if the mutex is taken or another
                // operation is marked busy, the call throws at once. The finally below releases
                // the mutex before any await, on the thread that took it.
                lockResult = _operationLock.WaitOne(millisecondsTimeout: 0);
                if (!lockResult || _isBusy)
                    throw new HardwareOperationException("Another operation is already in progress.");

                _isBusy = true;
            }
            finally
            {
                if (lockResult) _operationLock.ReleaseMutex();
            }

            try
            {
                // A rejected call throws before this try, so it never clears the _isBusy flag that
                // belongs to the running operation.
                await handler(logger);
                logger.LogInformation($"Completed {nameof(IMelviTec)}.{memberName} method.");
            }
            catch
            {
                logger.LogWarning($"Failed executing {nameof(IMelviTec)}.{memberName} method.");
                throw;
            }
            finally
            {
                // Cleared on success and on failure, so a failed operation does not block later
                // ones.
                _isBusy = false;
            }
        }

        /// <summary>
        /// Applies the same busy check and logging as the non-generic overload, then returns the
        /// handler's result after logging completion.
        /// </summary>
        private async Task<T> LogLockAndExecute<T>(CancellationToken token, Func<ILogger, Task<T>> handler,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "Undefined")
        {
            var logger = _serviceProvider.GetRequiredService<ILogger<MelviTecProduction>>();
            logger.LogInformation($@"Executing {nameof(IMelviTec)}.{memberName} method.");

            var lockResult = false;
            try
            {
                lockResult = _operationLock.WaitOne(millisecondsTimeout: 0);
                if (!lockResult || _isBusy)
                    throw new HardwareOperationException("Another operation is already in progress.");

                _isBusy = true;
            }
            finally
            {
                if (lockResult) _operationLock.ReleaseMutex();
            }

            try
            {
                var handlerResult = await handler(logger);
                logger.LogInformation($"Completed {nameof(IMelviTec)}.{memberName} method.");

                return handlerResult;
            }
            catch
            {
                logger.LogWarning($"Failed executing {nameof(IMelviTec)}.{memberName} method.");
                throw;
            }
            finally
            {
                _isBusy = false;
            }
        }

        /// <summary>
        /// Set by the first constructor and never cleared for the rest of the process.
        /// </summary>
        private static bool SingletonCreated = false;
    }
}
