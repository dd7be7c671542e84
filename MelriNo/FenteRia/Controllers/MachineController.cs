/*
 * Exposes the kiosk machine's hardware over authorized HTTP endpoints and forwards each request to
 * the `_melviTec` device interface. Most actions run inside `ExecuteOperation`, which logs the
 * start and end of the call and turns any exception into an `ApiResult` carrying an error code.
 * Every device call reads its cancellation token from one static `TokenSource`, so
 * `StopAllOperations` can cancel every running operation at once. `PrintAndDeposit` measures the
 * deposit depth before and after printing and reports any change in fill status to the CMS
 * service.
 */
using HardwareAccess.Domain;
using HardwareAccess.Domain.Exceptions;
using HardwareAccess.Exceptions;
using HardwareAccess.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MelviTec;
using MelviTec.DataTransfer;
using MelriNo;
using MelriNo.DataTransfer;
using MelriNo.DataTransfer.Enum;
using MelriNo.Services;
using MelriNo.Utility;
using System.Runtime.CompilerServices;

namespace FenteRia.Controllers;

[ApiController]
[Route("[controller]")]
[Authorize]
public class MachineController : ControllerBase
{
    private readonly IMelviTec _melviTec;
    private readonly ILogger _logger;
    private readonly MachineSettings _settings;
    private readonly ApplicationPaths _appPaths;
    private readonly CmsInteractionService _cmsService;
    /// <summary>
    /// Static, so one lock is shared by all controller instances and requests, and concurrent stop
    /// requests cancel and replace the source one at a time.
    /// </summary>
    private static readonly object _stopAllLock = new();

    /// <summary>
    /// Shared by all requests; each operation reads `TokenSource.Token` when its handler runs, so
    /// it gets whichever source is current at that moment.
    /// </summary>
    private static CancellationTokenSource TokenSource =
        new CancellationTokenSource();

    public MachineController(IMelviTec melviTec,
        ILogger<MachineController> logger, MachineSettings settings, ApplicationPaths appPaths,
        CmsInteractionService cmsService)
    {
        _melviTec = melviTec;
        _logger = logger;
        _settings = settings;
        _appPaths = appPaths;
        _cmsService = cmsService;
    }

    [HttpGet("MachineCode")]
    public ActionResult<object> GetMachineCode()
    {
        // Returns both hardware identifiers as an anonymous JSON object, outside the `ApiResult`
        // wrapper.
        return Ok(new
        {
            MotherboardSerialNumber = MachineIdentificationUtility.GetMotherboardSerialNumber(),
            ProcessorId = MachineIdentificationUtility.GetProcessorId()
        });
    }

    [HttpPost("[action]")]
    public Task<ApiResult<FileScan[]>> ScanDocument()
    {
        return this.ExecuteOperation<FileScan[]>(async () =>
        {
            Program.StartScanServer();
            return await _melviTec.ScanDocument(TokenSource.Token);
        });
    }

    [HttpPost("[action]")]
    public Task<ApiResult<ScanAndReadResult<IdentityCardData>>> ScanIdentityCard()
    {
        return this.ExecuteOperation<ScanAndReadResult<IdentityCardData>>(async () =>
            {
                Program.StartScanServer();
                var scanResult = await _melviTec.ScanIdentityCard(TokenSource.Token);
                // Converted before the development check, although only the OCR path below uses
                // it.
                var base64Content = Convert.ToBase64String(scanResult.Content);
                // In development the real scan is still returned, but fixed identity fields
                // replace the OCR result.
                if (_settings.IsDevelopment)
                {
                    return new ScanAndReadResult<IdentityCardData>
                    {
                        FileScan = scanResult,
                        ReadInformation = new IdentityCardData
                        {
                            FamilyName = "Testescu",
                            OtherNames = "Ana Maria",
                            IdentityNumber = "0000000000000",
                            CardSeries = "XX",
                            CardNumber = "0000000"
                        }
                    };
                }

                // `using var` disposes the OCR service when the lambda returns, after `readResult`
                // has been built.
                using var ocrService = new IdentityCardOcrService(_appPaths);
                var readResult = ocrService.RunOcrOnBase64Image(base64Content);
                return new ScanAndReadResult<IdentityCardData>
                {
                    FileScan = scanResult, ReadInformation = readResult
                };
            }
        );
    }

    [HttpPost("[action]")]
    public Task<ApiResult<bool?>> PayWithPos(long amount, long crn, uint currencyCode)
    {
        return this.ExecuteOperation<bool?>(async () =>
        {
            // The nullable result from the device is passed through unchanged as `Data`.
            return await _melviTec.PayWithPos(amount, crn, currencyCode, TokenSource.Token);
        });
    }

