/*
 * Runs a scan through an external scanning service over TCP and returns the scanned images as
 * files. ScanFromDeviceAsync marks the scan type busy, connects, and sends a start message naming
 * the target directory. It then collects page file names from the service's messages until a
 * finish, error, feeder-empty, connect failure or disconnect signals completion. A pool-thread
 * task waits for that signal, clears the busy flag, and either throws or reads each collected file
 * into a FileScan.
 */
using HardwareAccess.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using HardwareAccess.Exceptions;
using HardwareAccess.Services.Scanner;
using System.Threading;

namespace HardwareAccess.Services
{
  public class ScannerService
  {
    private readonly ApplicationPaths _appPaths;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// These flags are static and so shared by every instance. One document scan and one identity
    /// card scan may run at once, but never two of the same type.
    /// </summary>
    private static bool IsScanningDocument = false;
    private static bool IsScanningIdentityCard = false;
    private static object LockObject = new object();

    public ScannerService(ApplicationPaths appPaths, IServiceProvider serviceProvider)
    {
      _appPaths = appPaths;
      _serviceProvider = serviceProvider;
    }

    public Task<FileScan[]> ScanFromDeviceAsync(ScanType scanType)
    {
      var logger = _serviceProvider.GetRequiredService<ILogger<ScannerService>>();

      if (scanType == ScanType.Invalid) throw new HardwareAccessException($"Invalid scan type.");

      // The lock makes the check and the set one step, so two concurrent calls for the same type
      // cannot both start.
      lock (LockObject)
      {
        if (GetIsScanning(scanType)) throw new HardwareAccessException("Another document scan is already in progress");
        SetIsScanning(scanType, true);
      }

      logger.LogDebug($"Starting {scanType} scan.");

      // Any type other than Document uses the identity card directory; Invalid was already
      // rejected above.
      var scanDirectory = scanType == ScanType.Document ? _appPaths.DocumentScanDir : _appPaths.IdentityCardScanDir;

      var scanCompletedEvent = new ManualResetEvent(false);
      string? errorMessage = null;
      string? warningMessage = null;

      var scanSheetPages = new List<string>();

      var tcpClient = new TCPClient(logger);
      // The start message is sent only once the connection is up, and scanDirectory tells the
      // service where to write the images.
      tcpClient.ConnectedEvent += (s, e) =>
      {
        logger.LogDebug("TCPClient ConnectedEvent");
        tcpClient.sendMessage(MessageBase.ToString(new StartScanMessage
        {
          MessageType = scanType == ScanType.Document ? MessageType.ScanDocument : MessageType.ScanIdentityDocument,
          Directory = scanDirectory
        }));
      };
      // A failed connection ends the scan with an error.
      tcpClient.ConnectErrorEvent += (s, e) => { 
        errorMessage = "Could not connect to the scanning service.";
        logger.LogDebug("TCPClient ConnectErrorEvent"); 
        scanCompletedEvent.Set();
      };
      // So does a connection that ends before the service's final message.
      tcpClient.DisconnectedEvent += (s, e) =>
      {
        errorMessage = "The scanning service closed the connection.";
        scanCompletedEvent.Set();
      };

      tcpClient.MessageReceivedEvent += (sender, args) =>
      {
        logger.LogDebug("TCPClient MessageReceivedEvent");
        try
        {
          var parsedMessage = MessageBase.FromString<MessageBase>(args.MessageString);

          switch (parsedMessage.MessageType)
          {
            case MessageType.PageScanned:
              var pageScannedMessage = MessageBase.FromString<PageScannedMessage>(args.MessageString);

              logger.LogDebug("MessageType.PageScanned. front:" + pageScannedMessage.ImageFront + " back:" + pageScannedMessage.ImageBack + " " + pageScannedMessage.OutputFolder);

              // A name is kept only if it is non-empty and the file exists in the scan directory,
              // so a page with only a front image adds one entry.
              if (!string.IsNullOrEmpty(pageScannedMessage.ImageFront) && System.IO.File.Exists(Path.Combine(scanDirectory, pageScannedMessage.ImageFront)))
                scanSheetPages.Add(pageScannedMessage.ImageFront);
              
              if (!string.IsNullOrEmpty(pageScannedMessage.ImageBack) && System.IO.File.Exists(Path.Combine(scanDirectory, pageScannedMessage.ImageBack)))
                scanSheetPages.Add(pageScannedMessage.ImageBack);

              break;

            case MessageType.ScanError:
              var scanErrorMessage = MessageBase.FromString<ScanErrorMessage>(args.MessageString);
              errorMessage = "MessageType.ScanError: " + scanErrorMessage.Message;
              logger.LogDebug(errorMessage);
              tcpClient.shutDown();
              scanCompletedEvent.Set();
              break;

            case MessageType.FeederEmptyError:
              var noPaperErrorMessage = MessageBase.FromString<ScanErrorMessage>(args.MessageString);
              // Recorded as a warning, which later becomes HardwareOperationException rather than
              // HardwareAccessException.
              warningMessage = "MessageType.FeederEmptyError: " + noPaperErrorMessage.Message;
              logger.LogInformation(warningMessage);
              tcpClient.shutDown();
              scanCompletedEvent.Set();
              break;

            case MessageType.ScanFinished:
              logger.LogDebug($"MessageType.ScanFinished.");
              tcpClient.shutDown();
              scanCompletedEvent.Set();
              break;
          }
        }
        catch (Exception ex)
        {
          errorMessage = $"Scanner error handling MessageReceivedEvent: " + ex.Message;
          logger.LogDebug(errorMessage);
          // A malformed message ends the scan and the connection.
          tcpClient.shutDown();
          scanCompletedEvent.Set();
        }
      };
      tcpClient.ConnectToServer();

      var scanTask = Task.Run(() =>
      {
        // Blocks a pool thread until finished, error, connect failure or a dropped connection.
        scanCompletedEvent.WaitOne();
        scanCompletedEvent.Dispose();

        // Cleared before the checks below, so a failed scan does not leave the type marked busy.
        SetIsScanning(scanType, false);

        // An error takes precedence over a warning when both were set.
        if (errorMessage != null) throw new HardwareAccessException("Could not complete scan (error): " + errorMessage);
        if (warningMessage != null) throw new HardwareOperationException("Could not complete scan (warning): " + warningMessage);

        var index = 0;
        // Files keep the order the service reported them, front before back for each sheet. If no
        // page was kept, the array is empty.
        var fileScans = new FileScan[scanSheetPages.Count];
        foreach (var scanSheetPage in scanSheetPages)
        {
          fileScans[index++] = new FileScan
          {
            FileName = scanSheetPage,
            Content = File.ReadAllBytes(Path.Combine(scanDirectory, scanSheetPage))
          };
        }

        return fileScans;
      });

      return scanTask;
    }

    /// <summary>
    /// Invalid throws ArgumentException and any unlisted value throws NotImplementedException;
    /// SetIsScanning follows the same rule.
    /// </summary>
    private bool GetIsScanning(ScanType scanType)
    {
      switch (scanType)
      {
        case ScanType.Invalid: throw new ArgumentException("Expecting proper scan type value.");
        case ScanType.Document: return IsScanningDocument;
        case ScanType.IdentityCard: return IsScanningIdentityCard;
        default: throw new NotImplementedException();
      }
    }

    private void SetIsScanning(ScanType scanType, bool value)
    {
      switch (scanType)
      {
        case ScanType.Invalid: throw new ArgumentException("Expecting proper scan type value.");
        case ScanType.Document: IsScanningDocument = value; break;
        case ScanType.IdentityCard: IsScanningIdentityCard = value; break;
        default: throw new NotImplementedException();
      }
    }
  }
}