    [HttpPost("[action]")]
    public Task<ApiResult<FileScan>> ReadSignature()
    {
        return this.ExecuteOperation<FileScan>(async () =>
        {
            return await _melviTec.ReadSignature(TokenSource.Token);
        });
    }

    [HttpPost("[action]")]
    public Task<ApiResult> OpenDepositDoor()
    {
        return ExecuteOperation(async () =>
        {
            await _melviTec.OpenDepositDoor(TokenSource.Token);
        });
    }

    [HttpPost("[action]")]
    public Task<ApiResult> CloseDepositDoor()
    {
        return ExecuteOperation(async () =>
        {
            await _melviTec.CloseDepositDoor(TokenSource.Token);
        });
    }

    [HttpPost("[action]")]
    public Task<ApiResult> PrintDocument(IFormFile file)
    {
        return ExecuteOperation(async () =>
        {
            // `ToLower` makes the check case-insensitive, so "Report.PDF" passes. A rejected name
            // throws `ValidationException`, which `ExecuteOperation` maps to error code 400.
            if (!file.FileName.ToLower().EndsWith("pdf"))
            {
                throw new ValidationException("Expecting PDF file");
            }

            // `await using` keeps the upload stream open until printing finishes and then disposes
            // it.
            await using Stream httpFileStream = file.OpenReadStream();
            await _melviTec.PrintDocument(httpFileStream,
                TokenSource.Token);
        });
    }

    [HttpPost("[action]")]
    public Task<ApiResult> PrintAndDeposit(IFormFile file)
    {
        return ExecuteOperation(async () =>
        {
            if (!file.FileName.ToLower().EndsWith("pdf"))
            {
                throw new ValidationException("Expecting PDF file");
            }

            await using Stream httpFileStream = file.OpenReadStream();

            // Depth is checked before printing so nothing is printed into a full deposit; the
            // `SoftwareOperationException` becomes error code 1.
            var initialDepthMm = _melviTec.MeasureDocumentDepthMm();
            FillStatus initialFillStatus = DetermineFillStatus(initialDepthMm);
            if (initialFillStatus == FillStatus.Full)
                throw new SoftwareOperationException(
                    "Cannot print document because document deposit is full.");
            await _melviTec.PrintAndDeposit(httpFileStream,
                TokenSource.Token);

            // The deposit is measured again after the print. The CMS is notified only on a status
            // change. With thresholds 50 and 80, going from 45 (Normal) to 55 (Almost) sends
            // Almost, while going from 45 to 48 sends nothing.
            var finalDepthMm = _melviTec.MeasureDocumentDepthMm();
            FillStatus finalFillStatus = DetermineFillStatus(finalDepthMm);
            if (initialFillStatus != finalFillStatus)
            {
                await _cmsService.SendFillStatus(finalFillStatus);
            }
        });
    }

    [HttpPost("[action]")]
    public void StartProximityTimer()
    {
        // Not wrapped in `ExecuteOperation`, so exceptions here are not turned into an
        // `ApiResult`.
        _melviTec.StartProximityTimer();
    }

    [HttpPost("[action]")]
    public void StopProximityTimer()
    {
        _melviTec.StopProximityTimer();
    }

    [HttpPost("[action]")]
    public PresenceState CheckProximityPresence()
    {
        // Tries up to `ProximityMinimumChecks` times and returns on the first true or false
        // reading. A null reading means try again. If the setting is 0, or every reading is null,
        // the result is Undefined.
        for (int i = 0; i < _settings.DeviceConfiguration.ProximityMinimumChecks; i++)
        {
            bool? isPresent = _melviTec.CheckProximityPresence();
            switch (isPresent)
            {
                case true:
                    return PresenceState.Present;
                case false:
                    return PresenceState.Absent;
            }
        }

        return PresenceState.Undefined;
    }

    [HttpPost("[action]")]
    public IActionResult MeasureDocumentDepth()
    {
        // `DocumentExists` comes from the configuration flag, not from the measured depth.
        var value = new
        {
            DocumentExists = _settings.DeviceConfiguration.IsDepthSensorAvailable,
            Depth = _melviTec.MeasureDocumentDepthMm()
        };
        return Ok(value);
    }

    [HttpPost("[action]")]
    public Task<ApiResult> ResetMechanics()
    {
        return ExecuteOperation(async () =>
        {
            await _melviTec.ResetMechanics(TokenSource.Token);
        });
    }

    [HttpPost("[action]")]
    public void StopAllOperations()
    {
        lock (_stopAllLock)
        {
            // Cancels the token held by every operation that has already started.
            TokenSource.Cancel();
            // Replaced so that later requests get a fresh token instead of one that is already
            // cancelled.
            TokenSource = new CancellationTokenSource();
        }
    }

    [HttpPost("[action]")]
    public Task TestStopMotor(int index)
    {
        // Sends the motor at `index` to `MotorDestinations.Start` with no delay. The device task
        // is returned directly, without logging or error mapping.
        return _melviTec.SendMotorWithDelay(index, MotorDestinations.Start,
            TimeSpan.Zero);
    }

    private FillStatus DetermineFillStatus(int depthMm)
    {
        // Depths below the warning threshold are Normal, depths below the block threshold are
        // Almost, and anything else is Full. With thresholds 50 and 80: 49 is Normal, 50 is
        // Almost, 80 is Full.
        if (depthMm < _settings.DeviceConfiguration.DepthWarningThreshold)
            return FillStatus.Normal;
        else if (depthMm < _settings.DeviceConfiguration.DepthBlockThreshold)
            return FillStatus.Almost;
        else return FillStatus.Full;
    }

    /// <summary>
    /// `CallerMemberName` fills `memberName` with the calling action's name, for example
    /// "ScanDocument", which is then used in the logs and in `StatusMessage`.
    /// </summary>
    private async Task<ApiResult<T>>
        ExecuteOperation<T>(Func<Task<T>> handler,
            [CallerMemberName] string memberName = "Undefined")
    {
        try
        {
            var logMessage =
                @$"Started execution of the handler ""{memberName}""";
            _logger.LogInformation(logMessage);
            // Awaited inside the try block, so both synchronous throws and faulted tasks from the
            // handler reach the catch clauses below.
            var result = await handler();
            logMessage =
                $@"Finished execution of the handler ""{memberName}""";
            _logger.LogInformation(logMessage);
            return new ApiResult<T>
            {
                StatusMessage = $"{memberName} was called successfully",
                Status = ApiResultStatus.Success, Data = result
            };
        }
        catch (ValidationException e)
        {
            _logger.LogError($"Error while executing {memberName}: {e}");
            // Validation failures return default `Data` with error code 400. The error travels in
            // the result body; this method sets no HTTP status.
            return new ApiResult<T>
            {
                Data = default,
                Status = ApiResultStatus.Error,
                StatusMessage = e.Message,
                ErrorCode = 400
            };
        }
        catch (Exception e)
        {
            _logger.LogError($"Error while executing {memberName}: {e}");
            return new ApiResult<T>
            {
                Status = ApiResultStatus.Error,
                StatusMessage = e.Message,
                Data = default,
                ErrorCode = e switch
                {
                    ScanOperationException => 1,
                    FingerprintAccessException => 1,
                    CardAccessException => 1,
                    TransactionFailedException => 1,
                    SignatureReadOperationException => 1,
                    OpenDepositOperationException => 1,
                    CloseDepositOperationException => 1,
                    PrintingOperationException => 1,
                    UsbAccessException => 1,
                    SoftwareOperationException => 1,
                    _ => 500
                }
            };
        }
    }

    /// <summary>
    /// Same flow as the generic overload for handlers that return no value, so the result has no
    /// `Data`.
    /// </summary>
    private async Task<ApiResult> ExecuteOperation(Func<Task> handler,
        [CallerMemberName] string memberName = "Undefined")
    {
        try
        {
            var logMessage =
                @$"Started execution of the handler ""{memberName}""";
            _logger.LogInformation(logMessage);
            await handler();
            logMessage =
                $@"Finished execution of the handler ""{memberName}""";
            _logger.LogInformation(logMessage);
            return new ApiResult()
            {
                StatusMessage = $"{memberName} was called successfully",
                Status = ApiResultStatus.Success
            };
        }
        catch (ValidationException e)
        {
            _logger.LogError($"Error while executing {memberName}: {e}");
            // Caught before the general clause so that input errors get error code 400 instead of
            // 500.
            return new ApiResult()
            {
                Status = ApiResultStatus.Error,
                StatusMessage = e.Message,
                ErrorCode = 400
            };
        }
        catch (Exception e)
        {
            _logger.LogError($"Error while executing {memberName}: {e}");
            return new ApiResult
            {
                Status = ApiResultStatus.Error,
                StatusMessage = e.Message,
                ErrorCode = e switch
                {
                    ScanOperationException => 1,
                    FingerprintAccessException => 1,
                    CardAccessException => 1,
                    TransactionFailedException => 1,
                    SignatureReadOperationException => 1,
                    OpenDepositOperationException => 1,
                    CloseDepositOperationException => 1,
                    PrintingOperationException => 1,
                    UsbAccessException => 1,
                    SoftwareOperationException => 1,
                    _ => 500
                }
            };
        }
    }
}
